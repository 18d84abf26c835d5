namespace Welvarex.Core.DTOs;

/// <summary>
/// Where a domain stands, as the renewal surface needs to show it: is there time
/// left, and what does renewing cost?
/// </summary>
public sealed record DomainStatus(
    string Domain,
    bool Found,

    DomainState State,

    /// <summary>
    /// When it lapses. Null when the registrar does not report one.
    /// </summary>
    DateTimeOffset? ExpiresAt,

    /// <summary>
    /// Days until <see cref="ExpiresAt"/>, negative once it has gone.
    /// </summary>
    int DaysLeft,

    bool Renewable,

    /// <summary>Minor units of <see cref="RenewCurrency"/>. Zero when the registrar gave no price.</summary>
    long RenewPriceMinor,
    string RenewCurrency,

    /// <summary>What a renewal buys.</summary>
    int RenewPeriodYears,

    bool MailboxBlocked,
    string BlockReason)
{
    /// <summary>
    /// The mailbox is blocked, or the domain is pending deletion or redemption.
    /// </summary>
    public bool NeedsAttention =>
        MailboxBlocked ||
        (Found && State is DomainState.PendingDelete or DomainState.PendingRedemption);

    public bool Expired => State == DomainState.Expired;

    /// <summary>
    /// Offering payment is still the right move even inside redemption, where the
    /// registration has to be reinstated rather than simply added to.
    /// </summary>
    public bool CanRenew =>
        Found && Renewable &&
        State is DomainState.PendingDelete or DomainState.PendingRedemption;

    /// <summary>
    /// Divides by 100 and drops trailing zeros: 1250 EUR reads "12.5 EUR", 1200 reads "12 EUR".
    /// Trim removes the trailing space when the currency is empty. Zero or negative gives an empty
    /// string.
    /// </summary>
    public string PriceText =>
        RenewPriceMinor <= 0 ? string.Empty : $"{RenewPriceMinor / 100m:0.##} {RenewCurrency}".Trim();
}
