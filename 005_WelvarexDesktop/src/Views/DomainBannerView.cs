/*
 * Shows the view model's top domain alert as a coloured strip and hides itself when there is none.
 * The constructor subscribes Refresh to the view model's Changed event and then calls it once.
 * Each Refresh throws away the previous grid and builds a new one from the current Top and
 * OthersCount: an icon, the text, an optional Renew button and an optional dismiss button.
 */
using Avalonia.Controls;
using Avalonia.Layout;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Desktop.Views;

/// <summary>Slim strip above the account list: the nearest domain reminder plus a
/// one-click "Renew" and a dismiss for the non-blocking ones. It is shown only while there is
/// something to say.</summary>
public sealed class DomainBannerView : Border
{
	private readonly DomainViewModel _vm;

	public DomainBannerView(DomainViewModel vm)
	{
		_vm = vm;
		// Starts hidden so nothing shows until Refresh finds an alert.
		IsVisible = false;
		_vm.Changed += Refresh;
		Refresh();
	}

	private void Refresh()
	{
		var alert = _vm.Top;
		if (alert is null)
		{
			IsVisible = false;
			Child = null;
			return;
		}

		// Every kind other than Warning gets error colours, but the lock icon is used only for
		// Blocked itself.
		var blocked = alert.Kind != DomainAlertKind.Warning;
		var brush = blocked ? Themes.Palette.Error : Themes.Palette.Warning;
		var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto,Auto"), VerticalAlignment = VerticalAlignment.Center };
		grid.Children.Add(new Icon(alert.Kind == DomainAlertKind.Blocked ? IconKind.Lock : IconKind.Warning, 16) { Brush = brush, Margin = new Avalonia.Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center });

		var text = new TextBlock { VerticalAlignment = VerticalAlignment.Center, TextWrapping = Avalonia.Media.TextWrapping.Wrap, FontSize = 12.5, Foreground = Themes.Palette.TextPrimary };
		text.Inlines!.Add(new Avalonia.Controls.Documents.Run(alert.Text));
		// Appends the count of remaining alerts: 1 gives "+1 more account need attention.", while
		// 3 gives "+3 more accounts need attention.".
		if (_vm.OthersCount > 0)
			text.Inlines.Add(new Avalonia.Controls.Documents.Run($"  +{_vm.OthersCount} more account{(_vm.OthersCount == 1 ? string.Empty : "s")} need attention.") { Foreground = Themes.Palette.TextSecondary });
		grid.Children.Add(text.Col(1));

		// The Renew button appears only when the alert carries a label, and it passes that same
		// alert back to RenewAsync.
		if (alert.RenewText is { } label)
		{
			var renew = new KitButton(label, IconKind.Sparkles, KitStyle.Primary, () => _vm.RenewAsync(alert), compact: true) { Margin = new Avalonia.Thickness(12, 0, 0, 0) };
			grid.Children.Add(renew.Col(2));
		}
		// Only warnings get a close button, so any other kind stays on the strip with no way to
		// hide it here.
		if (alert.Kind == DomainAlertKind.Warning)
		{
			var close = Kit.IconButton(IconKind.Close, "Hide until tomorrow", () => _vm.Dismiss(alert));
			close.Margin = new Avalonia.Thickness(6, 0, 0, 0);
			grid.Children.Add(close.Col(3));
		}

		Background = blocked ? Themes.Palette.ErrorSoft : Themes.Palette.WarningSoft;
		BorderBrush = brush;
		BorderThickness = new Avalonia.Thickness(0, 0, 0, 1);
		Padding = new Avalonia.Thickness(14, 6);
		Child = grid;
		IsVisible = true;
	}
}
