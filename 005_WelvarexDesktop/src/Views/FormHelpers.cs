/*
 * Builds form controls for the settings views. Labeled stacks a small secondary-coloured label
 * above any field. Text and SecurityCombo create controls whose value is bound both ways to the
 * property at path on source, so user edits are written back and changes to that property show in
 * the control.
 */
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.Enums;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views;

/** Shared builders for the settings forms: label above the field. */
internal static class FormHelpers
{
    public static Control Labeled(string label, Control field, double labelWidth = 0)
    {
        var labelText = Ui.Text(label, Palette.TextSecondary, 11);
        // The 3 px gap separates the label from its field. The 8 px bottom margin below spaces
        // consecutive labeled rows.
        labelText.Margin = new Thickness(0, 0, 0, 3);
        return new StackPanel
        {
            Margin = new Thickness(0, 0, 0, 8),
            Children =
            {
                labelText,
                field,
            },
        };
    }

    public static TextBox Text(object source, string path, string? placeholder = null, bool mono = false)
    {
        var box = new TextBox { Watermark = placeholder };
        box.FontFamily = mono ? Typography.Mono : Typography.Ui;
        // An explicit Source makes the binding read source instead of the control's DataContext.
        box.Bind(TextBox.TextProperty, new Avalonia.Data.Binding(path) { Source = source, Mode = Avalonia.Data.BindingMode.TwoWay });
        return box;
    }

    public static ComboBox SecurityCombo(IReadOnlyList<ConnectionSecurity> options, object source, string path)
    {
        var combo = new ComboBox
        {
            ItemsSource = options,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<ConnectionSecurity>((value, _) =>
                Ui.Text(value switch
                {
                    ConnectionSecurity.Ssl => "SSL/TLS",
                    ConnectionSecurity.StartTls => "STARTTLS",
                    _ => "None (not recommended)",
                }, null, 12))
        };
        // Choosing an entry writes that enum value to the bound property. The combo shows a
        // selection only when the property's value is among options.
        combo.Bind(SelectingItemsControl.SelectedItemProperty, new Avalonia.Data.Binding(path) { Source = source, Mode = Avalonia.Data.BindingMode.TwoWay });
        return combo;
    }
}
