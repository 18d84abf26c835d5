/*
 * Immutable records carry discovered server settings, credentials, connection-test step outcomes,
 * sync progress and AI text between layers. ConnectionTestReport is the one mutable class: it
 * collects step results and derives overall success and the first failure from them.
 */
namespace Welvarex.Core.DTOs;

public sealed record DiscoveredSettings(
    ServerEndpoint? Imap,
    ServerEndpoint? Smtp,
    string? UserNameTemplate,
    string Source);

public sealed record MailCredentials(string UserName, string Secret, bool IsOAuthToken);

public sealed record ConnectionTestStepResult(Enums.ConnectionTestStep Step, bool Success, string Message);

public sealed class ConnectionTestReport
{
    public List<ConnectionTestStepResult> Steps { get; } = new();
    public bool RequiresOneTimeCode { get; set; }
    public bool OneTimeCodeRejected { get; set; }
    public IReadOnlyList<string> Folders { get; set; } = [];
    public FmpxLoginResult? Fmpx { get; set; }
    /// <summary>
    /// False for an empty report, so a test that recorded no steps never counts as passed.
    /// </summary>
    public bool Success => Steps.Count > 0 && Steps.All(s => s.Success);
    /// <summary>
    /// Returns the earliest failing step in the order added, or null when every step passed or none
    /// was recorded.
    /// </summary>
    public ConnectionTestStepResult? FirstFailure => Steps.FirstOrDefault(s => !s.Success);
}

public sealed record FmpxLoginResult(string RefreshToken, long RefreshExpiresUnix, ulong HeadCursor);

public sealed record SyncProgress(
    Guid AccountId,
    string AccountEmail,
    string FolderName,
    int Loaded,
    int Errors,
    double? Percent = null,
    DateTime? LastSyncUtc = null,
    bool IsActive = false,
    bool Indeterminate = false);

public sealed record AIRequest(string Prompt, string? Context = null);
public sealed record AIResponse(string Text);
