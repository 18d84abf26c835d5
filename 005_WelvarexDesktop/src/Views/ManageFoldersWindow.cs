/*
 * Shows a modal dialog listing one account's folders as check boxes that appear once the window
 * has opened. Each box is bound two-way to its row's notification flag, and each later toggle is
 * saved through the settings view model.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>Per-account folder selection for new-mail notifications.</summary>
public sealed class ManageFoldersWindow : BaseModalWindow
{
    protected override bool EscapeCloses => true;

    public ManageFoldersWindow(SettingsViewModel vm, Guid accountId)
    {
        Title = "Manage folders";
        Width = 460;
        Height = 480;
        MinHeight = 320;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var list = new StackPanel { Spacing = 2, Margin = new Avalonia.Thickness(16) };
        list.Children.Add(Ui.Text("Choose which folders raise new-mail notifications.", Palette.TextSecondary, 12));

        var loading = new LoadingIndicator();
        list.Children.Add(loading);

        Content = new ScrollViewer { Content = list };

        // Folders load only after the window is shown. Until the await returns, the list holds the
        // caption and the loading indicator, and an empty result leaves just the caption.
        Opened += async (_, _) =>
        {
            var rows = await vm.LoadFoldersAsync(accountId);
            list.Children.Remove(loading);
            foreach (var row in rows)
            {
                var check = new CheckBox
                {
                    Content = row.Name,
                    FontFamily = Typography.Mono,
                    Margin = new Avalonia.Thickness(0, 2)
                };
                // The binding is set before the change handler is attached, so the row's initial
                // value filling the box does not trigger a save.
                check.Bind(ToggleButton.IsCheckedProperty,
                    new Binding(nameof(row.NotificationsEnabled)) { Source = row, Mode = BindingMode.TwoWay });
                // Every later toggle saves that row. The event comes before the binding has
                // written the click back, so the row takes the box's state first.
                check.IsCheckedChanged += (_, _) =>
                {
                    row.NotificationsEnabled = check.IsChecked == true;
                    // The save task is discarded, so the handler returns without waiting for it.
                    _ = vm.SaveFolderAsync(row);
                };
                list.Children.Add(check);
            }
        };
    }
}
