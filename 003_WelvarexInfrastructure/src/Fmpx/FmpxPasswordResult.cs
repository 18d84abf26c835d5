namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// The outcome of a password change request as it came off the wire.
/// </summary>
/// <param name="Status">The switchboard's typed result.</param>
/// <param name="Reason">Refusal reason text; empty when none was given.</param>
/// <param name="RetryAfterSeconds">Suggested wait before another attempt; zero when none.</param>
public sealed record FmpxPasswordResult(FmpxChangePasswordStatus Status, string Reason, int RetryAfterSeconds);
