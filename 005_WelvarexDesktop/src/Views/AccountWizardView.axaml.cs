/*
 * Builds the add-account wizard window in code, choosing its fields once, at construction, by
 * whether the view model is for a Welvarex account or for IMAP. Every input, step row and status
 * line takes its value from AccountWizardViewModel, which runs testing, detection, adding and
 * import; the window only lays out controls and reacts to their results. The import, test, add and
 * detect buttons are disabled whenever the view model reports IsBusy. The window closes with true
 * after a successful add or an import that added at least one account, and with false on Cancel.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Welvarex.Core.Entities;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Platform;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Welvarex is value 0, so default(NewAccountKind) is Welvarex.
/// </summary>
public enum NewAccountKind { Welvarex, Imap }

/// <summary>
/// The "Add email account" wizard for the kind chosen in <see cref="AccountTypeWindow"/>: address,
/// password and servers, the connection checklist, then Add. Closes with true once an account
/// was added (also after a bulk import that added any).
/// </summary>
public sealed class AccountWizardView : BaseModalWindow
{
    /// <summary>
    /// All form state lives here; each binding uses it as Source, so the view keeps no field values
    /// of its own.
    /// </summary>
    private readonly AccountWizardViewModel _vm;
    /// <summary>
    /// Used only for the file picker in ImportAsync.
    /// </summary>
    private readonly IDialogService _dialogs;

    protected override bool EscapeCloses => true;

    /// <summary>
    /// vm.IsWelvarex is read only while building, so the set of fields is fixed for the life of the
    /// window.
    /// </summary>
    public AccountWizardView(AccountWizardViewModel vm, IDialogService dialogs)
    {
        _vm = vm;
        _dialogs = dialogs;
        Title = "Add email account";
        Width = 560;
        // Height follows the content up to MaxHeight 760; beyond that, the ScrollViewer set as
        // Content scrolls the form.
        SizeToContent = SizeToContent.Height;
        MaxHeight = 760;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        var form = new StackPanel { Margin = new Thickness(20, 16), Spacing = 2 };
        form.Children.Add(Hint(vm.IsWelvarex
            ? "Connect your Welvarex account over the FMPX protocol. Only a revocable session token is stored on this computer, never your password."
            : "Connect any mailbox that supports IMAP. Use automatic detection or enter the incoming and outgoing servers yourself."));

        form.Children.Add(Section("Account information"));
        var email = FormHelpers.Text(vm, nameof(vm.Email), "you@example.com");
        form.Children.Add(FormHelpers.Labeled("Email address", email));
        form.Children.Add(FormHelpers.Labeled("Your name", FormHelpers.Text(vm, nameof(vm.DisplayName))));
        form.Children.Add(FormHelpers.Labeled(vm.IsWelvarex ? "Password" : "Password or app password", PasswordField()));

        // Welvarex accounts get the recovery and registration links, and the single server row
        // sits in a collapsed Expander.
        if (vm.IsWelvarex)
        {
            form.Children.Add(new WrapPanel
            {
                Children =
                {
                    ToolButton.Labeled(IconKind.Lock, "Forgot password?", () => _ = vm.ForgotPasswordAsync(), ButtonVariant.Flat,
                        "Reset the password with a code from your second e-mail or the authenticator app"),
                    ToolButton.Labeled(IconKind.Plus, "Register a new Welvarex address (paid once, created after the payment)",
                        () => _ = vm.RegisterAsync(), ButtonVariant.Flat),
                },
            });
            var advanced = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            // Passing null as the security path gives a two-column row, host and port, with no
            // encryption picker.
            advanced.Children.Add(ServerRow("Server", nameof(vm.FmpxHost), nameof(vm.FmpxPort), null));
            form.Children.Add(new Expander
            {
                Header = "Advanced settings",
                HorizontalAlignment = HorizontalAlignment.Stretch,
                Margin = new Thickness(0, 8, 0, 0),
                Content = advanced,
            });
        }
        else
        {
            // IMAP accounts get a login, the Automatic/Manual choice and separate incoming and
            // outgoing server rows.
            form.Children.Add(Section("Server settings"));
            form.Children.Add(FormHelpers.Labeled("Login", FormHelpers.Text(vm, nameof(vm.UserName), "usually your email address")));
            form.Children.Add(Hint("Only needed when the server expects a login different from your address."));
            form.Children.Add(ModeRow());
            form.Children.Add(Hint("Automatic finds the incoming and outgoing servers from your address. Choose Manual to enter them yourself."));
            var servers = new StackPanel { Margin = new Thickness(0, 8, 0, 0) };
            servers.Children.Add(ServerRow("Incoming (IMAP)", nameof(vm.ImapHost), nameof(vm.ImapPort), nameof(vm.ImapSecurity)));
            servers.Children.Add(ServerRow("Outgoing (SMTP)", nameof(vm.SmtpHost), nameof(vm.SmtpPort), nameof(vm.SmtpSecurity)));
            // The server rows are enabled only while ManualServers is true, so in Automatic mode
            // their values show but cannot be edited.
            servers.Bind(IsEnabledProperty, new Avalonia.Data.Binding(nameof(vm.ManualServers)) { Source = vm });
            form.Children.Add(servers);
            form.Children.Add(Hint("Encryption: SSL/TLS is the safe default; STARTTLS upgrades a plain connection; None sends your password unencrypted."));
        }

        form.Children.Add(Section("Connection check"));
        // Renders vm.Steps with StepRow for each TestStepViewModel; a null item produces no
        // control.
        form.Children.Add(new ItemsControl
        {
            ItemsSource = vm.Steps,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<TestStepViewModel>((step, _) => step is null ? null : StepRow(step)),
        });
        var status = new TextBlock { TextWrapping = Avalonia.Media.TextWrapping.Wrap, Margin = new Thickness(0, 4, 0, 6) };
        status.Bind(TextBlock.TextProperty, new Avalonia.Data.Binding(nameof(vm.Status)) { Source = vm });
        // HasError picks the colour: true shows Status in Palette.Error, false in
        // Palette.TextSecondary.
        status.Bind(TextBlock.ForegroundProperty, new Avalonia.Data.Binding(nameof(vm.HasError))
        {
            Source = vm,
            Converter = Converters.Create<bool, Avalonia.Media.IBrush>(error => error ? Palette.Error : Palette.TextSecondary),
        });
        form.Children.Add(status);
        var code = FormHelpers.Labeled("One-time code", FormHelpers.Text(vm, nameof(vm.OneTimeCode), "6-digit code", mono: true));
        // The one-time code field is shown only while IsAwaitingCode is true.
        code.Bind(IsVisibleProperty, new Avalonia.Data.Binding(nameof(vm.IsAwaitingCode)) { Source = vm });
        form.Children.Add(code);

        Content = new ScrollViewer { Content = form };

        var import = ToolButton.Labeled(IconKind.Download, "Import from file…", () => _ = ImportAsync(), ButtonVariant.Flat,
            "Add many accounts from a .txt file with one login:password per line");
        var test = ToolButton.Labeled(IconKind.Wifi, "Test connection", () => _ = vm.TestAsync(), ButtonVariant.Outline);
        var add = ToolButton.Labeled(IconKind.Check, "Add account", () => _ = AddAsync(), ButtonVariant.Accent);
        // The import, test and add buttons are disabled while IsBusy is true. Cancel is not bound,
        // so the window can still be closed during a run.
        foreach (var button in new[] { import, test, add })
        {
            button.Bind(IsEnabledProperty, new Avalonia.Data.Binding(nameof(vm.IsBusy)) { Source = vm, Converter = Converters.Not });
        }
        SetFooter(new ModalFooter(import, ToolButton.Labeled(IconKind.None, "Cancel", () => Close(false), ButtonVariant.Flat), test, add));

        // Puts the caret in the email box once the window is shown.
        Opened += (_, _) => email.Focus();
    }

    /// <summary>
    /// Closes with true only when the view model reports that the account was added; on false the
    /// window stays open for another try.
    /// </summary>
    private async Task AddAsync()
    {
        if (await _vm.AddAsync()) Close(true);
    }

    /// <summary>Picks the file, runs the import in its progress window, and closes when any account was added.</summary>
    private async Task ImportAsync()
    {
        // An empty result returns without starting an import; when several files are picked, only
        // the first is used.
        var files = await _dialogs.PickFilesAsync("Select a login:password text file");
        if (files.Count == 0) return;
        var progress = new ImportProgressWindow(_vm);
        // The import starts before the progress dialog is shown, so it runs while ShowDialog
        // waits. Awaiting run afterwards waits for it to finish and rethrows any exception it
        // raised, even if the dialog closed first.
        var run = _vm.ImportAsync(files[0]);
        await progress.ShowDialog(this);
        await run;
        // ImportAdded counts the accounts that were added; at zero the wizard stays open.
        if (_vm.ImportAdded > 0) Close(true);
    }

    /// <summary>
    /// The eye button flips RevealPassword and swaps the icon and tooltip to match, so each click
    /// toggles between hidden and shown.
    /// </summary>
    private Control PasswordField()
    {
        var box = FormHelpers.Text(_vm, nameof(_vm.Password));
        box.PasswordChar = '●';
        var toggle = new ToolButton(IconKind.Eye, null, ButtonVariant.Flat, "Show password");
        toggle.Click += (_, _) =>
        {
            box.RevealPassword = !box.RevealPassword;
            toggle.SetContent(box.RevealPassword ? IconKind.EyeOff : IconKind.Eye, null);
            ToolTip.SetTip(toggle, box.RevealPassword ? "Hide password" : "Show password");
        };
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("*,Auto"),
            ColumnSpacing = 6,
            Children = { box, toggle.Col(1) },
        };
    }

    /// <summary>Automatic or Manual servers; a detection can be run at once.</summary>
    private Control ModeRow()
    {
        // Only Manual is bound two-way to ManualServers. Automatic starts as its inverse, and
        // because both share the group "servers", checking Automatic unchecks Manual, which writes
        // false back.
        var automatic = new RadioButton { Content = "Automatic", GroupName = "servers", IsChecked = !_vm.ManualServers };
        var manual = new RadioButton { Content = "Manual", GroupName = "servers" };
        manual.Bind(ToggleButton.IsCheckedProperty, new Avalonia.Data.Binding(nameof(_vm.ManualServers))
        {
            Source = _vm,
            Mode = Avalonia.Data.BindingMode.TwoWay,
        });
        var detect = ToolButton.Labeled(IconKind.Search, "Detect settings", () => _ = _vm.DetectAsync(), ButtonVariant.Outline);
        detect.Bind(IsEnabledProperty, new Avalonia.Data.Binding(nameof(_vm.IsBusy)) { Source = _vm, Converter = Converters.Not });
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 14,
            Children = { automatic, manual, detect },
        };
    }

    /// <summary>Host, port and (for IMAP and SMTP) encryption in one row.</summary>
    private Control ServerRow(string label, string hostPath, string portPath, string? securityPath)
    {
        // With an encryption column, the host takes the rest beside port 80 and encryption 150;
        // without one, the port column is 90 wide.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions(securityPath is null ? "*,90" : "*,80,150"), ColumnSpacing = 8 };
        grid.Children.Add(FormHelpers.Labeled(label, FormHelpers.Text(_vm, hostPath, "mail.example.com")));
        grid.Children.Add(FormHelpers.Labeled("Port", FormHelpers.Text(_vm, portPath)).Col(1));
        if (securityPath is not null)
        {
            grid.Children.Add(FormHelpers.Labeled("Encryption", FormHelpers.SecurityCombo(_vm.SecurityOptions, _vm, securityPath)).Col(2));
        }
        return grid;
    }

    /// <summary>
    /// Reads the step's State, Title and Message once, with no bindings. Pending and any other
    /// unmatched state fall to a muted dot.
    /// </summary>
    private static Control StepRow(TestStepViewModel step)
    {
        var (icon, brush) = step.State switch
        {
            StepState.Success => (IconKind.SuccessCircle, Palette.Success),
            StepState.Failed => (IconKind.ErrorCircle, Palette.Error),
            StepState.Running => (IconKind.Clock, Palette.AccentText),
            _ => (IconKind.Dot, Palette.TextMuted),
        };
        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(Ui.Text(step.Title, Palette.TextPrimary, 12, Avalonia.Media.FontWeight.SemiBold));
        // The second line is added only when the step has a message.
        if (step.Message.Length > 0)
        {
            text.Children.Add(new TextBlock
            {
                Text = step.Message,
                FontSize = 11,
                Foreground = Palette.TextSecondary,
                TextWrapping = Avalonia.Media.TextWrapping.Wrap,
            });
        }
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            ColumnSpacing = 8,
            Margin = new Thickness(0, 0, 0, 6),
            Children = { new Icon(icon, 16) { Brush = brush, VerticalAlignment = VerticalAlignment.Top }, text.Col(1) },
        };
    }

    /// <summary>
    /// Uppercases with invariant rules, so "Connection check" becomes "CONNECTION CHECK" in any
    /// culture.
    /// </summary>
    private static TextBlock Section(string title)
    {
        var text = Ui.Text(title.ToUpperInvariant(), Palette.TextMuted, 11, Avalonia.Media.FontWeight.SemiBold);
        text.Margin = new Thickness(0, 12, 0, 6);
        return text;
    }

    /// <summary>
    /// Small wrapped helper text in the secondary colour, with 6px below it.
    /// </summary>
    private static TextBlock Hint(string text) => new()
    {
        Text = text,
        FontSize = 11,
        Foreground = Palette.TextSecondary,
        TextWrapping = Avalonia.Media.TextWrapping.Wrap,
        Margin = new Thickness(0, 0, 0, 6),
    };
}
