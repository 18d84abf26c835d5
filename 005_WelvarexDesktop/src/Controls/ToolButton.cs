using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace Welvarex.Desktop.Controls;

/// <summary>The app's single button: one template, variants as classes.</summary>
public class ToolButton : Button
{
    private ButtonVariant _variant;

    /// <summary>
    /// Subclasses keep using the ToolButton theme; styles must target ToolButton, not Button.
    /// </summary>
    protected override Type StyleKeyOverride => typeof(ToolButton);

    public ToolButton()
    {
        Focusable = true;
    }

    public ToolButton(IconKind icon, string? text = null, ButtonVariant variant = ButtonVariant.Flat, string? tip = null) : this()
    {
        SetContent(icon, text);
        Variant = variant;
        // Labelled buttons get a tooltip only when one is passed; icon-only buttons always get the
        // tip argument, which may be null.
        if (tip is not null || text is null)
        {
            ToolTip.SetTip(this, tip ?? text);
        }

        if (text is null)
        {
            Classes.Add("icon");
        }
    }

    public ButtonVariant Variant
    {
        get => _variant;
        set
        {
            // All variant classes are cleared first, so only one is ever set; Flat adds none.
            Classes.Remove("outline"); Classes.Remove("accent"); Classes.Remove("success"); Classes.Remove("danger");
            _variant = value;
            switch (value)
            {
                case ButtonVariant.Outline: Classes.Add("outline"); break;
                case ButtonVariant.Accent: Classes.Add("accent"); break;
                case ButtonVariant.Success: Classes.Add("success"); break;
                case ButtonVariant.Danger: Classes.Add("danger"); break;
            }
        }
    }

    /// <summary>Marks this button as the active one of a set.</summary>
    public bool IsActive
    {
        get => Classes.Contains("active");
        set => Classes.Set("active", value);
    }

    /// <summary>Icon and text side by side in a row.</summary>
    public void SetContent(IconKind icon, string? text)
    {
        var panel = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, VerticalAlignment = VerticalAlignment.Center };
        if (icon != IconKind.None)
        {
            panel.Children.Add(new Icon(icon, 16));
        }

        if (!string.IsNullOrEmpty(text))
        {
            panel.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center });
        }

        // Replaces any previous content completely.
        Content = panel;
    }

    /// <summary>An icon-only button with a tooltip and an optional hotkey hint.</summary>
    public static ToolButton Icon(IconKind kind, string tooltip, Action onClick, string? hotkey = null)
    {
        // The hotkey is appended in parentheses: tooltip "Reply" with hotkey "R" shows "Reply
        // (R)".
        var button = new ToolButton(kind, null, ButtonVariant.Flat, hotkey is null ? tooltip : tooltip + " (" + hotkey + ")");
        button.Click += (_, _) => onClick();
        return button;
    }

    /// <summary>An icon + text button.</summary>
    public static ToolButton Labeled(IconKind kind, string text, Action onClick, ButtonVariant variant = ButtonVariant.Flat, string? tooltip = null)
    {
        var button = new ToolButton(kind, text, variant, tooltip);
        button.Click += (_, _) => onClick();
        return button;
    }
}
