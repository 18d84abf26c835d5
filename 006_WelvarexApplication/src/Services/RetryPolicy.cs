/*
 * Computes capped exponential backoff with roughly ±20% jitter, and allows retries only for
 * non-permanent failures below the attempt limit.
 */
namespace Welvarex.Application.Services;

public sealed class RetryPolicy
{
    private readonly Func<double> _random;

    public int MaxAttempts { get; }

    public TimeSpan BaseDelay { get; }

    public TimeSpan MaxDelay { get; }

    public RetryPolicy(int maxAttempts = 6, TimeSpan? baseDelay = null, TimeSpan? maxDelay = null, Func<double>? random = null)
    {
        MaxAttempts = maxAttempts;
        BaseDelay = baseDelay ?? TimeSpan.FromSeconds(30);
        MaxDelay = maxDelay ?? TimeSpan.FromHours(1);
        _random = random ?? Random.Shared.NextDouble;
    }

    /// <summary>
    /// The delay (with jitter) to wait after the given 1-based attempt failed.
    /// </summary>
    public TimeSpan GetDelay(int attempt)
    {
        var exponent = Math.Clamp(attempt - 1, 0, 20);
        // With the 30-second base, attempt 1 waits 30 s, attempt 3 waits 120 s, and attempt 8
        // (3840 s) is capped at 3600 s; clamping the exponent at 20 keeps Math.Pow bounded.
        var seconds = Math.Min(BaseDelay.TotalSeconds * Math.Pow(2, exponent), MaxDelay.TotalSeconds);
        // A random value in [0,1) gives a factor in [0.8,1.2); the final Min keeps jittered delays
        // at or below MaxDelay.
        var jitter = 1 + ((_random() * 0.4) - 0.2);
        return TimeSpan.FromSeconds(Math.Min(seconds * jitter, MaxDelay.TotalSeconds));
    }

    public bool ShouldRetry(int attemptsMade, bool isPermanentFailure)
        => !isPermanentFailure && attemptsMade < MaxAttempts;
}
