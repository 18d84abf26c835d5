namespace Welvarex.Core.DTOs;

/// <summary>
/// Renewing a domain for a number of years, paid through a payment order.
/// </summary>
public sealed record DomainRenewalOrder(PaymentOrder Order, string Domain, int PeriodYears);
