/*
 * Builds a modal sign-up window that rebuilds its whole body from the view model's state each time
 * that model reports a change. Render clears the body and picks one layout: loading, a notice when
 * sign-up is unavailable, the details form, or the payment progress view. Each rebuild also resets
 * _primary, so Enter runs only the action the current layout sets. Input boxes and the strength
 * meter are fields kept across renders and moved into each new layout, so typed text survives a
 * redraw. Once the order is approved, the window closes with the new address as its result.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.DTOs;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Self-signup: the reader picks a name, a password and one payment. The welcome
/// mailbox is created in the backend the moment that payment is confirmed; this window then
/// shows the address as ready and the sign-in form takes it from there.
/// </summary>
public sealed class RegistrationWindow : BaseModalWindow
{
    /// <summary>
    /// Every layout decision reads Step, Info, Order, Notice and IsBusy from this model; the window
    /// itself only forwards input and button presses to it.
    /// </summary>
    private readonly RegistrationViewModel _vm;

    private readonly StackPanel _body = new() { Spacing = 14 };
    /// <summary>
    /// These inputs are created once with the window and reused by every render, so what the reader
    /// typed stays when the layout is rebuilt.
    /// </summary>
    private readonly TextBox _username = Kit.Input("name", null, null);
    private readonly ComboBox _domain = new() { HorizontalAlignment = HorizontalAlignment.Stretch, MinWidth = 170 };
    private readonly TextBox _personal = Kit.Input("you@example.com", null, null);
    private readonly TextBox _password = Secret("Password");
    private readonly TextBox _confirm = Secret("Repeat the password");

    /// <summary>
    /// Four bars, one per strength level from UpdateStrength: level n colours the first n bars, and
    /// the plain border brush marks an empty bar.
    /// </summary>
    private readonly Border[] _strengthBars = Enumerable.Range(0, 4).Select(_ => new Border
    {
        Height = 4,
        CornerRadius = new CornerRadius(2),
        Background = Themes.Palette.Border,
    }).ToArray();

    private readonly TextBlock _strengthText = new() { FontSize = 11.5, Foreground = Themes.Palette.TextMuted };

    /// <summary>What Enter does on the current step: submit the form, or open the payment page.</summary>
    private Action _primary = static () => { };

    public RegistrationWindow(RegistrationViewModel vm)
    {
        _vm = vm;
        Title = "Create a mailbox";
        Width = 500;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 780;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        // The ScrollViewer lets the body scroll once it grows past MaxHeight, since SizeToContent
        // otherwise sizes the window to its content.
        Content = new ScrollViewer { Content = new Border { Padding = new Thickness(28, 24), Child = _body } };

        // Only the meter is recomputed on each keystroke; the body is not rebuilt while the reader
        // types.
        _password.TextChanged += (_, _) => UpdateStrength();

        // A named local function gives one delegate instance, so the Closed handler can remove
        // exactly the handler that was added.
        void Changed() => Ui.Post(Render);
        _vm.Changed += Changed;
        // Unsubscribed, so a late change cannot render into a closed window. The view model is
        // disposed once, by DialogService.ShowRegistrationAsync that made it.
        Closed += (_, _) => _vm.Changed -= Changed;
        KeyDown += (_, e) =>
        {
            // Enter does nothing while a request runs, so repeated presses cannot start a second
            // submission. It also does nothing when a button raised the key, so the step's primary
            // action does not run in addition to that button.
            if (e.Key != Key.Enter || _vm.IsBusy || e.Source is Button)
            {
                return;
            }
            _primary();
            e.Handled = true;
        };
        // Info exists only after LoadAsync. Domains get an "@" prefix for display, and SubmitAsync
        // strips it again. Focus is set after Render because Render puts _username back into the
        // tree.
        Opened += async (_, _) =>
        {
            await _vm.LoadAsync();
            _domain.ItemsSource = _vm.Info?.Domains.Select(static d => "@" + d).ToList();
            _domain.SelectedIndex = 0;
            Render();
            _username.Focus();
        };
        // This first render runs before Opened, so the window shows whatever Step the model starts
        // in until loading finishes.
        Render();
    }

    /// <summary>Passwords are masked.</summary>
    private static TextBox Secret(string watermark)
    {
        TextBox box = Kit.Input(watermark, null, null);
        box.PasswordChar = '●';
        return box;
    }

    private void Render()
    {
        _body.Children.Clear();
        // Reset on every render, so a layout that sets no primary action leaves Enter doing
        // nothing.
        _primary = static () => { };
        _body.Children.Add(Heading());

        if (_vm.Step == RegistrationStep.Loading)
        {
            _body.Children.Add(new LoadingIndicator());
            return;
        }

        // When sign-up is disabled, Info is missing, or there are no domains, only the notice and
        // a Close button are shown. Without this, SubmitAsync's domain fallback would end in an
        // empty string.
        if (_vm.Info is not { Enabled: true } || _vm.Info.Domains.Count == 0)
        {
            AddNotice();
            _body.Children.Add(Footer(Kit.Primary("Close", IconKind.Close, () => Close())));
            return;
        }

        if (_vm.Step == RegistrationStep.Details)
        {
            DetailsStep();
        }
        else
        {
            PaymentStep();
        }

        // The busy spinner is appended below whichever step is shown; DetailsStep also disables
        // its pay button while busy.
        if (_vm.IsBusy)
        {
            _body.Children.Add(new LoadingIndicator());
        }
    }

    private void DetailsStep()
    {
        _body.Children.Add(Hint("Choose a name, set a password and pay once. The mailbox is created as soon as the payment is confirmed."));

        Grid address = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        address.Children.Add(Ui.Col(Detach(_username), 0, 1));
        address.Children.Add(Ui.Col(Detach(_domain), 1, 1));
        _body.Children.Add(Kit.Field("Mailbox name", address));
        _body.Children.Add(Kit.Field("Password", Detach(_password), IconKind.Lock));
        _body.Children.Add(StrengthMeter());
        _body.Children.Add(Kit.Field("Repeat the password", Detach(_confirm)));
        _body.Children.Add(Kit.Field("Your personal e-mail", Detach(_personal), IconKind.Mail));
        _body.Children.Add(Hint("Not on our domains. It becomes the backup address for password recovery, and the welcome letter goes there."));

        // The meter panel was just rebuilt from the same bar fields, so it is recoloured for the
        // password already in the box.
        UpdateStrength();

        StackPanel plans = new() { Spacing = 8 };
        foreach (RegistrationPlan plan in _vm.Plans)
        {
            plans.Children.Add(PlanCard(plan));
        }
        // No plans panel is added when the model offers none.
        if (plans.Children.Count > 0)
        {
            _body.Children.Add(plans);
        }

        AddNotice();

        KitButton pay = Kit.Primary("Continue to payment", IconKind.ChevronRight, () => _ = SubmitAsync());
        pay.IsEnabled = !_vm.IsBusy;
        // Enter and the pay button start the same submission.
        _primary = () => _ = SubmitAsync();
        _body.Children.Add(Footer(pay, Kit.Secondary("Cancel", IconKind.None, () => Close())));
    }

    private void PaymentStep()
    {
        // Any step other than Loading and Details is expected to carry an order.
        RegistrationOrder order = _vm.Order!;

        // Approved is checked first. Close passes the address as the window's result, and both
        // Enter and the button do this.
        if (order.State == RegistrationState.Approved)
        {
            _body.Children.Add(Badge(IconKind.Check, Themes.Palette.SuccessSoft, Themes.Palette.Success, 56, 26));
            _body.Children.Add(Kit.Label("Your mailbox is ready", 20, Themes.Palette.TextPrimary, FontWeight.SemiBold));
            _body.Children.Add(Hint(order.Address + " was created. Sign in with the password you chose."));
            _primary = () => Close(order.Address);
            _body.Children.Add(Footer(Kit.Primary("Sign in", IconKind.Check, () => Close(order.Address))));
            return;
        }

        // Failed means the payment arrived but no mailbox was made, so only Close is offered.
        // Other ended orders offer StartOver, and any state not listed falls to the not-found
        // text.
        if (_vm.IsOrderOver)
        {
            bool paidButFailed = order.State == RegistrationState.Failed;
            _body.Children.Add(Kit.Label(paidButFailed ? "We could not create the mailbox" : "The order is over", 20, Themes.Palette.TextPrimary, FontWeight.SemiBold));
            _body.Children.Add(Hint(order.State switch
            {
                RegistrationState.Expired => "The payment was not made in time. Start again.",
                RegistrationState.Cancelled => "The order was cancelled. Start again.",
                RegistrationState.Failed => "The payment was received, but the mailbox could not be created. Write to support: the money will be returned.",
                _ => "This order was not found. Start again.",
            }));
            // The reason is shown only for a failure, with underscores turned into spaces, so
            // "a_b_c" reads "a b c".
            if (paidButFailed && order.Reason.Length > 0)
            {
                _body.Children.Add(Hint("Reason: " + order.Reason.Replace('_', ' ') + "."));
            }
            _body.Children.Add(Footer(
                paidButFailed
                    ? Kit.Primary("Close", IconKind.Close, () => Close())
                    : Kit.Primary("Start again", IconKind.Repeat, _vm.StartOver),
                Kit.Secondary("Close", IconKind.None, () => Close())));
            return;
        }

        // What remains is an order that is still open: either unpaid or Paid but not yet approved.
        // The amount is shown only when AmountMinor is positive and is formatted from minor units
        // by RegistrationMoney.
        bool paid = order.State == RegistrationState.Paid;
        _body.Children.Add(Kit.Label(paid ? "Payment received" : "Waiting for the payment", 18, Themes.Palette.TextPrimary, FontWeight.SemiBold));
        _body.Children.Add(Hint(paid
            ? "We are creating " + order.Address + ". It takes a few seconds."
            : "Pay for " + order.Address + (order.AmountMinor > 0 ? " (" + RegistrationMoney.Format(order.AmountMinor, order.Currency) + ")" : string.Empty) + " on the payment page. This window notices the payment on its own; you can keep it open."));

        StackPanel spinner = new() { Orientation = Orientation.Horizontal, Spacing = 10 };
        spinner.Children.Add(new LoadingIndicator());
        spinner.Children.Add(Kit.Label(
            paid ? "Creating the mailbox…" : "Checking the payment every few seconds…",
            12.5, Themes.Palette.TextSecondary, FontWeight.Normal));
        _body.Children.Add(spinner);

        AddNotice();

        List<Control> buttons = [];
        // The payment button and the Enter shortcut exist only while unpaid and a URL is present;
        // once paid, Enter does nothing on this step.
        if (!paid && order.PaymentUrl.Length > 0)
        {
            buttons.Add(Kit.Primary("Open the payment page", IconKind.Link, _vm.OpenPayment));
            _primary = _vm.OpenPayment;
        }
        buttons.Add(Kit.Secondary("Cancel and start again", IconKind.None, _vm.StartOver));
        _body.Children.Add(Footer(buttons.ToArray()));
    }

    private async Task SubmitAsync()
    {
        // The selected "@domain" is stripped back to a plain domain. With nothing selected it
        // falls back to the first domain in Info, and then to an empty string. Null texts are
        // passed on as empty strings.
        string domain = (_domain.SelectedItem as string)?.TrimStart('@')
                        ?? _vm.Info?.Domains.FirstOrDefault() ?? string.Empty;
        bool created = await _vm.SubmitAsync(_username.Text ?? string.Empty, domain,
            _password.Text ?? string.Empty, _confirm.Text ?? string.Empty, _personal.Text ?? string.Empty);
        // Both password boxes are cleared only on success, so a rejected submit keeps them for
        // correction.
        if (created)
        {
            _password.Text = _confirm.Text = string.Empty;
        }
    }

    private static Control Heading()
    {
        StackPanel stack = new() { Spacing = 6 };
        stack.Children.Add(Badge(IconKind.Mail, Pd.AccentSoft, Pd.Accent, 48, 22));
        stack.Children.Add(Kit.Label("Create a mailbox", 20, Themes.Palette.TextPrimary, FontWeight.SemiBold));
        return stack;
    }

    /// <summary>
    /// The badge is a circle because its corner radius is half its size.
    /// </summary>
    private static Border Badge(IconKind icon, IBrush background, IBrush foreground, double size = 56, double iconSize = 26) => new()
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size / 2),
        Background = background,
        HorizontalAlignment = HorizontalAlignment.Left,
        Child = new Icon(icon, iconSize)
        {
            Brush = foreground,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    private Control PlanCard(RegistrationPlan plan)
    {
        // Selection lives in the model; the card only calls SelectPlan. A selected radio gets a
        // 5-wide ring on an 18-wide circle, which leaves a small centre dot.
        bool selected = _vm.PlanType == plan.Type;
        Border radio = new()
        {
            Width = 18,
            Height = 18,
            CornerRadius = new CornerRadius(9),
            BorderThickness = new Thickness(selected ? 5 : 1.5),
            BorderBrush = selected ? Pd.Accent : Themes.Palette.TextMuted,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // Price is inserted as given. For example, a monthly premium plan priced "4.99" reads
        // "Premium · 4.99 / month".
        string title = (plan.IsPremium ? "Premium" : "Basic") + " · " + plan.Price + (plan.IsMonthly ? " / month" : " once");
        string note = plan.IsPremium
            ? "Sending mail and forwarding are on while the subscription lasts. Renews every month; you can cancel it in Account settings."
            : "Receiving mail. A single payment, no subscription.";

        Grid body = new() { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 12 };
        body.Children.Add(radio);
        StackPanel text = new() { Spacing = 2 };
        text.Children.Add(Kit.Label(title, 13, Themes.Palette.TextPrimary, FontWeight.SemiBold));
        text.Children.Add(Hint(note));
        body.Children.Add(Ui.Col(text, 1, 1));

        Border card = new()
        {
            Padding = new Thickness(14, 12),
            Background = selected ? Pd.AccentSoft : Themes.Palette.PanelBg,
            BorderBrush = selected ? Pd.Accent : Themes.Palette.Border,
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(10),
            Cursor = new Cursor(StandardCursorType.Hand),
            Child = body,
        };
        card.PointerPressed += (_, _) => _vm.SelectPlan(plan.Type);
        return card;
    }

    private Control StrengthMeter()
    {
        Grid bars = new() { ColumnDefinitions = new ColumnDefinitions("*,*,*,*"), ColumnSpacing = 4 };
        // A control can have only one parent, so each bar and the text are taken out of the
        // previous render's grid before joining the new one. This is the same step Detach
        // performs.
        for (int i = 0; i < _strengthBars.Length; i++)
        {
            (_strengthBars[i].Parent as Panel)?.Children.Remove(_strengthBars[i]);
            bars.Children.Add(Ui.Col(_strengthBars[i], i, 1));
        }
        (_strengthText.Parent as Panel)?.Children.Remove(_strengthText);

        StackPanel stack = new() { Spacing = 4 };
        stack.Children.Add(bars);
        stack.Children.Add(_strengthText);
        return stack;
    }

    private void UpdateStrength()
    {
        string p = _password.Text ?? string.Empty;
        // Counts how many of four character classes appear, from 0 to 4: lower case, upper case,
        // digits, and anything else.
        int kinds = new[] { p.Any(char.IsLower), p.Any(char.IsUpper), p.Any(char.IsDigit), p.Any(static c => !char.IsLetterOrDigit(c)) }
            .Count(static k => k);
        // An empty password is level 0 and one shorter than the minimum is level 1. Otherwise the
        // level starts at 1 and gains one each for two or more kinds, for at least 14 characters
        // with three kinds, and for at least 18 characters. For example, "Summer2024abcdXY" has 16
        // characters and 3 kinds, giving 1+1+1 = 3, provided the minimum is at most 16.
        int level = p.Length == 0 ? 0 : p.Length >= RegistrationViewModel.MinPasswordLength ? 1 + (kinds >= 2 ? 1 : 0) + (p.Length >= 14 && kinds >= 3 ? 1 : 0) + (p.Length >= 18 ? 1 : 0) : 1;
        level = Math.Min(level, 4);

        // Levels 0 and 1 use the danger colour, 2 uses the warning colour, and 3 and 4 use
        // success.
        IBrush colour = level <= 1 ? Pd.Danger : level == 2 ? Pd.Warn : Themes.Palette.Success;
        for (int i = 0; i < _strengthBars.Length; i++)
        {
            _strengthBars[i].Background = i < level ? colour : Themes.Palette.Border;
        }

        // When the length passes the minimum with two or more kinds, the level is at least 2, so
        // the switch sees 2, 3 or 4, and 4 falls to "Strong".
        _strengthText.Text = p.Length == 0 ? " "
            : p.Length < RegistrationViewModel.MinPasswordLength ? $"Too short: {p.Length} of {RegistrationViewModel.MinPasswordLength}"
            : kinds < 2 ? "Add another kind of characters: upper case, digits or symbols"
            : level switch { 3 => "Good", 2 => "Okay", _ => "Strong" };
    }

    private void AddNotice()
    {
        // Nothing is added when there is no notice. The colour follows IsError, and the text wraps
        // at 410.
        if (string.IsNullOrEmpty(_vm.Notice))
        {
            return;
        }
        bool error = _vm.IsError;
        _body.Children.Add(new Border
        {
            Background = error ? Pd.DangerSoft : Themes.Palette.SuccessSoft,
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(12, 9),
            Child = new TextBlock
            {
                Text = _vm.Notice,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Foreground = error ? Pd.Danger : Themes.Palette.Success,
                MaxWidth = 410,
            },
        });
    }

    private static Control Footer(params Control[] buttons)
    {
        StackPanel panel = new() { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
        // Callers list the primary button first; adding them in reverse puts it rightmost in the
        // right-aligned row.
        foreach (Control button in buttons.Reverse())
        {
            panel.Children.Add(button);
        }
        return panel;
    }

    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        TextWrapping = TextWrapping.Wrap,
        FontSize = 12.5,
        Foreground = Themes.Palette.TextSecondary,
    };

    /// <summary>Steps are rendered top to bottom and controls are reused between renders, so each
    /// one has to be pulled out of its previous parent before going into the next.</summary>
    private static T Detach<T>(T control) where T : Control
    {
        (control.Parent as Panel)?.Children.Remove(control);
        return control;
    }
}
