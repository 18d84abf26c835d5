namespace Welvarex.Infrastructure.Fmpx;

/// <summary>Сигнали з'єднання для рівня додатку.</summary>
public enum FmpxSignal
{
    /// <summary>
    /// MailArrived is zero, so a default value reads as it.
    /// </summary>
    MailArrived = 0,
    Disconnected = 1,
    LoginRequired = 2,
    /// <summary>A sign-in with the password succeeded, e.g. "Sign in again" after a password change.</summary>
    SignedIn = 3,
}
