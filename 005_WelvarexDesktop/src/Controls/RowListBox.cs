using Avalonia.Controls;

namespace Welvarex.Desktop.Controls;

/// <summary>
/// A list that is styled as a stock ListBox but generates <see cref="ListRowItem"/> containers
/// for its rows.
/// </summary>
public sealed class RowListBox : ListBox
{
    /// <summary>
    /// The list itself keeps the stock ListBox theme; only its rows are restyled.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ListBox);

    protected override Control CreateContainerForItemOverride(object? item, int index, object? recycleKey) => new ListRowItem();

    protected override bool NeedsContainerOverride(object? item, int index, out object? recycleKey)
    {
        recycleKey = null;
        // Items that are already ListRowItem serve as their own container; anything else,
        // including a plain ListBoxItem, is wrapped.
        return item is not ListRowItem;
    }
}

/// <summary>
/// The container <see cref="RowListBox"/> generates. It is styled under its own key, so themes
/// targeting ListBoxItem do not apply to it.
/// </summary>
public sealed class ListRowItem : ListBoxItem
{
    protected override Type StyleKeyOverride => typeof(ListRowItem);
}
