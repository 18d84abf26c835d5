/*
 * A modal Avalonia window for account security: changing the password, turning two-factor sign-in
 * on or off and managing a second e-mail address, with one tab shown at a time. All state lives in
 * the SecurityViewModel. Each button calls a view-model method and clears its input boxes only
 * when that call returns true. Whenever the view model raises Changed, Render throws away the
 * navigation and body controls and builds them again for the current tab. The TextBox fields
 * outlive each rebuild, so typed text survives and each box is moved into the newly built card.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.DTOs;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Desktop.Views;

/// <summary>
/// Sign-in and security settings. Every place is a tab on the left, one place at a time.
/// </summary>
public sealed class SecurityWindow : BaseModalWindow
{
	/// <summary>
	/// The tab keys here are the only values _tab can hold. The constructor, the nav buttons and
	/// the lookup in Render all depend on this.
	/// </summary>
	private static readonly (string tab, string title, IconKind icon)[] Tabs =
	[
		("account", "Account", IconKind.Account),
		("password", "Password", IconKind.Lock),
		("twofactor", "Two-factor authentication", IconKind.Spam),
		("email", "Second e-mail", IconKind.Mail)
	];

	private readonly SecurityViewModel _vm;
	private readonly StackPanel _body = new() { Spacing = 14 };
	private readonly StackPanel _nav = new() { Margin = new Thickness(8), Spacing = 2 };
	/// <summary>
	/// This is always one of the keys in Tabs. Render relies on that, because Tabs.First would
	/// throw for any other value.
	/// </summary>
	private string _tab;

	// Password card.
	private readonly TextBox _currentPassword = Secret("Current password");
	private readonly TextBox _newPassword = Secret("New password");
	private readonly TextBox _confirmPassword = Secret("Repeat the new password");
	/// <summary>
	/// The input boxes are created once per window and reused by every Render. That is why
	/// DetachedField has to pull them out of the card they were last placed in.
	/// </summary>
	private readonly TextBox _passwordCode = Code("6-digit code");
	// A password change logs every device out, so the server asks for a fresh code to sign this one back in.
	private readonly TextBox _reconnectCode = Code("6-digit code");

	// Two-factor card.
	private readonly TextBox _enrollCode = Code("6-digit code");
	private readonly TextBox _disableCode = Code("6-digit code");
	private readonly TextBox _disablePassword = Secret("Your password");

	// Recovery e-mail card.
	private readonly TextBox _newEmail = Kit.Input("backup@example.com");
	/// <summary>
	/// The code boxes allow up to 24 characters (see Code) for both the 6-digit and the 8-digit
	/// codes, so the length of a code is not limited here.
	/// </summary>
	private readonly TextBox _emailCode = Code("8-digit code");
	private readonly TextBox _oldEmailCode = Code("8-digit code");
	private readonly TextBox _removeCode = Code("6-digit code");
	private readonly TextBox _removePassword = Secret("Your password");

	public SecurityWindow(SecurityViewModel vm, string tab = "account")
	{
		_vm = vm;
		// An unknown tab key falls back to "account". For example, new SecurityWindow(vm,
		// "billing") opens on the Account tab.
		_tab = Tabs.Any(t => t.tab == tab) ? tab : "account";

		Title = "Account settings";
		Width = 860;
		Height = 640;
		MinWidth = 640;
		MinHeight = 420;
		CanResize = true;
		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		// The grid has a fixed 240-pixel navigation column on the left and a scrollable body that
		// takes the rest of the width.
		Grid root = new() { ColumnDefinitions = new ColumnDefinitions("240,*") };
		root.Children.Add(new Border
		{
			Background = ModalTheme.Secondary,
			BorderBrush = ModalTheme.Border,
			BorderThickness = new Thickness(0, 0, 1, 0),
			Child = _nav
		});
		root.Children.Add(Ui.Col(new ScrollViewer { Content = new Border { Padding = new Thickness(26, 22), Child = _body } }, 1));
		Content = root;

		// The handler is kept in a local variable so that exactly the same delegate can be removed
		// on Closed. Without that, the view model would keep a reference to the closed window and
		// keep rebuilding it.
		Action changed = () => Ui.Post(Render);
		vm.Changed += changed;
		Closed += (_, _) => vm.Changed -= changed;

		KeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape) { Close(); e.Handled = true; }
		};

		// Loading starts only once the window has opened. The Render call below draws the first
		// frame straight away, so cards whose status is still null show "Loading…" or "not known
		// yet".
		Opened += (_, _) => vm.LoadAsync();
		Render();
	}

	/// <summary>
	/// Masks the typed characters so that passwords are not shown on screen.
	/// </summary>
	private static TextBox Secret(string watermark)
	{
		TextBox box = Kit.Input(watermark);
		box.PasswordChar = '●';
		return box;
	}

	/// <summary>
	/// Sets up a box for an authenticator or e-mail code in the monospace font, with a 24-character
	/// limit.
	/// </summary>
	private static TextBox Code(string watermark)
	{
		TextBox box = Kit.Input(watermark);
		box.MaxLength = 24;
		box.FontFamily = Typography.Mono;
		return box;
	}

	// ---------- layout ----------

	private void Render()
	{
		// The navigation is rebuilt from scratch on every render, so the highlighted row always
		// matches the current _tab.
		_nav.Children.Clear();
		foreach ((string tab, string title, IconKind icon) in Tabs)
		{
			// Each row's click handler sets its own tab key, clears any notice left over from the
			// previous tab and then renders again.
			string target = tab;
			ToolButton row = ToolButton.Labeled(icon, title, () =>
			{
				_tab = target;
				_vm.ClearNotice();
				Render();
			});
			row.HorizontalAlignment = HorizontalAlignment.Stretch;
			row.HorizontalContentAlignment = HorizontalAlignment.Left;
			row.Height = 30;
			row.IsActive = tab == _tab;
			_nav.Children.Add(row);
		}

		_body.Children.Clear();
		// The heading is the display title of the current tab, followed by the signed-in address.
		_body.Children.Add(Kit.Label(Tabs.First(t => t.tab == _tab).title, 20, Palette.TextPrimary, FontWeight.SemiBold));
		_body.Children.Add(Kit.Label(_vm.Account.Email, 13, Palette.TextSecondary));

		// While the view model is busy, a loading indicator sits above the card. The card's action
		// buttons are disabled at the same time through !_vm.IsBusy.
		if (_vm.IsBusy) _body.Children.Add(new LoadingIndicator());

		// Any key without its own card (in practice "account") falls through to the overview card.
		_body.Children.Add(_tab switch
		{
			"password" => PasswordCard(),
			"twofactor" => TwoFactorCard(),
			"email" => EmailCard(),
			_ => AccountCard()
		});
	}

	private Control AccountCard()
	{
		StackPanel column = new() { Spacing = 10 };
		column.Children.Add(Kit.SectionTitle("Account", IconKind.Account));
		column.Children.Add(Info("E-mail address", _vm.Account.Email));
		column.Children.Add(Info("Server", $"{_vm.Account.FmpxHost}:{_vm.Account.FmpxPort}"));
		// A null TwoFactor or RecoveryEmail means LoadAsync has not filled it in yet, so the row
		// shows "Loading…" rather than "Off".
		column.Children.Add(Info("Two-factor authentication", _vm.TwoFactor is null ? "Loading…" : _vm.TwoFactor.Enabled ? "Two-factor authentication is on" : "Off"));
		column.Children.Add(Info("Second e-mail", _vm.RecoveryEmail is null ? "Loading…" : _vm.RecoveryEmail.HasEmail ? _vm.RecoveryEmail.MaskedEmail : "Off"));
		column.Children.Add(Text("Use the tabs on the left to change the password, set up two-factor authentication or add a second e-mail."));
		// LoadAsync reports its failure (such as a session that has to sign in again) under the empty section.
		column.Children.Add(Notice(string.Empty));
		return Kit.Card(column);
	}

	/// <summary>
	/// Lays out a two-column row with a 170-pixel muted label on the left and the value in column
	/// 1.
	/// </summary>
	private static Control Info(string label, string value)
	{
		Grid row = new() { ColumnDefinitions = new ColumnDefinitions("170,*") };
		row.Children.Add(Kit.Label(label, 12, Palette.TextMuted));
		row.Children.Add(Ui.Col(Kit.Label(value, 13, Palette.TextPrimary, FontWeight.Medium), 1));
		return row;
	}

	// ---------- password ----------

	private Control PasswordCard()
	{
		StackPanel column = new() { Spacing = 10 };
		column.Children.Add(Kit.SectionTitle("Change password", IconKind.Lock));

		// After a password change that ends every session, this card shows only the sign-in-again
		// step until the view model clears NeedsReconnect.
		if (_vm.NeedsReconnect)
		{
			// The password has been changed and the server ended every session, so the only way back is signing in again.
			column.Children.Add(Text("The password was changed and the server ended your sessions. Enter a new code from your authenticator app to sign in again."));
			column.Children.Add(DetachedField("Authenticator code", _reconnectCode));
			column.Children.Add(Notice("password"));
			KitButton again = Kit.Primary("Sign in again", IconKind.Check, () => ReconnectAsync());
			again.IsEnabled = !_vm.IsBusy;
			column.Children.Add(again);
			return Kit.Card(column);
		}

		column.Children.Add(DetachedField("Current password", _currentPassword));
		column.Children.Add(DetachedField("New password", _newPassword));
		column.Children.Add(DetachedField("Repeat the new password", _confirmPassword));
		// The authenticator code box appears only when two-factor is known to be on. A null status
		// is treated like "off" here, and the code passed on is then an empty string.
		if (_vm.TwoFactor is { Enabled: true })
			column.Children.Add(DetachedField("Authenticator code", _passwordCode));
		column.Children.Add(Text("At least 10 characters, two kinds of characters, not your login, not a password you used recently. After the change every other device has to sign in again."));
		column.Children.Add(Notice("password"));

		KitButton change = Kit.Primary("Change password", IconKind.Check, () => ChangePasswordAsync());
		change.IsEnabled = !_vm.IsBusy;
		KitButton forgot = Kit.Ghost("Forgot the current password?", IconKind.Lock, () => ForgotPasswordAsync());
		StackPanel buttons = new() { Orientation = Orientation.Horizontal, Spacing = 8, Children = { change, forgot } };
		column.Children.Add(buttons);
		return Kit.Card(column);
	}

	private async Task ChangePasswordAsync()
	{
		// A null Text is passed on as an empty string. All four boxes are cleared only on success,
		// so a rejected attempt leaves the input in place to correct.
		if (await _vm.ChangePasswordAsync(_currentPassword.Text ?? string.Empty, _newPassword.Text ?? string.Empty, _confirmPassword.Text ?? string.Empty, _passwordCode.Text ?? string.Empty))
			_currentPassword.Text = _newPassword.Text = _confirmPassword.Text = _passwordCode.Text = string.Empty;
	}

	private async Task ForgotPasswordAsync()
	{
		// The window closes only if the view model reports success. On failure it stays open, and
		// the result presumably appears in the notice.
		if (await _vm.ForgotPasswordAsync()) Close();
	}

	private async Task ReconnectAsync()
	{
		// The code is cleared only after a successful sign-in. A wrong code stays in the box.
		if (await _vm.ReconnectAsync(_reconnectCode.Text ?? string.Empty))
			_reconnectCode.Text = string.Empty;
	}

	// ---------- two-factor ----------

	private Control TwoFactorCard()
	{
		StackPanel column = new() { Spacing = 10 };
		column.Children.Add(Kit.SectionTitle("Two-factor authentication", IconKind.Spam));

		TwoFactorStatus? status = _vm.TwoFactor;
		TwoFactorEnrollment? enrollment = _vm.Enrollment;

		// The states are checked in a fixed order: an enrollment in progress comes first, then
		// recovery codes still waiting to be saved, then an unknown status, then on or off. The
		// first one that matches decides the whole card.
		if (enrollment is not null)
		{
			column.Children.Add(Text("1. In an authenticator app (Google Authenticator, Aegis, 1Password …) add an account with this key. 2. Enter the 6-digit code it shows."));
			column.Children.Add(Secretive("Key", enrollment.Secret));
			column.Children.Add(Secretive("Link", enrollment.OtpAuthUri));
			column.Children.Add(Text("The key is shown only now. Keep it safe: it restores access when you change your phone."));
			column.Children.Add(DetachedField("Code from the app", _enrollCode));
			column.Children.Add(Notice("twofactor"));
			KitButton ok = Kit.Primary("Turn on", IconKind.Check, () => ConfirmAsync());
			ok.IsEnabled = !_vm.IsBusy;
			column.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { ok, Kit.Secondary("Cancel", IconKind.None, () => _vm.CancelEnrollment()) } });
			return Kit.Card(column);
		}

		// Recovery codes take priority over the normal on/off view until the user dismisses them.
		// The codes are joined with three spaces into a single copyable line.
		if (_vm.RecoveryCodes.Count > 0)
		{
			column.Children.Add(Pill("Two-factor authentication is on", true));
			column.Children.Add(Text("Save these recovery codes. Each works once if you lose your phone. They are not shown again."));
			column.Children.Add(Secretive("Recovery codes", string.Join("   ", _vm.RecoveryCodes)));
			column.Children.Add(Kit.Secondary("I saved them", IconKind.Check, () => _vm.DismissRecoveryCodes()));
			return Kit.Card(column);
		}

		// When the status is still null, the notice is still shown, so a loading failure for this
		// section stays visible.
		if (status is null)
		{
			column.Children.Add(Notice("twofactor"));
			column.Children.Add(Text(_vm.IsBusy ? "Loading…" : "The state is not known yet."));
			return Kit.Card(column);
		}

		// Turning two-factor off needs both an authenticator code and the password.
		if (status.Enabled)
		{
			column.Children.Add(Pill("Two-factor authentication is on", true));
			column.Children.Add(Text("To turn it off enter a code from the app and your password."));
			column.Children.Add(DetachedField("Authenticator code", _disableCode));
			column.Children.Add(DetachedField("Password", _disablePassword));
			column.Children.Add(Notice("twofactor"));
			KitButton turnOff = Kit.DangerButton("Turn off", IconKind.Close, () => DisableAsync());
			turnOff.IsEnabled = !_vm.IsBusy;
			column.Children.Add(turnOff);
		}
		else
		{
			column.Children.Add(Pill("Off", false));
			column.Children.Add(Text("Adds a 6-digit code from your phone to every sign-in and to sensitive changes."));
			column.Children.Add(Notice("twofactor"));
			// Set up only starts enrollment. The next render shows the key and the code box
			// because _vm.Enrollment is then no longer null.
			KitButton turnOn = Kit.Primary("Set up", IconKind.Plus, () => _vm.BeginTwoFactorAsync());
			turnOn.IsEnabled = !_vm.IsBusy;
			column.Children.Add(turnOn);
		}
		return Kit.Card(column);
	}

	/// <summary>
	/// The code box is cleared only after the view model confirms the enrollment.
	/// </summary>
	private async Task ConfirmAsync()
	{
		if (await _vm.ConfirmTwoFactorAsync(_enrollCode.Text ?? string.Empty))
			_enrollCode.Text = string.Empty;
	}

	/// <summary>
	/// Both boxes are cleared together, and only on success.
	/// </summary>
	private async Task DisableAsync()
	{
		if (await _vm.DisableTwoFactorAsync(_disableCode.Text ?? string.Empty, _disablePassword.Text ?? string.Empty))
			_disableCode.Text = _disablePassword.Text = string.Empty;
	}

	// ---------- recovery e-mail ----------

	private Control EmailCard()
	{
		StackPanel column = new() { Spacing = 10 };
		column.Children.Add(Kit.SectionTitle("Second e-mail", IconKind.Mail));

		// The e-mail card has four states: status unknown, waiting for the code sent to the new
		// address, waiting for a code from the current address before a replacement, and the
		// default add/replace form. It checks them in that order.
		RecoveryEmailStatus? status = _vm.RecoveryEmail;
		if (status is null)
		{
			column.Children.Add(Notice("email"));
			column.Children.Add(Text(_vm.IsBusy ? "Loading…" : "The state is not known yet."));
			return Kit.Card(column);
		}

		if (status.HasEmail)
			column.Children.Add(Pill(status.MaskedEmail + (status.Verified ? " · confirmed" : " · not confirmed"), status.Verified));
		else
			column.Children.Add(Text("A second address for security notices. It is never trusted until you confirm it with a code."));

		// While a code has been sent to the new address, this step replaces the rest of the card.
		// "Use another address" calls CancelEmailCode to go back.
		if (_vm.EmailCodeSent)
		{
			column.Children.Add(Text("Enter the 8-digit code we sent to the new address. It is valid for 15 minutes."));
			column.Children.Add(DetachedField("Code from the e-mail", _emailCode));
			column.Children.Add(Notice("email"));
			KitButton ok = Kit.Primary("Confirm", IconKind.Check, () => ConfirmEmailAsync());
			ok.IsEnabled = !_vm.IsBusy;
			column.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { ok, Kit.Secondary("Use another address", IconKind.None, () => _vm.CancelEmailCode()) } });
			return Kit.Card(column);
		}

		// Replacing an existing address can first require a code sent to the current address. The
		// view model keeps the requested address in PendingNewEmail until that code is given.
		if (_vm.OldCodeNeeded)
		{
			column.Children.Add(Text("To replace the address with " + _vm.PendingNewEmail + ", enter the 8-digit code we sent to the current one. It is valid for 15 minutes."));
			column.Children.Add(DetachedField("Code from the e-mail at the current address", _oldEmailCode));
			column.Children.Add(Notice("email"));
			// The request is repeated with the stored pending address and the old-address code,
			// instead of reading _newEmail.
			KitButton ok = Kit.Primary("Send code to the new address", IconKind.Send, () => RequestEmailAsync(_vm.PendingNewEmail, _oldEmailCode.Text));
			ok.IsEnabled = !_vm.IsBusy;
			column.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { ok, Kit.Secondary("Cancel", IconKind.None, () => _vm.CancelEmailCode()) } });
			return Kit.Card(column);
		}

		// The same box and button serve two purposes: they add an address when there is none and
		// replace it when there is one.
		column.Children.Add(DetachedField(status.HasEmail ? "Replace with" : "Address", _newEmail));
		KitButton send = Kit.Primary(status.HasEmail ? "Send code to the new address" : "Add and send code", IconKind.Send, () => RequestEmailAsync());
		send.IsEnabled = !_vm.IsBusy;
		column.Children.Add(send);

		// The removal controls appear only when an address exists. Otherwise only the notice is
		// added, so messages about adding still show.
		if (status.HasEmail)
		{
			column.Children.Add(Kit.Divider());
			// The authenticator code is requested for removal only when two-factor is on.
			// Otherwise _removeCode is never shown, and its current text (or an empty string) is
			// sent.
			column.Children.Add(Text(_vm.TwoFactor is { Enabled: true } ? "To remove the address enter a code from the app and your password." : "To remove the address enter your password."));
			if (_vm.TwoFactor is { Enabled: true })
				column.Children.Add(DetachedField("Authenticator code", _removeCode));
			column.Children.Add(DetachedField("Password", _removePassword));
			column.Children.Add(Notice("email"));
			KitButton remove = Kit.DangerButton("Remove second e-mail", IconKind.Trash, () => RemoveEmailAsync());
			remove.IsEnabled = !_vm.IsBusy;
			column.Children.Add(remove);
		}
		else
		{
			column.Children.Add(Notice("email"));
		}
		return Kit.Card(column);
	}

	private async Task RequestEmailAsync(string? email = null, string? oldCode = null)
	{
		// An explicit email argument takes precedence over the text typed in _newEmail. On success
		// both the address box and the old-address code box are cleared, ready for the next step.
		if (await _vm.RequestEmailAsync(email ?? _newEmail.Text ?? string.Empty, oldCode))
			_newEmail.Text = _oldEmailCode.Text = string.Empty;
	}

	private async Task ConfirmEmailAsync()
	{
		// The code box is cleared only after the view model accepts the code.
		if (await _vm.ConfirmEmailAsync(_emailCode.Text ?? string.Empty))
			_emailCode.Text = string.Empty;
	}

	private async Task RemoveEmailAsync()
	{
		// Both removal boxes are cleared only on success.
		if (await _vm.RemoveEmailAsync(_removeCode.Text ?? string.Empty, _removePassword.Text ?? string.Empty))
			_removeCode.Text = _removePassword.Text = string.Empty;
	}

	// ---------- helpers ----------

	/// <summary>
	/// A labelled field that may already belong to another panel: a control sits in at most one parent,
	/// and the same box ends up in different cards depending on the state, so it is taken out first.
	/// </summary>
	private static Control DetachedField(string label, TextBox box)
	{
		(box.Parent as Panel)?.Children.Remove(box);
		return Kit.Field(label, box);
	}

	/// <summary>
	/// Builds wrapped, secondary-coloured help text at 12.5 points.
	/// </summary>
	private static TextBlock Text(string text) => new()
	{
		Text = text,
		TextWrapping = TextWrapping.Wrap,
		FontSize = 12.5,
		Foreground = Palette.TextSecondary
	};

	private Control Notice(string section)
	{
		// A notice shows only in the section the view model assigned it to. Everywhere else this
		// returns an empty zero-height Border so the layout does not shift.
		if (_vm.NoticeSection != section || string.IsNullOrEmpty(_vm.Notice)) return new Border { Height = 0 };
		return new TextBlock
		{
			Text = _vm.Notice,
			TextWrapping = TextWrapping.Wrap,
			FontSize = 12.5,
			Foreground = _vm.IsError ? Pd.Danger : Palette.Success
		};
	}

	/// <summary>
	/// A "good" pill gets the success colours and a check icon. Any other pill gets neutral colours
	/// and no icon.
	/// </summary>
	private static Control Pill(string text, bool good) => Kit.Pill(text,
		good ? Palette.Success : Palette.TextSecondary,
		good ? Palette.SuccessSoft : Palette.PanelBg,
		good ? IconKind.Check : IconKind.None);

	/// <summary>
	/// A value the user is shown once: a text box nobody can accidentally edit, with a copy button.
	/// </summary>
	private Control Secretive(string label, string value)
	{
		// The box is read-only but can still be selected, so the value can be copied by hand as
		// well as with the button.
		TextBox box = new()
		{
			Text = value,
			IsReadOnly = true,
			FontFamily = Typography.Mono,
			FontSize = 12,
			TextWrapping = TextWrapping.Wrap,
			Background = Palette.InputBg,
			BorderBrush = Palette.Border,
			CornerRadius = new CornerRadius(8)
		};
		// The copy button captures the original value, not the box text, so it always copies what
		// was shown.
		KitButton copy = Kit.Secondary("Copy", IconKind.Copy, () => CopyAsync(value));
		Grid line = new() { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8, Children = { box, Ui.Col(copy, 1) } };
		return Kit.Field(label, line);
	}

	private async Task CopyAsync(string value)
	{
		// Clipboard can be null here. In that case nothing is copied and no message is shown.
		IClipboard? clipboard = Clipboard;
		if (clipboard is not null) await clipboard.SetTextAsync(value);
	}
}
