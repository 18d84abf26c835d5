/*
 * Records carry order, payment progress, sending limit, transaction and plan data, with amounts in
 * minor units that RegistrationMoney turns into text. A plan's Price and a progress update's paid
 * or dead flags are computed on each read from stored fields.
 */
namespace Welvarex.Core.DTOs;

public sealed record PaymentOrder(
    string OrderId,
    string PaymentUrl,
    PaymentStage Stage,
    DateTimeOffset? ExpiresAt,
    long AmountMinor,
    string Currency
);

public sealed record PaymentProgress(string OrderId, PaymentStage Stage, string Reason)
{
    public bool IsPaid => Stage is PaymentStage.Activated;
    /// <summary>
    /// A stage that is neither Activated nor one of these four leaves both IsPaid and IsDead false.
    /// </summary>
    public bool IsDead => Stage is PaymentStage.InvalidCheckout or PaymentStage.UnknownOrder or PaymentStage.Canceled or PaymentStage.Expired;
}

public sealed record SendingLimits(bool Enabled, bool Ready, int DailyLimit, int DailyUsed, long MaxAttachmentBytes);
public sealed record PaymentTransaction(
    string Id,
    string Plan,
    string Description,
    string Amount,
    string Currency,
    string Status,
    string Provider,
    DateTimeOffset? CreatedAt,
    DateTimeOffset? PaidAt,
    bool AutoRenew,
    bool CanCancel,
    DateTimeOffset? CancelAvailableAt
);

public sealed record RegistrationPlan(string Type, long AmountMinor, string Currency, string Period)
{
    public bool IsPremium => Type == "premium";
    public bool IsMonthly => Period == "monthly";
    public string Price => RegistrationMoney.Format(AmountMinor, Currency);
}

public static class RegistrationMoney
{
    /// <summary>
    /// For 12345 and "USD": 12345 / 100 gives 123 and 12345 % 100 gives 45, so the result is
    /// "123.45 USD". An empty currency leaves a trailing space, which TrimEnd removes.
    /// </summary>
    public static string Format(long minor, string currency) => $"{minor / 100}.{minor % 100:00} {currency}".TrimEnd();
}
