/*
 * Blocks the composer until Premium is active for one account, and rebuilds the whole window body
 * from the view model's state each time the view model raises Changed. The constructor subscribes
 * to Changed on opening and unsubscribes when the window closes, and starts loading for the
 * account once the window has opened. Render shows one of three views: the list of plans, a card
 * for an order that is waiting for payment, or the active state. Close receives true only on paths
 * where the status reports Premium as active. A small generic With extension lets a value be
 * configured inline and then returned.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Desktop.Controls;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views.Productivity;

namespace Welvarex.Desktop.Views;

internal static class PanelExtensions
{
    /// <summary>Runs an action on a value and hands the same value back.</summary>
    public static T With<T>(this T value, Action<T> action)
    {
        // The action runs before the value is returned, so any change it makes is visible to the
        // caller.
        action(value);
        return value;
    }
}

/// <summary>
/// Composing and sending are Premium features. This window sells Premium before the composer
/// opens: plans load, the order is created, the buyer pays in the browser and comes back to confirm.
/// </summary>
public sealed class PremiumPurchaseWindow : BaseModalWindow
{
    private readonly PremiumViewModel _vm;
    private readonly Account _account;
    /// <summary>
    /// Render empties and refills this panel, so no control in it survives from one render to the
    /// next.
    /// </summary>
    private readonly StackPanel _body = new() { Spacing = 10 };

    public PremiumPurchaseWindow(PremiumViewModel vm, Account account)
    {
        _vm = vm;
        _account = account;

        Title = "Premium";
        Width = 480;
        SizeToContent = SizeToContent.Height;
        MaxHeight = 720;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;

        Content = new ScrollViewer
        {
            Content = new Border
            {
                Padding = new Thickness(24, 22),
                Child = _body,
            },
        };

        // The handler is a named local function so that Closed can remove the same delegate
        // instance; a second lambda written out the same way would not unsubscribe.
        void change() => Ui.Post(Render);

        vm.Changed += change;
        // Once the window has closed, the view model can no longer reach it through this handler.
        Closed += (_, _) => vm.Changed -= change;

        KeyDown += (_, e) =>
        {
            // Escape goes through RequestClose, so the result follows the Premium status instead
            // of being a plain cancel. Setting Handled stops further handling of the key.
            if (e.Key == Key.Escape)
            {
                RequestClose();
                e.Handled = true;
            }
        };

        // The returned task is not awaited; progress and results come back through Changed.
        Opened += (_, _) => vm.SelectAccountAsync(account);

        // The first render runs before anything has loaded, so Status is null, active is false and
        // the plan list may be empty.
        Render();
    }

    /// <summary>
    /// A missing status counts as inactive, so closing the window before loading finishes returns
    /// false.
    /// </summary>
    protected override void RequestClose() => Close(_vm.Status?.Active ?? false);

    private void Render()
    {
        _body.Children.Clear();

        // Active is read once per render, so the badge, heading, text and footer all agree.
        var active = _vm.Status?.Active ?? false;

        _body.Children.Add(new Border
        {
            Width = 48,
            Height = 48,
            CornerRadius = new CornerRadius(24),
            Background = active ? Palette.SuccessSoft : Pd.AccentSoft,
            HorizontalAlignment = HorizontalAlignment.Left,
            Child = new Icon(active ? IconKind.Check : IconKind.Sparkles, 22)
            {
                Brush = active ? Palette.Success : Pd.Accent,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        });

        _body.Children.Add(Kit.Label(
            active ? "Premium is active" : "Premium is needed to write email",
            20, Palette.TextPrimary, FontWeight.SemiBold));

        _body.Children.Add(new TextBlock
        {
            Text = active
                ? "You can write and send mail from this account now."
                : "Sending mail from " + _account.Email + " is part of Welvarex Premium. Choose "
                  + "a plan, pay in your browser and come back to confirm.",
            Foreground = Palette.TextSecondary,
            FontSize = 13,
            TextWrapping = TextWrapping.Wrap,
        });

        // The spinner is added next to the other content, not in place of it.
        if (_vm.IsBusy)
            _body.Children.Add(new LoadingIndicator());

        if (!active)
        {
            // A pending order hides the plan list, so the user finishes that order instead of
            // starting another.
            var order = _vm.Order;
            if (order is not null)
            {
                _body.Children.Add(OrderCard(order));
            }
            else
            {
                foreach (var plan in _vm.Plans)
                    _body.Children.Add(PlanCard(plan));

                // The empty-state line appears only after loading has finished; while the window
                // is busy with no plans, only the spinner shows.
                if (_vm.Plans.Count == 0 && !_vm.IsBusy)
                    _body.Children.Add(Kit.Label(
                        "No plans are available right now.", 12, Palette.TextMuted, FontWeight.Normal));
            }
        }

        if (!string.IsNullOrEmpty(_vm.Notice))
            _body.Children.Add(new TextBlock
            {
                Text = _vm.Notice,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 12.5,
                Foreground = _vm.IsError ? Pd.Danger : Palette.TextSecondary,
            });

        // Footer: there is always a way out. When Premium is already active the footer offers
        // the composer and nothing else.
        var footer = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 8, 0, 0),
        };

        if (active)
        {
            footer.Children.Add(Kit.Primary("Write email", IconKind.Compose, () => Close(true)));
        }
        else
        {
            footer.Children.Add(Kit.Secondary("Not now", IconKind.None, () => Close(false)));
        }

        _body.Children.Add(footer);
    }

    /// <summary>Card for a plan: the amount and a button that starts the purchase when the plan can be bought.</summary>
    private Control PlanCard(PremiumPlan plan)
    {
        var info = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Kit.Label(plan.Title, 14, Palette.TextPrimary, FontWeight.SemiBold));
        info.Children.Add(Kit.Label($"{plan.PeriodDays} days", 12, Palette.TextMuted, FontWeight.Normal));

        var amount = Kit.Label(plan.PriceText, 15, Palette.TextPrimary, FontWeight.SemiBold);
        amount.Margin = new Thickness(0, 0, 12, 0);

        // The click handler is attached even to plans that cannot be bought. IsEnabled blocks
        // those plans, and it also blocks every plan while a request is running.
        var buy = Kit.Primary(plan.Purchasable ? "Buy" : "Unavailable", IconKind.Sparkles, () => _vm.BuyAsync(plan));
        buy.IsEnabled = plan.Purchasable && !_vm.IsBusy;

        // The info column takes the remaining width. The price and the button size to their
        // content in columns 1 and 2.
        var row = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto,Auto") };
        row.Children.Add(info);
        row.Children.Add(Ui.Col(amount, 1));
        row.Children.Add(Ui.Col(buy, 2));

        return Kit.Card(row, padding: 14);
    }

    /// <summary>Card for an order that is waiting for a payment: the amount and the two actions that move it on.</summary>
    private Control OrderCard(PaymentOrder order)
    {
        var card = new StackPanel { Spacing = 8 };
        card.Children.Add(Kit.Label("Waiting for payment", 14, Palette.TextPrimary, FontWeight.SemiBold));
        card.Children.Add(new TextBlock
        {
            Text = $"Order {order.OrderId} · "
                   + $"{(decimal)order.AmountMinor / 100:0.##} {order.Currency}",
            FontFamily = Typography.Mono,
            FontSize = 11,
            Foreground = Palette.TextMuted,
            TextWrapping = TextWrapping.Wrap,
        });

        // The expiry line appears only when the order has an expiry time; g shows it in local time
        // using the current culture's short format.
        if (order.ExpiresAt is { } expires)
            card.Children.Add(Kit.Label(
                $"The order stays open until {expires.LocalDateTime:g}.", 12,
                Palette.TextSecondary, FontWeight.Normal));

        // Disabling the button while busy stops a second payment check from starting before the
        // first one ends.
        var confirm = Kit.Primary("I have paid", IconKind.Check, () => _vm.CheckPaymentAsync());
        confirm.IsEnabled = !_vm.IsBusy;

        // The payment-page button stays enabled while busy, unlike the confirm button.
        card.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Margin = new Thickness(0, 4, 0, 0),
            Children =
            {
                Kit.Secondary("Open payment page", IconKind.Open, _vm.OpenPaymentLink),
                confirm,
            },
        });

        return Kit.Card(card, padding: 14);
    }
}
