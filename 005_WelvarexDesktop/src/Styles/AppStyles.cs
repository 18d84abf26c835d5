/*
 * Builds the app's whole look in code and attaches it to an Application in one call. Install first
 * writes Palette brushes and colours over the Fluent theme's resource keys, then registers
 * ControlThemes for ToolButton and ListRowItem, then appends global Styles for stock controls.
 * Both theme builders follow one pattern: a FuncControlTemplate template-binds the control's own
 * properties onto a small visual tree, and nested styles switch those properties by class or
 * pseudo-class. Colours come from Palette and the UI font from Typography.
 */
using System;
using System.Collections.Generic;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Styles;

public static class AppStyles
{
    /// <summary>
    /// Entry point, meant to be called once with the running Application; a second call would
    /// overwrite the same resource keys but add a second copy of every global style.
    /// </summary>
    public static void Install(Avalonia.Application app)
    {
        // Application.Resources is searched before the resources of themes held in Styles, so keys
        // written here replace the Fluent defaults that its templates look up.
        OverrideFluentResources(app);
        // A ControlTheme stored under a control's type key is the default theme Avalonia resolves
        // for controls whose style key is that type, so every ToolButton picks this up without
        // naming a theme; assigning by indexer replaces any earlier entry rather than throwing.
        app.Resources[typeof(ToolButton)] = CreateToolButtonTheme();
        app.Resources[typeof(ListRowItem)] = CreateListRowTheme();
        // CreateGlobalStyles is an iterator, so its styles are only built here as the loop
        // enumerates it.
        foreach (var style in CreateGlobalStyles())
            app.Styles.Add(style);
    }

