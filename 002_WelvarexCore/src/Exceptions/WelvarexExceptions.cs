namespace Welvarex.Core.Exceptions;

/// <summary>The base of the errors the application raises on purpose; its message is for the user.</summary>
public class WelvarexException : Exception
{
    public WelvarexException(string message) : base(message) { }

    public WelvarexException(string message, Exception? innerException) : base(message, innerException) { }
}

/// <summary>Something the operation needs was never set up (a provider, a folder, a service).</summary>
public sealed class NotConfiguredException(string message) : WelvarexException(message);

/// <summary>The server or the secure storage refused the account's credentials.</summary>
public sealed class AuthenticationFailedException(string message) : WelvarexException(message);

/// <summary>The account's protocol or server does not offer this operation.</summary>
public sealed class OperationNotSupportedException(string message) : WelvarexException(message);

/// <summary>The account has no way to send (no SMTP server, or sending is not enabled).</summary>
public sealed class SendingNotAvailableException(string message) : WelvarexException(message);

/// <summary>The account's session ended and the user has to sign in again.</summary>
public sealed class ReauthenticationRequiredException(string message) : WelvarexException(message);

/// <summary>An outbox item was asked to move to a state its current state does not lead to.</summary>
public sealed class InvalidOutboxTransitionException(string message) : WelvarexException(message);

/// <summary>An account or message failed validation; <see cref="Errors"/> lists every problem.</summary>
public sealed class AccountValidationException(IReadOnlyList<string> errors)
    : WelvarexException(string.Join(" ", errors))
{
    public IReadOnlyList<string> Errors { get; } = errors;
}
