namespace Welvarex.Core.Interfaces;

/// <summary>Displays a local desktop notification.</summary>
public interface INotificationService
{
    /// <summary>
    /// The token is optional here, unlike most services in this core.
    /// </summary>
    Task NotifyAsync(string title, string message, CancellationToken cancellationToken = default);
}
