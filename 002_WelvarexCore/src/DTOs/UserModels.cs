using System.Text.Json.Serialization;
using Welvarex.Core.Entities;

namespace Welvarex.Core.DTOs;

/// <summary>
/// Unknown is the first member, so an unset DomainState reads as Unknown.
/// </summary>
public enum DomainState
{
    Unknown,
    Active,
    ExpiringSoon,
    Expired,
    Soon = ExpiringSoon,
    /// <summary>The term runs out and the domain goes unless renewed: what the server calls expiring soon.</summary>
    PendingDelete = ExpiringSoon,
    /// <summary>Past its term, to be reinstated by a renewal: what the server calls expired.</summary>
    PendingRedemption = Expired
}

public enum PaymentStage
{
    Unknown,
    Created,
    Awaiting,
    Paid,
    Activated,
    Unmatched,
    Failed,
    Refunded,
    Expired,
    Canceled,
    InvalidCheckout,
    UnknownOrder,
    Activating = Paid,
    Sent = Paid,
    EmailMismatch = Unmatched
}

/// <summary>
/// Unlike the other state enums, Unknown is declared last, so an unset RegistrationState reads as
/// Pending.
/// </summary>
public enum RegistrationState
{
    Pending,
    Activating,
    Activated,
    Expired,
    Cancelled,
    Failed,
    Unknown,
    Created = Activated,
    Approved = Activated,
    Paid = Activating,
    PaymentFailed = Cancelled,
    Provisioning = Unknown
}

public enum RegistrationProblem
{
    None,
    Username,
    PersonalEmail,
    Password,
    Plan,
    Wait,
    Closed,
    Other,
    Busy = Wait,
    Unavailable = Closed,
    Disabled = Closed,
    Contact = PersonalEmail
}

public enum RecoveryMethod
{
    Email,
    TwoFactor,
    EmailCode = Email,
    Totp = TwoFactor
}