    private static void OverrideFluentResources(Avalonia.Application app)
    {
        var r = app.Resources;
        // Local shorthand: every call overwrites the key if it already exists.
        void Set(string key, object value) => r[key] = value;

        // Each tuple is (key prefix, normal, pointer-over, focused) brush; for example
        // "TextControlBackground" yields TextControlBackground, TextControlBackgroundPointerOver
        // and TextControlBackgroundFocused from items two to four.
        foreach (var family in new[]
                 {
                     ("TextControlBackground", Palette.InputBg, Palette.InputBg,
                      Palette.InputBg),
                 })
        {
            Set(family.Item1, family.Item2);
            Set(family.Item1 + "PointerOver", family.Item3);
            Set(family.Item1 + "Focused", family.Item4);
            // The Disabled variant does not come from the tuple; it is always Palette.InputBg.
            Set(family.Item1 + "Disabled", Palette.InputBg);
        }

        // Border colour rises with interaction: Border at rest, BorderStrong on hover, AccentText
        // when focused.
        Set("TextControlBorderBrush", Palette.Border);
        Set("TextControlBorderBrushPointerOver", Palette.BorderStrong);
        Set("TextControlBorderBrushFocused", Palette.AccentText);
        Set("TextControlBorderBrushDisabled", Palette.Border);
        Set("TextControlForeground", Palette.TextPrimary);
        Set("TextControlForegroundPointerOver", Palette.TextPrimary);
        Set("TextControlForegroundFocused", Palette.TextPrimary);
        Set("TextControlForegroundDisabled", Palette.TextMuted);
        Set("TextControlPlaceholderForeground", Palette.TextMuted);
        Set("TextControlPlaceholderForegroundPointerOver", Palette.TextMuted);
        Set("TextControlPlaceholderForegroundFocused", Palette.TextMuted);

        // The combo box body keeps InputBg in every state, so only the border colour signals
        // hover, press and focus.
        Set("ComboBoxBackground", Palette.InputBg);
        Set("ComboBoxBackgroundPointerOver", Palette.InputBg);
        Set("ComboBoxBackgroundPressed", Palette.InputBg);
        Set("ComboBoxBackgroundFocused", Palette.InputBg);
        Set("ComboBoxBorderBrush", Palette.Border);
        Set("ComboBoxBorderBrushPointerOver", Palette.BorderStrong);
        Set("ComboBoxBorderBrushPressed", Palette.AccentText);
        Set("ComboBoxBorderBrushFocused", Palette.AccentText);
        Set("ComboBoxForeground", Palette.TextPrimary);
        // The drop-down list and flyout menus below use ElevatedBg with a BorderStrong outline,
        // the same pair the tooltip gets.
        Set("ComboBoxDropDownBackground", Palette.ElevatedBg);
        Set("ComboBoxDropDownBorderBrush", Palette.BorderStrong);
        Set("ComboBoxItemBackgroundPointerOver", Palette.HoverBg);
        Set("ComboBoxItemBackgroundSelected", Palette.AccentSoft);
        Set("ComboBoxItemBackgroundSelectedPointerOver", Palette.AccentSoft);
        Set("ComboBoxItemForeground", Palette.TextPrimary);
        Set("ComboBoxItemForegroundSelected", Palette.TextPrimary);

        Set("MenuFlyoutPresenterBackground", Palette.ElevatedBg);
        Set("MenuFlyoutPresenterBorderBrush", Palette.BorderStrong);
        // Menu items are transparent at rest so the presenter's ElevatedBg shows through until
        // hover or press.
        Set("MenuFlyoutItemBackground", Brushes.Transparent);
        Set("MenuFlyoutItemBackgroundPointerOver", Palette.HoverBg);
        Set("MenuFlyoutItemBackgroundPressed", Palette.PressedBg);
        Set("MenuFlyoutItemForeground", Palette.TextPrimary);
        Set("MenuFlyoutItemForegroundPointerOver", Palette.TextPrimary);
        Set("MenuFlyoutItemForegroundPressed", Palette.TextPrimary);
        Set("MenuFlyoutItemForegroundDisabled", Palette.TextMuted);
        Set("MenuFlyoutItemKeyboardAcceleratorTextForeground", Palette.TextMuted);
        Set("MenuFlyoutSeparatorBackground", Palette.Border);
        Set("MenuFlyoutSubItemChevron", Palette.TextSecondary);

        Set("ToolTipBackground", Palette.ElevatedBg);
        Set("ToolTipForeground", Palette.TextPrimary);
        Set("ToolTipBorderBrush", Palette.BorderStrong);

        // The scrollbar track stays transparent in both states, so only the thumb is drawn and it
        // darkens from BorderStrong to TextMuted to TextSecondary through hover and press.
        Set("ScrollBarThumbFill", Palette.BorderStrong);
        Set("ScrollBarThumbFillPointerOver", Palette.TextMuted);
        Set("ScrollBarThumbFillPressed", Palette.TextSecondary);
        Set("ScrollBarTrackFill", Brushes.Transparent);
        Set("ScrollBarTrackFillPointerOver", Brushes.Transparent);

        Set("CheckBoxCheckBackgroundFillUnchecked", Palette.InputBg);
        Set("CheckBoxCheckBackgroundStrokeUnchecked", Palette.BorderStrong);
        Set("CheckBoxCheckBackgroundFillChecked", Palette.Accent);
        Set("CheckBoxCheckBackgroundStrokeChecked", Palette.Accent);
        Set("CheckBoxForegroundUnchecked", Palette.TextPrimary);
        Set("CheckBoxForegroundChecked", Palette.TextPrimary);

        // These accent keys take their values from Palette.Current rather than the brush members
        // used above; Light1 to Light3 all share AccentHover and Dark1 to Dark3 all share
        // AccentPressed.
        Set("SystemAccentColor", Palette.Current.Accent);
        Set("SystemAccentColorLight1", Palette.Current.AccentHover);
        Set("SystemAccentColorLight2", Palette.Current.AccentHover);
        Set("SystemAccentColorLight3", Palette.Current.AccentHover);
        Set("SystemAccentColorDark1", Palette.Current.AccentPressed);
        Set("SystemAccentColorDark2", Palette.Current.AccentPressed);
        Set("SystemAccentColorDark3", Palette.Current.AccentPressed);
    }

    // ---------- Control templates (C# ControlTemplates via Func<>, no XAML markup) ----

