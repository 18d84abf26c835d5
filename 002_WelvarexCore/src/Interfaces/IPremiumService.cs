using Welvarex.Core.DTOs;

namespace Welvarex.Core.Interfaces;

/// <summary>Premium and payments for an account.</summary>
public interface IPremiumService
{
    /// <summary>
    /// The refresh flag lets the caller ask for the status to be fetched again.
    /// </summary>
    Task<PremiumStatus> GetStatusAsync(Guid accountId, bool refresh = false, CancellationToken cancellationToken = default);
    Task<IReadOnlyList<PremiumPlan>> ListPlansAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<SendingLimits> GetSendingLimitsAsync(Guid accountId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Creates a purchase.
    /// <paramref name="clientRequestId"/> is the client-chosen deduplication id.
    /// </summary>
    Task<PaymentOrder> BeginPurchaseAsync(Guid accountId, string planId, string clientRequestId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Looks up a purchase by its order id rather than by plan or request id.
    /// </summary>
    Task<PaymentProgress> CheckPaymentAsync(Guid accountId, string orderId, CancellationToken cancellationToken = default);

    /// <summary>Waits until a recent payment is reflected in the premium status.</summary>
    Task<PremiumStatus> WaitForActivationAsync(Guid accountId, CancellationToken cancellationToken = default);

    Task<IReadOnlyList<PaymentTransaction>> ListTransactionsAsync(Guid accountId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Works per payment id, not per plan, and reports through the shared SecurityResult type.
    /// </summary>
    Task<SecurityResult> CancelAutoRenewAsync(Guid accountId, string paymentId, CancellationToken cancellationToken = default);
}
