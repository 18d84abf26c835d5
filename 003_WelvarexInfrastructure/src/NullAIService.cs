/*
 * Serves as the AI service when no provider is set up: it reports itself unavailable, and every
 * ask fails.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure;

/// <summary>
/// Default AI provider: "not configured".
/// </summary>
public sealed class NullAIService : IAIService
{
    public bool IsAvailable => false;
    public string ProviderName => "Not configured";

    /// <summary>
    /// The method is not async, so the exception is thrown directly at the call rather than
    /// returned as a faulted task.
    /// </summary>
    public Task<AIResponse> AskAsync(AIRequest request, CancellationToken cancellationToken) =>
        throw new NotConfiguredException("No AI provider is configured.");
}
