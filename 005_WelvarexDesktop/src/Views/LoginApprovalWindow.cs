/*
 * Shows a sign-in request for confirmation and rebuilds its whole body from the view model each
 * time the view model raises Changed. A one-second timer calls the view model's Tick and refreshes
 * only the countdown label between full rebuilds. While the outcome is Allowed, Declined or
 * Expired, the body shows a result with a Close button. Otherwise it shows the code, device and
 * origin details, the countdown, any notice, and the Allow and Decline buttons. Closing the window
 * unsubscribes from Changed and stops the timer.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Desktop.Views;

/// <summary>Popped when the other device requests a sign-in; asks for explicit confirmation and shows the code.</summary>
public sealed class LoginApprovalWindow : BaseModalWindow
{
    private readonly LoginApprovalViewModel _vm;
    /// <summary>
    /// Cleared and refilled on every Render, so no control built here outlives a rebuild except the
    /// reused countdown label.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 14 };
    /// <summary>
    /// Drives both the view model's Tick and the countdown text, so the remaining time moves every
    /// second even when nothing triggers a full Render.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Created once and re-added on each Render, so the timer handler always writes to the label
    /// currently on screen.
    /// </summary>
    private readonly TextBlock _countdown;

    public LoginApprovalWindow(LoginApprovalViewModel vm)
    {
        _vm = vm;
        Title = "Confirm sign-in";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        // Topmost stays true only until Opened clears it, so the window comes up in front without
        // staying above other windows afterwards.
        Topmost = true;
        ShowInTaskbar = true;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Content = new Border { Padding = new(28, 24), Child = _body };
        _countdown = new TextBlock { FontSize = 12, Foreground = Palette.TextMuted, HorizontalAlignment = HorizontalAlignment.Center };

        Render();
        // Held in a local so the exact same delegate instance can be removed on Closed; a new
        // lambda there would not match and would stay subscribed.
        Action changed = () => Ui.Post(Render);
        vm.Changed += changed;
        _tick.Tick += (_, _) => { _vm.Tick(); _countdown.Text = CountdownText(); };
        _tick.Start();
        Closed += (_, _) => { vm.Changed -= changed; _tick.Stop(); };

        Opened += (_, _) => { Activate(); Topmost = false; };
    }

    protected override bool EscapeCloses => true;

    private string CountdownText()
    {
        if (_vm.IsFinished) return string.Empty;
        // Ceiling keeps a partial second visible: 61.3 seconds becomes 62, shown as "1:02", and
        // 0.2 seconds shows "0:01" rather than "0:00".
        var total = (int)Math.Ceiling(_vm.Remaining.TotalSeconds);
        return $"Time left: {total / 60}:{total % 60:00}";
    }

    private void Render()
    {
        _body.Children.Clear();
        var request = _vm.Request;

        var icon = new Border
        {
            Width = 48, Height = 48, CornerRadius = new(24),
            Background = Pd.AccentSoft, HorizontalAlignment = HorizontalAlignment.Center,
            Child = new Icon(IconKind.Phone, 22) { Brush = Pd.Accent, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        };
        _body.Children.Add(icon);

        // Each finished outcome returns early after its result screen; any other outcome falls
        // through to the pending prompt below.
        switch (_vm.Outcome)
        {
            case ApprovalOutcome.Allowed:
                Result(IconKind.Check, "Sign-in allowed",
                    $"The browser is signed in to {request.AccountEmail}. If this was not you, change the password in Account settings.");
                return;
            case ApprovalOutcome.Declined:
                Result(IconKind.Close, "Sign-in declined",
                    "Nobody was signed in. If you did not try to sign in, change the password: someone may know it.");
                return;
            case ApprovalOutcome.Expired:
                Result(IconKind.Clock, "The request expired",
                    "Nothing happened. If you still want to sign in, send the request again from the browser.");
                return;
        }

        _body.Children.Add(Center(Kit.Label("Allow this sign-in?", 20, Palette.TextPrimary, FontWeight.SemiBold)));
        _body.Children.Add(Center(Hint(
            $"Someone entered the password of {request.AccountEmail}. Make sure the browser shows the same code.")));

        // The code is the whole point of this screen: big, calm and unmistakable.
        _body.Children.Add(new Border
        {
            Background = Pd.AccentSoft,
            CornerRadius = new(12),
            Padding = new(0, 14),
            Child = new TextBlock
            {
                Text = request.Code, FontSize = 48, FontWeight = FontWeight.Bold,
                FontFamily = Typography.Mono, Foreground = Pd.Accent, HorizontalAlignment = HorizontalAlignment.Center,
            },
        });

        var device = new StackPanel { Spacing = 4, HorizontalAlignment = HorizontalAlignment.Center };
        if (!string.IsNullOrWhiteSpace(request.DeviceName))
            device.Children.Add(Center(Kit.Label(request.DeviceName!, 13, Palette.TextPrimary, FontWeight.SemiBold)));
        // Blank parts are dropped before joining, so with no IP the line is just the local short
        // time, with no leading separator.
        var origin = string.Join(" · ", new[] { request.Ip, request.CreatedAt.ToLocalTime().ToString("t") }
            .Where(s => !string.IsNullOrWhiteSpace(s))!);
        device.Children.Add(Center(Kit.Label(origin, 12, Palette.TextMuted)));
        _body.Children.Add(device);

        _countdown.Text = CountdownText();
        (_countdown.Parent as Panel)?.Children.Remove(_countdown);
        _body.Children.Add(_countdown);

        if (!string.IsNullOrEmpty(_vm.Notice))
            _body.Children.Add(new Border
            {
                Background = Pd.DangerSoft, CornerRadius = new(8), Padding = new(12, 9),
                Child = new TextBlock { Text = _vm.Notice, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = Pd.Danger },
            });

        // The returned task is discarded, so the click handler does not wait for the call to
        // finish.
        var allow = Kit.Primary("Allow", IconKind.Check, () => _ = _vm.AllowAsync());
        var decline = Kit.Secondary("Decline", IconKind.Close, () => _ = _vm.DeclineAsync());
        // Both buttons take the busy state as of this render and stay that way until the next
        // Render.
        allow.IsEnabled = decline.IsEnabled = !_vm!.IsBusy;
        _body.Children.Add(new Grid
        {
            ColumnDefinitions = new("*,*"), ColumnSpacing = 10,
            Children = { Ui.Col(decline, 0), Ui.Col(allow, 1) },
        });

        if (_vm.IsBusy) _body.Children.Add(new LoadingIndicator());
    }

    /// <summary>
    /// The outcome's icon goes on the Close button, while the top icon stays the phone added in
    /// Render.
    /// </summary>
    private void Result(IconKind icon, string title, string text)
    {
        _body.Children.Add(Center(Kit.Label(title, 20, Palette.TextPrimary, FontWeight.SemiBold)));
        _body.Children.Add(Center(Hint(text)));
        _body.Children.Add(Kit.Primary("Close", icon, Close));
    }

    /// <summary>
    /// Changes the passed control and returns it for chaining; text blocks also center their
    /// wrapped lines.
    /// </summary>
    private static Control Center(Control control)
    {
        control.HorizontalAlignment = HorizontalAlignment.Center;
        if (control is TextBlock tb) tb.TextAlignment = TextAlignment.Center;
        return control;
    }

    /// <summary>
    /// 360 stays inside the 384 pixels left by a 440-wide window with 28 pixels of padding on each
    /// side.
    /// </summary>
    private static TextBlock Hint(string text) => new()
    {
        Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
        Foreground = Palette.TextSecondary, MaxWidth = 360,
    };
}
