using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Drives the in-app renewal flow: pay-first, then renew, with one persisted request id so a retry
/// that lost its response can never start a second order.
/// </summary>
public sealed class DomainRenewViewModel
{
    private readonly IDomainService _domains;
    private readonly IDialogService _dialogs;
    private readonly AppSettings _settings;
    private readonly TimeSpan _pollDelay;

    public DomainRenewViewModel(Account account, IDomainService domains, IDialogService dialogs,
        AppSettings settings, TimeSpan? pollDelay = null)
    {
        Account = account;
        _domains = domains;
        _dialogs = dialogs;
        _settings = settings;

        // Callers may pass a shorter poll delay; null means 2.5 seconds between status checks.
        _pollDelay = pollDelay ?? TimeSpan.FromSeconds(2.5);
    }

    public Account Account { get; }

    /// <summary>Current state of the domain, or null when the server says nothing.</summary>
    public DomainStatus? Status { get; private set; }

    /// <summary>Order waiting for payment, if one was started and not finished.</summary>
    public DomainRenewalOrder? Order { get; private set; }

    /// <summary>Status line shown under the buttons.</summary>
    public string? Notice { get; private set; }

    /// <summary>Whether the notice is an error rather than guidance.</summary>
    public bool IsError { get; private set; }

    /// <summary>True while a request is in flight.</summary>
    public bool IsBusy { get; private set; }

    /// <summary>Raised when the view should refresh.</summary>
    public event Action? Changed;

    /// <summary>Loads the current status when the dialog opens.</summary>
    public Task LoadAsync() => RunAsync(async () =>
    {
        Status = await _domains.GetStatusAsync(Account.Id).ConfigureAwait(true);
    });

    /// <summary>Creates the order and opens the payment page.</summary>
    public Task BeginAsync() => RunAsync(async () =>
    {
        // The request id is reused across calls and restarts, so a retry whose response was lost
        // sends the same id and cannot start a second order.
        var requestId = await _settings.GetAsync(RequestKey).ConfigureAwait(true);
        // Only a missing or out-of-range id is replaced; a stored id of 8 to 64 characters is sent
        // as it is.
        if (string.IsNullOrEmpty(requestId) || requestId.Length < 8 || requestId.Length > 64)
        {
            // The "N" format gives 32 hex digits with no hyphens, inside the 8 to 64 range checked
            // above.
            requestId = Guid.NewGuid().ToString("N");
            await _settings.SetAsync(RequestKey, requestId).ConfigureAwait(true);
        }

        Order = await _domains.BeginRenewalAsync(Account.Id, requestId).ConfigureAwait(true);
        _dialogs.OpenExternal(Order.Order.PaymentUrl);
        Notice = "The payment page was opened in your browser. After paying, come back and press “I have paid”.";
    });

    /// <summary>Opens the payment page again if the window was closed.</summary>
    public void OpenPaymentLink()
    {
        if (Order is not null)
        {
            _dialogs.OpenExternal(Order.Order.PaymentUrl);
        }
    }

    /// <summary>Checks whether the payment went through and renews the address.</summary>
    public Task CheckPaymentAsync() => RunAsync(async () =>
    {
        var order = Order;
        if (order is null)
        {
            return;
        }

        var progress = await _domains.CheckPaymentAsync(Account.Id, order.Order.OrderId).ConfigureAwait(true);
        // A Sent stage counts as paid, the same as IsPaid.
        if (progress.IsPaid || progress.Stage == PaymentStage.Sent)
        {
            // The order and stored request id are cleared before polling, so a failure while
            // polling cannot leave this paid order open to another Begin.
            await FinishOrderAsync().ConfigureAwait(true);

            // The server records the new term a moment after the gateway call returns, so wait
            // until the status confirms it before telling the user.
            for (var attempt = 0; attempt < 4; attempt++)
            {
                var status = await _domains.GetStatusAsync(Account.Id).ConfigureAwait(true);
                Status = status;
                // Polling stops on a null status, one that needs no attention, or an active,
                // unexpired domain.
                if (status is null || !status.NeedsAttention || (!status.Expired &&
                    status.State == DomainState.Active))
                {
                    Renewed = true;
                    Notice = "Payment received. The domain has been renewed.";
                    return;
                }

                // A delay follows every unconfirmed read, the last one included, so the default
                // waits 4 × 2.5 = 10 seconds before giving up.
                await Task.Delay(_pollDelay).ConfigureAwait(true);
            }

            Notice = "Payment received. The new term is being recorded; check again in a few seconds.";
        }
        else if (progress.IsDead)
        {
            await FinishOrderAsync().ConfigureAwait(true);
            Notice = progress.Stage == PaymentStage.Refunded
                ? "The payment was refunded."
                : "This order is no longer valid. Start the renewal again.";
            IsError = true;
        }
        else if (progress.Stage == PaymentStage.Paid)
        {
            Notice = "The payment arrived but is not linked to your account yet. Contact support with the order number " +
                order.Order.OrderId + ".";
            IsError = true;
        }
        else
        {
            Notice = "The payment has not been received yet. Try again in a few seconds.";
        }
    });

    /// <summary>True after a successful renewal, so the caller can refresh server-backed status.</summary>
    public bool Renewed { get; private set; }

    private async Task FinishOrderAsync()
    {
        Order = null;
        // An empty value fails the IsNullOrEmpty check in BeginAsync, so the next order gets a
        // fresh request id.
        await _settings.SetAsync(RequestKey, string.Empty).ConfigureAwait(true);
    }

    /// <summary>
    /// The key is per account, so each account keeps its own pending request id.
    /// </summary>
    private string RequestKey => "domain.renewRequest." + Account.Id.ToString("N");

    private async Task RunAsync(Func<Task> action)
    {
        // A call made while another is running is dropped, not queued.
        if (IsBusy)
        {
            return;
        }

        IsBusy = true;
        IsError = false;
        Notice = null;
        Changed?.Invoke();
        try
        {
            await action().ConfigureAwait(true);
        }
        catch (WelvarexException exception)
        {
            Notice = exception.Message;
            IsError = true;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or InvalidOperationException)
        {
            Notice = "The server could not be reached. Try again later.";
            IsError = true;
        }
        finally
        {
            IsBusy = false;
            Changed?.Invoke();
        }
    }
}
