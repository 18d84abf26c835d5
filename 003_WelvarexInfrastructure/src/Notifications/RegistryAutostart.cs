/*
 * Adds or removes a current-user Windows Run-key value that starts the given executable at
 * sign-in. On other operating systems, reads report disabled and writes do nothing.
 */
using Microsoft.Win32;

namespace Welvarex.Infrastructure.Notifications;

public sealed class RegistryAutostart : IAutostart
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "WelvarexNotificationHost";

    public bool IsEnabled
    {
        get
        {
            if (!OperatingSystem.IsWindows())
            {
                return false;
            }

            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(ValueName) is string;
        }
    }

    public void Set(bool enabled, string executable)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        using var key = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled)
        {
            // Quotes the path so that a path containing spaces is read as one command.
            key.SetValue(ValueName, $"\"{executable}\"");
        }
        else
        {
            // Passing false makes removing an absent value a no-op rather than an error.
            key.DeleteValue(ValueName, false);
        }
    }
}
