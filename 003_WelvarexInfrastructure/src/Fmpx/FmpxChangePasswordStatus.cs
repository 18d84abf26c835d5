namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Результат зміни пароля.
/// </summary>
public enum FmpxChangePasswordStatus
{
    /// <summary>
    /// Unspecified is zero, the value an absent status field decodes to.
    /// </summary>
    Unspecified = 0,
    Ok = 1,
    BadCurrent = 2,
    TwoFactorRequired = 3,
    PolicyViolation = 4,
    RateLimited = 5,
}
