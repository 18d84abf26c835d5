using System.ComponentModel;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Welvarex.Application.UseCases.Accounts;
using Welvarex.Desktop.Bootstrap;
using Welvarex.Desktop.Styles;
using Welvarex.Desktop.ViewModels;
using Welvarex.Desktop.Views;

namespace Welvarex.Desktop;

/// <summary>
/// The application: Fluent with the Welvarex styles over it, the service container, and the main
/// window. Everything else the window starts itself (<see cref="MainWindow"/>).
/// </summary>
public sealed class App : Avalonia.Application
{
    public override void Initialize()
    {
        // Dark is the default theme; the saved choice is applied once the settings are read.
        RequestedThemeVariant = ThemeVariant.Dark;
        Styles.Add(new FluentTheme());
        // After Fluent: the Welvarex resources override the stock Fluent keys.
        AppStyles.Install(this);
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // Infrastructure joins the notification host on Windows only; WELVAREX_NOTIFICATION_HOST=1
            // joins it elsewhere too (the host then starts from the application's folder).
            var services = AppBootstrapper.Build(Environment.GetEnvironmentVariable("WELVAREX_NOTIFICATION_HOST") == "1"
                ? AppBootstrapper.UseNotificationHost
                : null);
            // Nothing depends on these singletons; resolving them makes their subscriptions live.
            services.GetRequiredService<NotificationCoordinator>();
            var actions = services.GetRequiredService<NotificationActionHandler>();
            services.GetService<AccountSessionEndedHandler>();
            // Forwards sign-in approval pushes to the event bus, which opens the approval window.
            services.GetRequiredService<Welvarex.Core.Interfaces.ILoginApprovalService>();

            var shell = services.GetRequiredService<MainWindowViewModel>();
            var window = new MainWindow(shell);
            desktop.MainWindow = window;

            actions.ActivateMainWindow = () =>
            {
                if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                window.Activate();
            };

            // The notification host reads its configuration from the database, so it starts only
            // once the shell has initialised it.
            PropertyChangedEventHandler? started = null;
            started = (_, e) =>
            {
                if (e.PropertyName != nameof(MainWindowViewModel.IsInitialized) || !shell.IsInitialized) return;
                shell.PropertyChanged -= started;
                _ = StartNotificationHostAsync(services);
            };
            shell.PropertyChanged += started;

            window.Closed += async (_, _) =>
            {
                try
                {
                    await shell.ShutdownAsync();
                }
                finally
                {
                    // Disposing the container disposes the shell and flushes the log.
                    if (services is IAsyncDisposable disposable) await disposable.DisposeAsync();
                    desktop.Shutdown();
                }
            };
        }

        base.OnFrameworkInitializationCompleted();
    }

    private static async Task StartNotificationHostAsync(IServiceProvider services)
    {
        try
        {
            await services.GetRequiredService<NotificationPreferences>().StartHostAsync();
        }
        catch (Exception ex)
        {
            services.GetRequiredService<ILogger<App>>().LogWarning("Notification host did not start: {Error}", ex.Message);
        }
    }
}
