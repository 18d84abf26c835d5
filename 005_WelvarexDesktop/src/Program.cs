using Avalonia;
using Avalonia.Controls;

namespace Welvarex.Desktop;

internal static class Program
{
    /// <summary>
    /// Translation hooks go in before Avalonia creates its first control. The application ends
    /// itself once the shell's shutdown work has finished (see <see cref="App"/>), so closing the
    /// main window alone does not stop the process.
    /// </summary>
    [STAThread]
    public static int Main(string[] args)
    {
        Localization.Loc.Install();
        return BuildAvaloniaApp().StartWithClassicDesktopLifetime(args, ShutdownMode.OnExplicitShutdown);
    }

    public static AppBuilder BuildAvaloniaApp()
        => AppBuilder.Configure<App>().UsePlatformDetect().LogToTrace();
}
