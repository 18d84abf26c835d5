/*
 * Presents a modal for renewing one account's domain, driven entirely by a DomainRenewViewModel.
 * Opening the window starts LoadAsync, and each Changed event posts Render, which clears the body
 * and rebuilds it from Status, Order, IsBusy, Notice and Renewed. BeginAsync creates a checkout
 * order, and OpenPaymentLink and CheckPaymentAsync handle the payment step. Escape, the close
 * buttons and RequestClose all close the window with Renewed as the result.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.DTOs;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Desktop.Views;

/// <summary>"Renew Domain" — a modal showing expiry, remaining time and the price
/// *returned by the server*, creating a checkout order and, after the user has paid in their
/// browser, asking the view model to confirm the payment.</summary>
public sealed class DomainRenewWindow : BaseModalWindow
{
	/// <summary>
	/// The single container that Render empties and refills; the scroll viewer and padding around
	/// it are built only once.
	/// </summary>
	private readonly StackPanel _body = new() { Spacing = 10 };

	private readonly DomainRenewViewModel _vm;

	public DomainRenewWindow(DomainRenewViewModel vm)
	{
		_vm = vm;
		Title = "Renew domain";
		Width = 480;
		SizeToContent = SizeToContent.Height;
		MaxHeight = 720;
		CanResize = false;
		ShowInTaskbar = false;
		WindowStartupLocation = WindowStartupLocation.CenterOwner;

		var scroll = new ScrollViewer();
		scroll.Content = new Border { Padding = new Thickness(24, 22), Child = _body };
		Content = scroll;

		// Rendering goes through Ui.Post, and the delegate is kept in a variable so that Closed
		// can detach the same handler and a closed window is no longer rebuilt.
		Action changed = () => Ui.Post(Render);
		vm.Changed += changed;
		Closed += (_, _) => vm.Changed -= changed;

		KeyDown += (_, e) =>
		{
			if (e.Key == Key.Escape) { Close(_vm.Renewed); e.Handled = true; }
		};
		Opened += (_, _) => _vm.LoadAsync();
		Render();
	}

	/// <summary>
	/// Window-level close requests report the same Renewed result as Escape and the buttons.
	/// </summary>
	protected override void RequestClose() => Close(_vm.Renewed);

	private void Render()
	{
		_body.Children.Clear();
		var status = _vm.Status;
		var domain = status?.Domain is { Length: > 0 } d ? d : _vm.Account.Email.Split('@').LastOrDefault() ?? string.Empty;
		// Counts as renewed when the view model says so or when a found domain no longer needs
		// attention; this switches the icon, title and buttons to the success state.
		var renewed = _vm.Renewed || status is { NeedsAttention: false, Found: true };

		_body.Children.Add(new Border
		{
			Width = 48, Height = 48, CornerRadius = new CornerRadius(24),
			Background = renewed ? Themes.Palette.SuccessSoft : status?.Expired == true ? Themes.Palette.ErrorSoft : Themes.Palette.WarningSoft,
			HorizontalAlignment = HorizontalAlignment.Left,
			Child = new Icon(renewed ? IconKind.Check : IconKind.Warning, 22) { Brush = renewed ? Themes.Palette.Success : status?.Expired == true ? Themes.Palette.Error : Themes.Palette.Warning, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center }
		});
		_body.Children.Add(Kit.Label(renewed ? "Domain is renewed" : status?.Expired == true ? "Domain has expired" : "Renew your domain", 20, Themes.Palette.TextPrimary, FontWeight.SemiBold));
		_body.Children.Add(Kit.Label(domain, 13, Themes.Palette.TextSecondary));
		if (_vm.IsBusy) _body.Children.Add(new LoadingIndicator());

		if (status is { Found: true } st)
		{
			var details = new StackPanel { Spacing = 6 };
			details.Children.Add(Row("Valid until", st.ExpiresAt?.LocalDateTime.ToString("d MMMM yyyy", System.Globalization.CultureInfo.CurrentCulture) ?? "no expiry date"));
			// Soon clamps a negative count to 0, and Expired shows the magnitude, so a DaysLeft of
			// -3 reads "expired 3 day(s) ago". Any other state reads "active".
			details.Children.Add(Row("Status", st.State switch { DomainState.Soon => $"{Math.Max(0, st.DaysLeft)} day(s) left", DomainState.Expired => $"expired {Math.Abs(st.DaysLeft)} day(s) ago", _ => "active" }));
			if (!string.IsNullOrEmpty(st.PriceText))
			{
				// A renewal period of zero or less is shown as one year.
				var years = st.RenewPeriodYears > 0 ? st.RenewPeriodYears : 1;
				details.Children.Add(Row("Renewal", $"{st.PriceText} for {years} year{(years == 1 ? string.Empty : "s")}"));
			}
			_body.Children.Add(Kit.Card(details));
		}

		// At most one of these three blocks is shown. A pending order takes precedence over the
		// renew hint, and the cannot-renew message appears only once a status exists and loading
		// has finished.
		var order = _vm.Order;
		if (!renewed && order is not null)
		{
			_body.Children.Add(OrderCard(order));
		}
		else if (!renewed && status is { CanRenew: true })
		{
			_body.Children.Add(new TextBlock
			{
				Text = "The price is set by the server. You pay on the payment provider's page in your browser, then confirm here.",
				TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = Themes.Palette.TextSecondary
			});
		}
		else if (!renewed && status is not null && !_vm.IsBusy)
		{
			_body.Children.Add(new TextBlock { Text = "This domain cannot be renewed from here. Contact support.", TextWrapping = TextWrapping.Wrap, FontSize = 12.5, Foreground = Themes.Palette.TextSecondary });
		}

		if (!string.IsNullOrEmpty(_vm.Notice))
		{
			_body.Children.Add(new TextBlock
			{
				Text = _vm.Notice, TextWrapping = TextWrapping.Wrap, FontSize = 12.5,
				Foreground = _vm.IsError ? Productivity.Pd.Danger : Themes.Palette.TextSecondary
			});
		}

		var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 8, 0, 0) };
		buttons.Children.Add(Kit.Secondary(renewed ? "Close" : "Not now", action: () => Close(_vm.Renewed)));
		// Begin is offered only before an order exists and while the status allows renewal, and it
		// is disabled while the view model is busy.
		if (!renewed && order is null && status is { CanRenew: true })
		{
			var begin = Kit.Primary(string.IsNullOrEmpty(status.PriceText) ? "Renew" : "Renew for " + status.PriceText, IconKind.Sparkles, () => _vm.BeginAsync());
			begin.IsEnabled = !_vm.IsBusy;
			buttons.Children.Add(begin);
		}
		_body.Children.Add(buttons);
	}

	/// <summary>
	/// Lays out a fixed 110-pixel label column, with the value wrapping in the remaining width.
	/// </summary>
	private static Control Row(string label, string value) => new Grid
	{
		ColumnDefinitions = new ColumnDefinitions("110,*"),
		Children =
		{
			Kit.Label(label, 12, Themes.Palette.TextMuted),
			Ui.Col(Kit.Label(value, 13, Themes.Palette.TextPrimary, FontWeight.Medium).Also(t => t.TextWrapping = TextWrapping.Wrap), 1)
		}
	};

	private Control OrderCard(DomainRenewalOrder order)
	{
		var panel = new StackPanel { Spacing = 8 };
		panel.Children.Add(Kit.Label("Waiting for payment", 14, Themes.Palette.TextPrimary, FontWeight.SemiBold));
		panel.Children.Add(new TextBlock
		{
			Text = $"Order {order.Order.OrderId} · {(decimal)order.Order.AmountMinor / 100m:0.##} {order.Order.Currency}",
			FontFamily = Themes.Typography.Mono, FontSize = 11, Foreground = Themes.Palette.TextMuted, TextWrapping = TextWrapping.Wrap
		});
		// The order's expiry is converted to local time and shown in the short general date
		// format.
		if (order.Order.ExpiresAt is { } expires)
			panel.Children.Add(Kit.Label($"The order stays open until {expires.LocalDateTime:g}.", 12, Themes.Palette.TextSecondary));

		// Hands the payment check to CheckPaymentAsync and, like the Renew button, is disabled
		// while the view model is busy.
		var payedButton = Kit.Primary("I have paid", IconKind.Check, () => _vm.CheckPaymentAsync());
		payedButton.IsEnabled = !_vm.IsBusy;
		panel.Children.Add(new StackPanel
		{
			Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(0, 4, 0, 0),
			Children =
			{
				Kit.Secondary("Open payment page", IconKind.Open, _vm.OpenPaymentLink),
				payedButton
			}
		});
		return Kit.Card(panel);
	}
}
