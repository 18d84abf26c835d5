using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// State for the Premium tab: subscription status for the selected account, the plan list, a
/// start-to-finish purchase (buy &rarr; check payment &rarr; done) and cancelling auto-renew.
///
/// Payment is done in the browser: the order's own <c>payment_link</c> is opened as-is.
/// </summary>
public sealed class PremiumViewModel
{
    private readonly IPremiumService _premium;
    private readonly IDialogService _dialogs;
    /// <summary>
    /// One request id per plan id, reused on every retry of that plan so the server can recognise a
    /// repeat; emptied on account switch and when an order ends.
    /// </summary>
    private readonly Dictionary<string, string> _requestIds = new();

    public event Action? Changed;

    public Account? Account { get; private set; }
    public PremiumStatus? Status { get; private set; }

    /// <summary>The sending caps per period; refreshed with the rest, null until the first load
    /// or when they could not be fetched, in which case the Premium screen loads on without them.</summary>
    public SendingLimits? Limits { get; private set; }

    /// <summary>Populated only for an account without an active subscription.</summary>
    public IReadOnlyList<PremiumPlan> Plans { get; private set; } = [];

    /// <summary>The order that is open right now (pay in the browser, then confirm), or null when
    /// no purchase is in progress.</summary>
    public PaymentOrder? Order { get; private set; }
    public string? Notice { get; private set; }
    public bool IsError { get; private set; }
    public bool IsBusy { get; private set; }

    /// <summary>Every purchase. Refreshed with the rest of the screen; empty until the first load.</summary>
    public IReadOnlyList<PaymentTransaction> Transactions { get; private set; } = [];

    /// <summary>Why the payments list could not be loaded, shown in its own place. Kept apart from
    /// <see cref="Notice"/> so a payments outage never looks like a broken activation.</summary>
    public string? TransactionsError { get; private set; }

    public PremiumViewModel(IPremiumService premium, IDialogService dialogs)
    {
        _premium = premium;
        _dialogs = dialogs;
    }