    private static ControlTheme CreateToolButtonTheme()
    {
        // Base setters fix the button at 24 high with 8 px side padding; the tile and icon classes
        // further down replace the size and padding.
        var theme = new ControlTheme(typeof(ToolButton))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.ForegroundProperty, Palette.TextPrimary),
                new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 0)),
                new Setter(TemplatedControl.FontSizeProperty, 12.0),
                new Setter(TemplatedControl.FontFamilyProperty, Typography.Ui),
                new Setter(Layoutable.MinHeightProperty, 24.0),
                new Setter(Layoutable.HeightProperty, 24.0),
                new Setter(
                    InputElement.CursorProperty,
                    new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand)),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ToolButton>(
                    (button, scope) =>
                    {
                        // The `[!X] = button[!Y]` entries are template bindings, so the presenter
                        // follows the button's content, padding and text properties whenever they
                        // change, including changes made by the state styles below.
                        var content = new ContentPresenter
                        {
                            Name = "PART_ContentPresenter",
                            HorizontalContentAlignment = HorizontalAlignment.Center,
                            VerticalContentAlignment = VerticalAlignment.Center,
                            [!ContentPresenter.ContentProperty] =
                                button[!ContentControl.ContentProperty],
                            [!ContentPresenter.ContentTemplateProperty] =
                                button[!ContentControl.ContentTemplateProperty],
                            [!ContentPresenter.PaddingProperty] =
                                button[!TemplatedControl.PaddingProperty],
                            [!Avalonia.Controls.Documents.TextElement.ForegroundProperty] =
                                button[!TemplatedControl.ForegroundProperty],
                            [!Avalonia.Controls.Documents.TextElement.FontSizeProperty] =
                                button[!TemplatedControl.FontSizeProperty],
                            [!Avalonia.Controls.Documents.TextElement.FontWeightProperty] =
                                button[!TemplatedControl.FontWeightProperty]
                        };

                        // The border draws background, outline and rounding; because the padding
                        // is bound onto the inner presenter, it sits inside the border.
                        var root = new Border
                        {
                            Name = "PART_Root",
                            Child = content,
                            [!Border.BackgroundProperty] =
                                button[!TemplatedControl.BackgroundProperty],
                            [!Border.BorderBrushProperty] =
                                button[!TemplatedControl.BorderBrushProperty],
                            [!Border.BorderThicknessProperty] =
                                button[!TemplatedControl.BorderThicknessProperty],
                            [!Border.CornerRadiusProperty] =
                                button[!TemplatedControl.CornerRadiusProperty]
                        };
                        // Registering both parts in the template name scope is what lets code find
                        // PART_Root and PART_ContentPresenter by name after the template is
                        // applied.
                        root.RegisterInNameScope(scope);
                        content.RegisterInNameScope(scope);
                        return root;
                    }))
            }
        };

        // Small factories for the three brush setters the state table below changes most.
        Setter Bg(IBrush b) => new Setter(TemplatedControl.BackgroundProperty, b);
        Setter Fg(IBrush b) => new Setter(TemplatedControl.ForegroundProperty, b);
        Setter Bd(IBrush b) => new Setter(TemplatedControl.BorderBrushProperty, b);

        // Builds one nested style from a selector and its setters and adds it to the theme; calls
        // run in order, and when two matching nested styles set the same property the one added
        // later takes effect.
        void State(Func<Selector, Selector> selector, Setter[] setters)
        {
            // Nesting() anchors the selector to the themed control itself, so
            // Class(":pointerover") tests the button's own pseudo-class.
            var style = new Style(x => selector(x.Nesting()));
            foreach (var s in setters)
                style.Setters.Add(s);
            theme.Add(style);
        }

        // Pseudo-classes are matched through Class with their leading colon; these three generic
        // states come first so the class-specific rules after them can override them.
        State(s => s.Class(":pointerover"), [Bg(Palette.HoverOverlay)]);
        State(s => s.Class(":pressed"), [Bg(Palette.PressedOverlay)]);
        // Disabled buttons are faded to 40 percent opacity instead of getting separate colours.
        State(s => s.Class(":disabled"), [new Setter(Visual.OpacityProperty, 0.4)]);
        State(s => s.Class("active"), [Bg(Palette.AccentSoft)]);
        // Keeps an active button at AccentSoft while hovered instead of the generic hover overlay.
        State(s => s.Class("active").Class(":pointerover"), [Bg(Palette.AccentSoft)]);
        // The outline class shows a visible border, since the base border brush is transparent
        // while the thickness stays at 1.
        State(s => s.Class("outline"), [Bd(Palette.BorderStrong)]);
        State(s => s.Class("outline").Class(":pointerover"),
              [Bg(Palette.HoverOverlay), Bd(Palette.TextMuted)]);

        // Accent buttons use a filled Accent background with OnAccent text and semi-bold weight;
        // the hover and press rules after it swap only the background.
        State(s => s.Class("accent"), [Bg(Palette.Accent), Fg(Palette.OnAccent),
            new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold)]);
        State(s => s.Class("accent").Class(":pointerover"), [Bg(Palette.AccentHover)]);
        State(s => s.Class("accent").Class(":pressed"), [Bg(Palette.AccentPressed)]);
        State(s => s.Class("success"), [Bg(Palette.Success), Fg(Palette.OnAccent)]);
        // Success and danger buttons keep their fill and signal hover and press by opacity
        // instead, 0.9 then 0.8.
        State(s => s.Class("success").Class(":pointerover"), [new Setter(Visual.OpacityProperty, 0.9)]);
        State(s => s.Class("success").Class(":pressed"), [new Setter(Visual.OpacityProperty, 0.8)]);
        State(s => s.Class("danger"), [Bg(Palette.Error), Fg(Palette.OnAccent)]);
        State(s => s.Class("danger").Class(":pointerover"), [new Setter(Visual.OpacityProperty, 0.9)]);
        State(s => s.Class("danger").Class(":pressed"), [new Setter(Visual.OpacityProperty, 0.8)]);
        State(s => s.Class("ghost-danger"), [Fg(Palette.Error)]);
        State(s => s.Class("ghost-danger").Class(":pointerover"), [Bg(Palette.ErrorSoft)]);
        // Tiles are 36 by 36 squares with zero padding, so the content is centred only by the
        // presenter's alignment.
        State(s => s.Class("tile"), [
            new Setter(Layoutable.WidthProperty, 36.0), new Setter(Layoutable.HeightProperty, 36.0),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
            Fg(Palette.TextSecondary)]);
        State(s => s.Class("tile").Class(":pointerover"), [Fg(Palette.TextPrimary)]);
        // Added after the plain active rule, so an active tile gets the solid Accent fill instead
        // of AccentSoft.
        State(s => s.Class("tile").Class("active"),
              [Bg(Palette.Accent), Fg(Palette.OnAccent)]);
        State(s => s.Class("tile").Class("active").Class(":pointerover"), [Bg(Palette.AccentHover)]);
        // Only the width is set here; the base Height of 24 still applies, which makes icon
        // buttons 24 by 24 squares.
        State(s => s.Class("icon"), [new Setter(Layoutable.WidthProperty, 24.0),
            new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
            Fg(Palette.TextSecondary)]);
        State(s => s.Class("icon").Class(":pointerover"), [Fg(Palette.TextPrimary)]);
        State(s => s.Class("icon").Class("active"), [Fg(Palette.AccentText)]);

        return theme;
    }

    /// <summary>
    /// Builds the default theme for ListRowItem: a focusable row whose whole template is one
    /// ContentPresenter, with background tints for hover and selection.
    /// </summary>
    private static ControlTheme CreateListRowTheme()
    {
        var theme = new ControlTheme(typeof(ListRowItem))
        {
            Setters =
            {
                new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(0)),
                new Setter(InputElement.FocusableProperty, true),
                new Setter(TemplatedControl.TemplateProperty, new FuncControlTemplate<ListRowItem>(
                    (item, scope) =>
                    {
                        // The presenter paints the bound Background itself, so the hover and
                        // selected tints below appear with no extra Border.
                        var presenter = new ContentPresenter
                        {
                            Name = "PART_ContentPresenter",
                            [!ContentPresenter.ContentProperty] =
                                item[!ContentControl.ContentProperty],
                            [!ContentPresenter.ContentTemplateProperty] =
                                item[!ContentControl.ContentTemplateProperty],
                            [!ContentPresenter.BackgroundProperty] =
                                item[!TemplatedControl.BackgroundProperty],
                            [!ContentPresenter.PaddingProperty] =
                                item[!TemplatedControl.PaddingProperty],
                            [!ContentPresenter.HorizontalContentAlignmentProperty] =
                                item[!ContentControl.HorizontalContentAlignmentProperty]
                        };
                        // Registered so the part can be found by name in the template scope.
                        presenter.RegisterInNameScope(scope);
                        return presenter;
                    }))
            }
        };

        // Rows get the hover overlay on pointer-over and AccentSoft while selected.
        theme.Add(new Style(x => x.Nesting().Class(":pointerover"))
            { Setters = { new Setter(TemplatedControl.BackgroundProperty, Palette.HoverOverlay) } });
        theme.Add(new Style(x => x.Nesting().Class(":selected"))
            { Setters = { new Setter(TemplatedControl.BackgroundProperty, Palette.AccentSoft) } });
        // Added last so a selected row stays AccentSoft under the pointer rather than showing the
        // hover overlay.
        theme.Add(new Style(x => x.Nesting().Class(":selected").Class(":pointerover"))
            { Setters = { new Setter(TemplatedControl.BackgroundProperty, Palette.AccentSoft) } });

        return theme;
    }

    // ---------- Global shell styles ----------

    private static IEnumerable<IStyle> CreateGlobalStyles()
    {
        // OfType matches HoverRow exactly, not types derived from it; these four rules mirror the
        // list row's rest, hover, selected and selected-hover tints through
        // Border.BackgroundProperty.
        yield return new Style(x => x.OfType<HoverRow>())
            { Setters = { new Setter(Border.BackgroundProperty, Brushes.Transparent) } };
        yield return new Style(x => x.OfType<HoverRow>().Class(":pointerover"))
            { Setters = { new Setter(Border.BackgroundProperty, Palette.HoverOverlay) } };
        yield return new Style(x => x.OfType<HoverRow>().Class(":selected"))
            { Setters = { new Setter(Border.BackgroundProperty, Palette.AccentSoft) } };
        yield return new Style(x => x.OfType<HoverRow>().Class(":selected").Class(":pointerover"))
            { Setters = { new Setter(Border.BackgroundProperty, Palette.AccentSoft) } };

        // Splitters: subtle, and the hover tint doubles as the Gmail-style grip cue.
        yield return new Style(x => x.OfType<GridSplitter>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.BackgroundProperty, Brushes.Transparent),
                    new Setter(Layoutable.MinWidthProperty, 0.0)
                }
            };
        // Hovering tints the splitter with AccentSoft.
        yield return new Style(x => x.OfType<GridSplitter>().Class(":pointerover"))
            { Setters = { new Setter(TemplatedControl.BackgroundProperty, Palette.AccentSoft) } };

        // Global styles outrank control-theme setters, so these sizes apply to every TextBox in
        // the app, while the Fluent resource overrides above supply its colours.
        yield return new Style(x => x.OfType<TextBox>())
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 24.0),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)),
                    new Setter(TemplatedControl.FontSizeProperty, 12.0),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3)),
                    new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                    new Setter(TextBox.CaretBrushProperty, Palette.TextPrimary),
                    new Setter(TextBox.SelectionBrushProperty, Palette.AccentSoft),
                    new Setter(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Center)
                }
            };
        // Same compact metrics as text boxes, min height 24 and 12 pt text, so inputs line up in a
        // row.
        yield return new Style(x => x.OfType<ComboBox>())
            {
                Setters =
                {
                    new Setter(Layoutable.MinHeightProperty, 24.0),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 2)),
                    new Setter(TemplatedControl.FontSizeProperty, 12.0),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3))
                }
            };
        yield return new Style(x => x.OfType<MenuItem>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 12.0),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 4)),
                    new Setter(Layoutable.MinHeightProperty, 24.0)
                }
            };
        // Tooltips are a point smaller than the 12 pt body text.
        yield return new Style(x => x.OfType<ToolTip>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 11.0),
                    new Setter(TemplatedControl.PaddingProperty, new Thickness(6, 3)),
                    new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(3))
                }
            };
        yield return new Style(x => x.OfType<CheckBox>())
            {
                Setters =
                {
                    new Setter(TemplatedControl.FontSizeProperty, 12.0),
                    new Setter(Layoutable.MinHeightProperty, 22.0)
                }
            };
        // Turning auto-hide off keeps scrollbars at full width all the time instead of shrinking
        // them to thin indicators when idle.
        yield return new Style(x => x.OfType<ScrollViewer>())
            {
                Setters = { new Setter(ScrollViewer.AllowAutoHideProperty, false) }
            };
    }
}
