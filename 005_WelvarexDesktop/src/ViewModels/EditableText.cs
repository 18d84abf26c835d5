using CommunityToolkit.Mvvm.ComponentModel;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// A text item living in an editable list, its own view model so each one notifies on its
/// own.
/// </summary>
public sealed partial class EditableText : ObservableObject
{
    /// <summary>
    /// The generated Value property raises PropertyChanged, so each row updates on its own.
    /// </summary>
    [ObservableProperty] private string _value = string.Empty;

    /// <summary>
    /// Sets the field directly, so no change notification fires during construction.
    /// </summary>
    public EditableText(string value = "") => _value = value;
}

/// <summary>One editable row: a label and its value.</summary>
public sealed partial class EditableField : ObservableObject
{
    [ObservableProperty] private string _label = string.Empty;
    [ObservableProperty] private string _value = string.Empty;

    public EditableField(string label = "", string value = "")
    {
        _label = label;
        _value = value;
    }
}
