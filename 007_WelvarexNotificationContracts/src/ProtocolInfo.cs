using System.Security.Cryptography;
using System.Text;

namespace Welvarex.Notifications.Contracts;

/// <summary>Names both ends of the host pipe agree on.</summary>
public static class ProtocolInfo
{
    /// <summary>Empty normally. With WELVAREX_NOTIFICATION_HOME set it is "." plus a short hash of that
    /// folder, so an isolated host (and its mutexes and pipe) never meets the user's own.</summary>
    public static string InstanceSuffix { get; } = Suffix(Environment.GetEnvironmentVariable("WELVAREX_NOTIFICATION_HOME"));

    /// <summary>Per user: Windows pipe names are machine-wide, and on Unix the name becomes a socket file in the
    /// shared temp folder.</summary>
    public static string PipeName() => $"Welvarex.NotificationHost.{Environment.UserName}{InstanceSuffix}";

    private static string Suffix(string? home) => string.IsNullOrEmpty(home)
        ? string.Empty
        : "." + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Path.GetFullPath(home))), 0, 4).ToLowerInvariant();
}
