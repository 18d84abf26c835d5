namespace Welvarex.Infrastructure.Notifications;

/// <summary>
/// Керує автозапуском програми.
/// </summary>
public interface IAutostart
{
    bool IsEnabled { get; }

    /// <summary>
    /// executable is the path launched at startup when enabled is true.
    /// </summary>
    void Set(bool enabled, string executable);
}
