/*
 * A modal window that leads the user through a password reset in three steps: find the mailbox,
 * confirm it with a code, then show the result. Each time the view model raises Changed, the
 * handler passes Render to Ui.Post, and Render rebuilds the whole body from the view model's
 * state. The text boxes, the resend row and the strength bars are created once as fields and moved
 * into each new layout, so typed text survives re-renders. A one-second timer keeps the resend
 * countdown current. Each step sets _primary, which the Enter key runs. Closing unsubscribes from
 * the view model and stops the timer.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Welvarex.Core.DTOs;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.Views.Productivity;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// The "I forgot my password" flow: find your mailbox, prove that it is yours (the second
/// e-mail address or the authenticator app), then choose a new password. One window for the
/// whole flow; it renders from <see cref="PasswordRecoveryViewModel"/>.
/// </summary>
public sealed class PasswordRecoveryWindow : BaseModalWindow
{
    private readonly PasswordRecoveryViewModel _vm;
    /// <summary>
    /// Render clears and refills this panel, so it holds only the current step's controls, plus the
    /// step bar and the busy indicator.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 14 };
    /// <summary>
    /// The timer runs from construction until the window closes, whatever the step. RefreshResend
    /// returns early on every screen except e-mail verification, so ticks there cost nothing.
    /// </summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    // Input fields.
    private readonly TextBox _login = Kit.Input("name@welvarex.example");
    /// <summary>
    /// One box serves both the 8-digit e-mail code and the 6-digit authenticator code. VerifyStep
    /// swaps its watermark, and the constructor caps it at 24 characters.
    /// </summary>
    private readonly TextBox _code = Kit.Input();
    private readonly TextBox _password = Secret("New password");
    private readonly TextBox _confirm = Secret("Repeat the new password");

    // Resend row under the code (kept across renders so the timer can refresh it).
    private readonly StackPanel _resendHost = new() { Orientation = Orientation.Horizontal, Spacing = 8 };

    // Strength meter.
    private readonly Border[] _strengthBars = Enumerable.Range(0, 4)
        .Select((_) => new Border { Height = 4, CornerRadius = new CornerRadius(2), Background = Palette.Border })
        .ToArray();
    /// <summary>
    /// Like the bars, this label is reused on every render, and StrengthMeter moves it out of its
    /// previous parent first.
    /// </summary>
    private readonly TextBlock _strengthText = new() { FontSize = 11.5, Foreground = Palette.TextMuted };

    /// <summary>
    /// Starts as a no-op, but Render runs in the constructor and every step method replaces it.
    /// Enter therefore always triggers the action of the visible step.
    /// </summary>
    private Action _primary = () => { };

    /// <summary>
    /// The Opened handler reads vm.Login.Length, so the view model must supply a non-null Login by
    /// the time the window opens.
    /// </summary>
    public PasswordRecoveryWindow(PasswordRecoveryViewModel vm)
    {
        _vm = vm;
        Title = "Reset password";
        Width = 500;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 760;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // SizeToContent grows the window with its content up to MaxHeight 760. Past that height,
        // the ScrollViewer lets the verify step, with its notice and meter, scroll instead of
        // being cut off.
        Content = new ScrollViewer { Content = new Border { Padding = new Thickness(28, 24), Child = _body } };

        _login.Text = vm.Login;
        _code.FontFamily = Typography.Mono;
        _code.MaxLength = 24;
        // The meter updates on every keystroke without a full Render. Rebuilding the body here
        // would disrupt typing.
        _password.TextChanged += (_, _) => UpdateStrength();

        // The delegate is kept in a variable so that Closed can remove this exact instance. A
        // fresh lambda in the -= would not match the subscribed one.
        Action changed = () => Ui.Post(Render);
        vm.Changed += changed;
        _tick.Tick += (_, _) => RefreshResend();
        _tick.Start();
        // Unsubscribing stops the view model from re-rendering a closed window and from keeping it
        // reachable through the event.
        Closed += (_, _) => { vm.Changed -= changed; _tick.Stop(); };

        KeyDown += (_, e) =>
        {
            // Enter advances the flow, but never steals the click from a button or a link on the screen.
            if (e.Key == Key.Enter && !_vm.IsBusy && e.Source is not Button) { _primary(); e.Handled = true; }
        };
        // With no login known yet, focus goes to the address box. Otherwise the user arrived with
        // an address and focus goes straight to the code box.
        Opened += (_, _) => (vm.Login.Length == 0 ? _login : _code).Focus();

        Render();
    }

    /// <summary>
    /// Builds a normal Kit input and masks each character with a dot.
    /// </summary>
    private static TextBox Secret(string watermark)
    {
        var box = Kit.Input(watermark);
        box.PasswordChar = '●';
        return box;
    }

    // -- Rendering -----------------------------------------------------------------------------

    private void Render()
    {
        // Clear removes only the direct children. A reused field stays parented inside the old
        // Kit.Field wrapper, which is why every step passes it through Detach before adding it
        // again.
        _body.Children.Clear();
        _body.Children.Add(Steps());

        // Any step value other than Identify or Verify renders the success screen.
        switch (_vm.Step)
        {
            case RecoveryStep.Identify: IdentifyStep(); break;
            case RecoveryStep.Verify: VerifyStep(); break;
            default: DoneStep(); break;
        }

        if (_vm.IsBusy) _body.Children.Add(new LoadingIndicator());
    }

    private void IdentifyStep()
    {
        _body.Children.Add(Heading(IconKind.Lock, "Forgot your password?",
            "Prove that the mailbox is yours and choose a new password. Mail stays where it is."));

        // Detach frees _login from the wrapper of the previous render, so the same box, with its
        // text, can be placed again.
        _body.Children.Add(Kit.Field("Your Welvarex address", Detach(_login), IconKind.Mail));

        var methods = new StackPanel { Spacing = 8 };
        methods.Children.Add(MethodCard(RecoveryMethod.Email, IconKind.Mail, "Code from the second e-mail",
            "We send an 8-digit code to the backup address you added in Account settings."));
        methods.Children.Add(MethodCard(RecoveryMethod.Totp, IconKind.Spam, "Code from the authenticator app",
            "Use the current 6-digit code. Only if two-factor authentication is on for this mailbox."));
        _body.Children.Add(Kit.Field("How do you want to confirm?", methods));

        AddNotice();

        // The label and icon follow the chosen method: "Send code" for e-mail, "Continue" for the
        // authenticator. Both paths call ContinueAsync with the current address, treating a null
        // Text as empty.
        var next = Kit.Primary(_vm.Method == RecoveryMethod.Email ? "Send code" : "Continue",
            _vm.Method == RecoveryMethod.Email ? IconKind.Send : IconKind.ArrowRight,
            () => _vm.ContinueAsync(_login.Text ?? string.Empty));
        next.IsEnabled = !_vm.IsBusy;
        // Enter repeats the button's action. The KeyDown guard on IsBusy stands in for the
        // disabled button when the key is used.
        _primary = () => _vm.ContinueAsync(_login.Text ?? string.Empty);

        _body.Children.Add(Footer(next,
            Kit.Secondary("Cancel", IconKind.None, () => Close(false))));
    }

    private void VerifyStep()
    {
        var email = _vm.Method == RecoveryMethod.Email;
        _body.Children.Add(Heading(email ? IconKind.Mail : IconKind.Spam,
            email ? "Check your second e-mail" : "Open your authenticator app",
            email
                ? "If a second e-mail is set for " + _vm.Login + ", we sent an 8-digit code to it. It is valid for 15 minutes. Look in the Spam folder too."
                : "Enter the current 6-digit code that your authenticator app shows for " + _vm.Login + "."));

        _code.Watermark = email ? "8-digit code" : "6-digit code";
        _body.Children.Add(Kit.Field(email ? "Code from the e-mail" : "Authenticator code", Detach(_code), IconKind.Lock));

        if (email)
        {
            // Fills the resend row at once. Otherwise it would stay empty for up to a second,
            // until the next timer tick.
            RefreshResend();
            _body.Children.Add(_resendHost);
        }

        _body.Children.Add(Kit.Divider());
        _body.Children.Add(Kit.Field("New password", Detach(_password), IconKind.Lock));
        _body.Children.Add(StrengthMeter());
        _body.Children.Add(Kit.Field("Repeat the new password", Detach(_confirm)));
        _body.Children.Add(Hint($"At least {PasswordRecoveryViewModel.MinPasswordLength} characters, two kinds of characters, not your login and not a password you used before. Every device is signed out afterwards."));
        // The password text survives the re-render, so the meter is recoloured from it now instead
        // of waiting for the next keystroke.
        UpdateStrength();

        AddNotice();

        var reset = Kit.Primary("Reset password", IconKind.Check, () => ResetAsync());
        reset.IsEnabled = !_vm.IsBusy;
        _primary = () => ResetAsync();

        _body.Children.Add(Footer(reset,
            Kit.Secondary("Back", IconKind.ArrowLeft, _vm.Back)));
    }

    private void DoneStep()
    {
        _body.Children.Add(new Border
        {
            Width = 56, Height = 56, CornerRadius = new CornerRadius(28),
            Background = Palette.SuccessSoft, HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Icon(IconKind.Check, 26) { Brush = Palette.Success,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        _body.Children.Add(Kit.Label("Password changed", 20));
        _body.Children.Add(Hint(_vm.Login + " has a new password. Every device and session was signed out, and we told your second e-mail about the change."));
        _body.Children.Add(Hint("Sign in with the new password. If two-factor authentication is on, you will also need a code from the app."));

        // Close(true) reports a finished reset. Cancel on the first screen closes with false.
        var done = Kit.Primary("Back to sign-in", IconKind.Check, () => Close(true));
        _primary = () => Close(true);
        _body.Children.Add(Footer(done));
    }

    private async Task ResetAsync()
    {
        // The fields are cleared only when the view model reports success. On failure the code and
        // passwords stay, so the user can correct them.
        if (await _vm.ResetAsync(_code.Text ?? string.Empty, _password.Text ?? string.Empty, _confirm.Text ?? string.Empty))
        {
            _code.Text = _password.Text = _confirm.Text = string.Empty;
        }
    }

    // -- Pieces --------------------------------------------------------------------------------

    private Control Steps()
    {
        string[] labels = ["Address", "Confirm", "Done"];
        // The step enum's integer value indexes these three labels. For example, if Step converts
        // to 1, the first two bars take the accent colour and "2. Confirm" is shown in semi-bold.
        var current = (int)_vm.Step;

        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*"), ColumnSpacing = 8 };
        for (var i = 0; i < labels.Length; i++)
        {
            // Steps up to and including the current one count as reached, so the current step's
            // bar is filled too.
            var done = i <= current;
            var col = new StackPanel { Spacing = 5 };
            col.Children.Add(new Border
            {
                Height = 4, CornerRadius = new CornerRadius(2),
                Background = done ? Pd.Accent : Palette.Border,
            });
            col.Children.Add(Kit.Label($"{i + 1}. {labels[i]}", 11.5,
                i == current ? Palette.TextPrimary : Palette.TextMuted,
                i == current ? FontWeight.SemiBold : FontWeight.Normal));
            row.Children.Add(Ui.Col(col, i, 1));
        }

        return row;
    }

    private static Control Heading(IconKind icon, string title, string text)
    {
        var stack = new StackPanel { Spacing = 6 };
        stack.Children.Add(new Border
        {
            Width = 48, Height = 48, CornerRadius = new CornerRadius(24),
            Background = Pd.AccentSoft, HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Icon(icon, 22) { Brush = Pd.Accent,
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center },
        });
        stack.Children.Add(Kit.Label(title, 20));
        stack.Children.Add(Hint(text));
        return stack;
    }

    private Control MethodCard(RecoveryMethod method, IconKind icon, string title, string text)
    {
        var chosen = _vm.Method == method;

        var dot = new Border
        {
            Width = 18, Height = 18, CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(chosen ? 5 : 1.5),
            BorderBrush = chosen ? Pd.Accent : Palette.TextMuted,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var words = new StackPanel { Spacing = 2 };
        words.Children.Add(Kit.Label(title, 13));
        words.Children.Add(Hint(text));

        var body = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*"), ColumnSpacing = 12 };
        body.Children.Add(dot);
        body.Children.Add(Ui.Col(new Icon(icon, 18)
        {
            Brush = chosen ? Pd.Accent : Palette.TextMuted, VerticalAlignment = VerticalAlignment.Center,
        }, 1, 1));
        body.Children.Add(Ui.Col(words, 2, 1));

        var card = new Border
        {
            Background = chosen ? Pd.AccentSoft : Palette.PanelBg,
            BorderBrush = chosen ? Pd.Accent : Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(14, 12),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = body,
        };
        // The card's colours come only from _vm.Method when it is built. After SelectMethod, the
        // new choice shows once Render builds the cards again.
        card.PointerPressed += (_, _) => _vm.SelectMethod(method);
        return card;
    }

    private Control StrengthMeter()
    {
        var bars = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 4 };
        for (var i = 0; i < _strengthBars.Length; i++)
        {
            (_strengthBars[i].Parent as Panel)?.Children.Remove(_strengthBars[i]);
            bars.Children.Add(Ui.Col(_strengthBars[i], i, 1));
        }

        (_strengthText.Parent as Panel)?.Children.Remove(_strengthText);
        var stack = new StackPanel { Spacing = 4 };
        stack.Children.Add(bars);
        stack.Children.Add(_strengthText);
        return stack;
    }

    private void UpdateStrength()
    {
        var p = _password.Text ?? string.Empty;
        var kinds = new[]
        {
            p.Any(char.IsLower), p.Any(char.IsUpper), p.Any(char.IsDigit),
            p.Any((c) => !char.IsLetterOrDigit(c)),
        }.Count((k) => k);

        // Score 0 means empty and 1 means below the minimum length. Otherwise the score starts at
        // 1 and gains a point each for: two or more kinds, 14 or more characters with three kinds,
        // and 18 or more characters. Example, with the minimum met: 16 characters with lower case,
        // digits and a symbol give 1+1+1+0 = 3, "Good".
        var score = p.Length == 0 ? 0 : p.Length < PasswordRecoveryViewModel.MinPasswordLength ? 1
            : 1 + (kinds >= 2 ? 1 : 0) + (p.Length >= 14 && kinds >= 3 ? 1 : 0) + (p.Length >= 18 ? 1 : 0);
        score = Math.Min(score, 4);

        // Scores 0 and 1 paint in the danger colour, 2 in the warning colour, and 3 to 4 in the
        // success colour. Only the first score bars are painted; the rest fall back to the border
        // colour.
        var colour = score <= 1 ? Pd.Danger : score == 2 ? Pd.Warn : Palette.Success;
        for (var i = 0; i < _strengthBars.Length; i++)
        {
            _strengthBars[i].Background = i < score ? colour : Palette.Border;
        }

        // The single space keeps the label one line tall, so the layout does not jump when the
        // field is emptied.
        _strengthText.Text = p.Length == 0 ? " "
            : p.Length < PasswordRecoveryViewModel.MinPasswordLength ? "Too short: " + p.Length + " of " + PasswordRecoveryViewModel.MinPasswordLength
            : kinds < 2 ? "Add another kind of characters: upper case, digits or symbols"
            : score switch { <= 2 => "Okay", 3 => "Good", _ => "Strong" };
    }

    private void RefreshResend()
    {
        // The row appears only on the e-mail verify screen. The timer calls this every second, and
        // on other screens it leaves the row as it was.
        if (_vm.Step != RecoveryStep.Verify || _vm.Method != RecoveryMethod.Email) return;

        _resendHost.Children.Clear();
        // When a resend is allowed, the row shows a button. While ResendAt is set, it shows the
        // countdown, or "Sending…" during a busy call. In any other case the row stays empty.
        if (_vm.CanResend)
        {
            _resendHost.Children.Add(Kit.Ghost("Send a new code", IconKind.Repeat, () => _vm.ResendAsync()));
        }
        else if (_vm.ResendAt is not null)
        {
            _resendHost.Children.Add(Kit.Label(_vm.IsBusy ? "Sending…" : $"You can request a new code in {_vm.ResendSeconds} s",
                12, Palette.TextMuted, FontWeight.Normal));
        }
    }

    private void AddNotice()
    {
        // A null or empty Notice adds nothing. IsError picks the red warning style over the green
        // confirmation style.
        if (string.IsNullOrEmpty(_vm.Notice)) return;

        var error = _vm.IsError;
        _body.Children.Add(new Border
        {
            Background = error ? Pd.DangerSoft : Palette.SuccessSoft,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children =
                {
                    new Icon(error ? IconKind.Warning : IconKind.Check, 15)
                    {
                        Brush = error ? Pd.Danger : Palette.Success,
                        VerticalAlignment = VerticalAlignment.Top,
                        Margin = new Thickness(0, 1, 0, 0),
                    },
                    new TextBlock
                    {
                        Text = _vm.Notice, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
                        Foreground = error ? Pd.Danger : Palette.Success, MaxWidth = 380,
                    },
                },
            },
        });
    }

    private static Control Footer(params Control[] buttons)
    {
        var panel = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0),
        };
        // The buttons are added in reverse, so the first argument, the primary action, ends up
        // rightmost in the right-aligned row. Footer(next, cancel) shows Cancel, then the primary
        // button.
        foreach (var button in Enumerable.Reverse(buttons)) panel.Children.Add(button);
        return panel;
    }

    private static TextBlock Hint(string text) =>
        new() { Text = text, TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = Palette.TextSecondary };

    /// <summary>
    /// Only a Panel parent is handled. A box inside any other kind of parent is returned without
    /// being removed.
    /// </summary>
    private static TextBox Detach(TextBox box)
    {
        (box.Parent as Panel)?.Children.Remove(box);
        return box;
    }
}
