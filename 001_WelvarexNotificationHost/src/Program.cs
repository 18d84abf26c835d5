using System.Diagnostics;

using Avalonia;

namespace Welvarex.NotificationHost;

/// <summary>One executable, two roles. Started plainly it is the guardian: it holds the session's guardian
/// mutex (a second guardian exits at once) and keeps a worker running. Started with the worker flag it is the
/// worker, the Avalonia host that serves the pipe and shows toasts.</summary>
internal static class Program
{
    private const string WorkerFlag = "--worker";
    private const int MaxQuickCrashes = 5;
    private static readonly TimeSpan HealthyRun = TimeSpan.FromMinutes(1);

    [STAThread]
    public static int Main(string[] args)
    {
        // HostLog never creates the folder itself.
        Directory.CreateDirectory(HostPaths.Home);
        return args.Contains(WorkerFlag) ? RunWorker(args) : RunGuardian();
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<HostApp>().UsePlatformDetect();

    private static int RunGuardian()
    {
        using var guardian = new Mutex(true, HostPaths.GuardianMutex, out bool created);
        if (!created) return 0;

        int crashes = 0;
        while (true)
        {
            Stopwatch run = Stopwatch.StartNew();
            using Process worker = Process.Start(WorkerStartInfo())!;
            worker.WaitForExit();

            // Exit code 0 means the application asked the host to stop.
            if (worker.ExitCode == 0) return 0;
            crashes = run.Elapsed > HealthyRun ? 1 : crashes + 1;
            HostLog.Write($"Worker exited with code {worker.ExitCode} (crash {crashes}).");
            if (crashes >= MaxQuickCrashes) return worker.ExitCode;
            Thread.Sleep(TimeSpan.FromSeconds(1 << crashes));
        }
    }

    private static int RunWorker(string[] args)
    {
        using var mutex = new Mutex(false, HostPaths.WorkerMutex);
        try
        {
            // A previous worker may still be exiting.
            if (!mutex.WaitOne(TimeSpan.FromSeconds(10))) return 1;
        }
        catch (AbandonedMutexException)
        {
        }

        try
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
            return HostApp.ExitCode;
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>The worker is this same executable. Under "dotnet host.dll" the process is the dotnet muxer,
    /// so the assembly is passed along.</summary>
    private static ProcessStartInfo WorkerStartInfo()
    {
        string exe = Environment.ProcessPath!;
        var info = new ProcessStartInfo(exe) { UseShellExecute = false };
        if (Path.GetFileNameWithoutExtension(exe) == "dotnet") info.ArgumentList.Add(typeof(Program).Assembly.Location);
        info.ArgumentList.Add(WorkerFlag);
        return info;
    }
}
