/*
 * Holds the shared modal motion timings, the modal colour brushes and the scrim that dims an owner
 * window. ModalTheme keeps one instance of each brush and rewrites its Color whenever the palette
 * changes, so controls that hold a brush update without rebinding. ModalOverlay keeps one scrim
 * per owner window and counts Show and Hide calls, so nested modals share the scrim, and it stays
 * up until the last of them closes. When motion is on, a timer hides the scrim only after its
 * fade-out has had time to finish.
 */
using System;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Animation;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Welvarex.Desktop.Themes;

namespace Welvarex.Desktop.Views;

public static class ModalMotion
{
    public static readonly TimeSpan Fast = TimeSpan.FromMilliseconds(140);
    public static readonly TimeSpan Normal = TimeSpan.FromMilliseconds(190);
    /// <summary>
    /// Read on every call, so turning it off makes later fades and scaling take effect at once.
    /// </summary>
    public static bool Enabled { get; set; } = true;

    /// <summary>
    /// Fades a control in from transparent, or shows it at once when motion is disabled.
    /// </summary>
    public static void FadeIn(Control control)
    {
        if (!Enabled)
        {
            control.Opacity = 1;
            return;
        }

        control.Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = Fast }];
        control.Opacity = 0;
        // The posted assignment runs after the current work, so the change to 1 goes through the
        // transition attached above.
        Dispatcher.UIThread.Post(() => control.Opacity = 1, DispatcherPriority.Background);
    }
}

public static class ModalTheme
{
    public const double CornerRadius = 14;
    public static SolidColorBrush Background { get; } = new();
    public static SolidColorBrush Secondary { get; } = new();
    public static SolidColorBrush Surface { get; } = new();
    public static SolidColorBrush Hover { get; } = new();
    public static SolidColorBrush Border { get; } = new();
    public static SolidColorBrush TextPrimary { get; } = new();
    public static SolidColorBrush TextSecondary { get; } = new();
    public static SolidColorBrush Scrim { get; } = new();

    static ModalTheme()
    {
        Apply();
        // Apply is posted to the UI thread, so brush colours always change there, whatever thread
        // raises Changed.
        Palette.Changed += () => Dispatcher.UIThread.Post(Apply);
    }

    /// <remarks>
    /// The dark palette uses fixed modal colours; any other palette supplies its own.
    /// </remarks>
    private static void Apply()
    {
        var dark = Palette.Current == PaletteDefinition.Dark;
        var palette = Palette.Current;
        Background.Color = dark ? Color.Parse("#1C1C1C") : palette.PanelBg;
        Secondary.Color = dark ? Color.Parse("#242424") : palette.ToolbarBg;
        Surface.Color = dark ? Color.Parse("#292929") : palette.PanelHeaderBg;
        Hover.Color = dark ? Color.Parse("#323232") : palette.HoverBg;
        Border.Color = dark ? Color.Parse("#383838") : palette.Border;
        TextPrimary.Color = dark ? Color.Parse("#F0F0F0") : palette.TextPrimary;
        TextSecondary.Color = dark ? Color.Parse("#999999") : palette.TextSecondary;
        Scrim.Color = dark ? Color.FromArgb(166, 0, 0, 0) : Color.FromArgb(89, 0, 0, 0);
    }
}

public static class ModalOverlay
{
    /// <summary>
    /// The weak table does not keep an owner window alive, and its scrim goes with it.
    /// </summary>
    private static readonly ConditionalWeakTable<Window, Scrim> Scrims = new();

    public static void Show(Window owner)
    {
        // Install returns null when the owner is not a modal and its content is not a Control.
        // Nothing is dimmed then.
        var scrim = Scrims.TryGetValue(owner, out var existing) ? existing : Install(owner);
        if (scrim is null)
        {
            return;
        }

        // Stops a pending hide timer from an earlier Hide, so its delayed collapse cannot hide the
        // scrim that this call is raising.
        scrim.Hide?.Stop();
        // With two modals on one owner, Show gives 1 and then 2. The first Hide goes back to 1 and
        // returns early, and the second reaches 0 and fades out.
        scrim.Count++;
        scrim.IsVisible = true;
        if (ModalMotion.Enabled)
        {
            // Posting lets the newly visible scrim render at opacity 0 first, so the transition
            // fades it in.
            Dispatcher.UIThread.Post(() => scrim.Opacity = 1, DispatcherPriority.Background);
        }
        else
        {
            scrim.Opacity = 1;
        }
    }

    public static void Hide(Window owner)
    {
        if (!Scrims.TryGetValue(owner, out var scrim) || --scrim.Count > 0)
        {
            return;
        }

        // This clamps a count pushed below zero by extra Hide calls, so the next Show starts again
        // from 1.
        scrim.Count = 0;
        scrim.Opacity = 0;
        if (!ModalMotion.Enabled)
        {
            scrim.IsVisible = false;
            return;
        }

        // The timer fires after the fade's own duration and stops itself, so it runs once. The
        // Count check skips the collapse if Show ran in the meantime.
        scrim.Hide = new DispatcherTimer(ModalMotion.Normal, DispatcherPriority.Background, (_, _) =>
        {
            scrim.Hide?.Stop();
            if (scrim.Count == 0)
            {
                scrim.IsVisible = false;
            }
        });
        scrim.Hide.Start();
    }

    private static Scrim? Install(Window owner)
    {
        var scrim = new Scrim
        {
            Background = ModalTheme.Scrim,
            IsHitTestVisible = false,
            IsVisible = false,
            Opacity = 0,
            Transitions = [new DoubleTransition { Property = Visual.OpacityProperty, Duration = ModalMotion.Normal }]
        };
        if (owner is BaseModalWindow modal)
        {
            // A modal owner puts the scrim in its ScrimLayer, above its card.
            modal.ScrimLayer.Children.Add(scrim);
        }
        else if (owner.Content is Control content)
        {
            // Wrap the owner's content so the scrim can sit above it.
            owner.Content = null;
            // The preceding null assignment detaches the content from the window, since a control
            // can have only one parent. The scrim is added second, so it draws over the content.
            owner.Content = new Grid { Children = { content, scrim } };
        }
        else
        {
            return null;
        }

        Scrims.Add(owner, scrim);
        return scrim;
    }

    private sealed class Scrim : Border
    {
        /// <summary>
        /// Count holds the number of open modals dimming this owner, and Hide holds the pending
        /// collapse timer, if any.
        /// </summary>
        public int Count;
        public DispatcherTimer? Hide;
    }
}
