namespace Welvarex.Infrastructure.Notifications;

/// <summary>
/// Запускає хост сповіщень, якщо він ще не запущений.
/// </summary>
public interface IHostLauncher
{
    /// <summary>
    /// Calling it while the host already runs does nothing.
    /// </summary>
    void EnsureStarted();
}