    public async Task SelectAccountAsync(Account? account)
    {
        // Only a different instance resets state. A refresh passes the same instance, so the open
        // order and its request ids survive it; an equal but separate Account object still resets
        // everything.
        if (!ReferenceEquals(Account, account))
        {
            Account = account;
            Status = null;
            Limits = null;
            Plans = [];
            Order = null;
            Transactions = [];
            _requestIds.Clear();
        }
        // Cleared on every call, refresh included, so an old message never outlives a reload.
        Notice = null;
        if (account is null)
        {
            Changed?.Invoke();
            return;
        }
        await RunAsync(async id =>
        {
            Status = await _premium.GetStatusAsync(id).ConfigureAwait(true);
            // Plans are only fetched while inactive.
            if (!Status.Active)
            {
                Plans = await _premium.ListPlansAsync(id).ConfigureAwait(true);
            }
            // Limits are optional. Only a WelvarexException is absorbed here; a connection failure
            // still ends the whole load through RunAsync.
            try
            {
                Limits = await _premium.GetSendingLimitsAsync(id).ConfigureAwait(true);
            }
            catch (WelvarexException)
            {
                Limits = null;
            }
            // Last, and catches its own failures, so a payments outage cannot undo the status
            // already loaded.
            await LoadTransactionsAsync(id).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    public Task RefreshAsync() => SelectAccountAsync(Account);

    /// <summary>The local payment history. Kept out of <see cref="RunAsync"/>'s error path on
    /// purpose: if the payments service is down, the subscription and the purchase screen still
    /// work and only this one section says it could not be loaded.</summary>
    private async Task LoadTransactionsAsync(Guid accountId)
    {
        try
        {
            Transactions = await _premium.ListTransactionsAsync(accountId).ConfigureAwait(true);
            // Cleared only on success; after a failure the previous list stays shown next to the
            // error.
            TransactionsError = null;
        }
        catch (WelvarexException ex)
        {
            TransactionsError = ex.Message;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException
            or System.Net.Sockets.SocketException)
        {
            TransactionsError = "The payment history is temporarily unavailable. Try again later.";
        }
    }

    /// <summary>Ask the processor not to renew. The subscription stays active until the period it
    /// already paid for ends, and no further charge is made.</summary>
    public async Task CancelAutoRenewAsync(PaymentTransaction payment)
    {
        if (!payment.CanCancel)
        {
            return;
        }
        if (!await _dialogs.ConfirmAsync(
                "Cancel auto-renewal",
                "Premium stays active until the end of the period you paid for, then it will not renew and you will not be charged again.",
                "Cancel auto-renewal", destructive: true).ConfigureAwait(true))
        {
            return;
        }
        await RunAsync(async id =>
        {
            SecurityResult result = await _premium.CancelAutoRenewAsync(id, payment.Id).ConfigureAwait(true);
            Notice = result.Message;
            IsError = !result.IsDone;
            // Reloaded so the cancelled payment's CanCancel reflects the new state.
            await LoadTransactionsAsync(id).ConfigureAwait(true);
        }).ConfigureAwait(true);
    }

    /// <summary>Step 1: create the order and open the hosted checkout. The same request id comes
    /// back while the same plan is retried, so a lost response cannot create a second order;
    /// choosing a different plan asks for a new one.</summary>
    public async Task BuyAsync(PremiumPlan plan)
    {
        if (!plan.Purchasable)
        {
            return;
        }
        // Retrying the same plan sends the same id, so a lost response cannot create a second
        // order. Example: two clicks on one plan send one id, while another plan gets its own.
        if (!_requestIds.TryGetValue(plan.PlanId, out var requestId))
        {
            requestId = Guid.NewGuid().ToString("N");
            _requestIds[plan.PlanId] = requestId;
        }
        await RunAsync(async id =>
        {
            Order = await _premium.BeginPurchaseAsync(id, plan.PlanId, requestId).ConfigureAwait(true);
            // Order is stored before the browser opens, so OpenPaymentLink can reopen it.
            _dialogs.OpenExternal(Order.PaymentUrl);
            Notice = "The payment page was opened in your browser. After paying, come back and press “I have paid”.";
        }).ConfigureAwait(true);
    }

    /// <summary>Reopens the hosted payment page if the browser was closed before paying.</summary>
    public void OpenPaymentLink()
    {
        var order = Order;
        if (order is not null)
        {
            _dialogs.OpenExternal(order.PaymentUrl);
        }
    }

    /// <summary>Step 2: ask once whether the payment arrived. Once paid, the order is cleared only
    /// when the server confirms premium; an order that is no longer valid is cleared as well.</summary>
    public async Task CheckPaymentAsync()
    {
        // Captured so the lambda checks this order even if Order changes while awaiting.
        var order = Order;
        if (order is null)
        {
            return;
        }
        await RunAsync(async id =>
        {
            PaymentProgress progress = await _premium.CheckPaymentAsync(id, order.OrderId).ConfigureAwait(true);
            // Activating is treated like paid: the money arrived and only activation remains.
            if (progress.IsPaid || progress.Stage == PaymentStage.Activating)
            {
                PremiumStatus status = await _premium.WaitForActivationAsync(id).ConfigureAwait(true);
                Status = status;
                if (Status.Active)
                {
                    FinishOrder();
                    Plans = [];
                    // TryLimitsAsync keeps a limits failure from turning a successful activation
                    // into an error.
                    Limits = await TryLimitsAsync(id).ConfigureAwait(true);
                    Notice = "Payment received. Premium is active.";
                }
                else
                {
                    // The order is kept so the user can check again.
                    Notice = "Payment received. Premium is being activated, check again in a few seconds.";
                }
            }
            else if (progress.IsDead)
            {
                FinishOrder();
                Notice = progress.Stage == PaymentStage.Refunded
                    ? "The payment was refunded."
                    : "This order is no longer valid. Choose a plan to create a new one.";
                IsError = true;
            }
            else if (progress.Stage == PaymentStage.EmailMismatch)
            {
                // The order is kept; only support can link the payment.
                Notice = "The payment arrived but is not linked to your account yet. Contact support with the order number " + order.OrderId + ".";
                IsError = true;
            }
            else
            {
                Notice = "The payment has not been received yet. Try again in a few seconds.";
            }
        }).ConfigureAwait(true);
    }

    private async Task<SendingLimits?> TryLimitsAsync(Guid accountId)
    {
        try
        {
            return await _premium.GetSendingLimitsAsync(accountId).ConfigureAwait(true);
        }
        catch (WelvarexException)
        {
            return null;
        }
    }

    private void FinishOrder()
    {
        Order = null;
        // All ids go, so the next purchase of any plan creates a new order.
        _requestIds.Clear();
    }

    private async Task RunAsync(Func<Guid, Task> action)
    {
        // A call made while another runs is dropped, not queued.
        if (Account is null || IsBusy)
        {
            return;
        }
        IsBusy = true;
        // Only IsError is reset; each action sets its own Notice.
        IsError = false;
        // Raised before the await so the view shows the busy state at once.
        Changed?.Invoke();
        try
        {
            await action(Account.Id).ConfigureAwait(true);
        }
        catch (WelvarexException ex)
        {
            Notice = ex.Message;
            IsError = true;
        }
        catch (Exception ex) when (ex is IOException or TimeoutException or InvalidOperationException
            or System.Net.Sockets.SocketException)
        {
            Notice = "Could not reach the server. Check your connection and try again.";
            IsError = true;
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }
}
