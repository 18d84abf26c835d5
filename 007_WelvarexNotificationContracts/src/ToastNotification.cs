using System.Text.Json.Serialization;

namespace Welvarex.Notifications.Contracts;

/// <summary>One toast. Text members are never null, also when JSON carries an explicit null.</summary>
public sealed record ToastNotification
{
    /// <summary>Unique per toast unless the sender sets it (mail toasts use the message id).</summary>
    public string Id { get; init => field = string.IsNullOrEmpty(value) ? NewId() : value; } = NewId();

    /// <summary>"mail", "error"; anything else is an info notice.</summary>
    public string Category { get; init => field = value ?? string.Empty; } = string.Empty;

    public string? AccountId { get; init; }

    public string AccountName { get; init => field = value ?? string.Empty; } = string.Empty;

    public string SenderName { get; init => field = value ?? string.Empty; } = string.Empty;

    public string SenderEmail { get; init => field = value ?? string.Empty; } = string.Empty;

    public string Subject { get; init => field = value ?? string.Empty; } = string.Empty;

    public string Preview { get; init => field = value ?? string.Empty; } = string.Empty;

    public DateTime ReceivedUtc { get; init; } = DateTime.UtcNow;

    public string? MessageId { get; init; }

    /// <summary>Open and mark-as-read need a message to act on.</summary>
    [JsonIgnore]
    public bool HasMessage => !string.IsNullOrEmpty(MessageId);

    private static string NewId() => Guid.NewGuid().ToString("N");
}
