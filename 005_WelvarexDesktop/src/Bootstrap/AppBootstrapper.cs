using Welvarex.Application;
using Welvarex.Desktop.Mail;
using Welvarex.Desktop.Platform;
using Welvarex.Desktop.Themes;
using Welvarex.Desktop.Updates;
using Welvarex.Desktop.ViewModels;
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure;
using Welvarex.Infrastructure.Notifications;
using Microsoft.Extensions.DependencyInjection;

namespace Welvarex.Desktop.Bootstrap;

/// <summary>
/// Builds the service container: application and infrastructure layers first, then the
/// desktop's own services and view models. <paramref name="overrides"/> runs last so callers
/// can replace any registration.
/// </summary>
public static class AppBootstrapper
{
    /// <summary>
    /// Registrations run in order, and overrides runs last before the provider is built, so it can
    /// add or replace anything. With Microsoft DI the last registration for a type is the one
    /// resolved.
    /// </summary>
    public static IServiceProvider Build(Action<IServiceCollection>? overrides = null, string? dataDirectory = null)
    {
        var services = new ServiceCollection();
        services.AddWelvarexApplication();
        services.AddWelvarexInfrastructure(dataDirectory);

        services.AddSingleton<ThemeManager>();
        services.AddSingleton<AppSettings>();
        services.AddSingleton<ToastService>();
        services.AddSingleton<NotificationCoordinator>();
        services.AddSingleton<NotificationPreferences>();
        services.AddSingleton<NotificationActionHandler>();
        services.AddSingleton<CommandRegistry>();
        services.AddSingleton<CommandPaletteViewModel>();
        services.AddSingleton<LayoutViewModel>();
        services.AddSingleton<AccountsPanelViewModel>();
        services.AddSingleton<MessageListViewModel>();
        services.AddSingleton<PreviewViewModel>();
        services.AddSingleton<SearchResultsViewModel>();
        services.AddSingleton<SyncActivityViewModel>();
        services.AddSingleton<ConsoleViewModel>();
        services.AddSingleton<DockViewModel>();
        services.AddSingleton<StatusBarViewModel>();
        services.AddSingleton<ContactsViewModel>();
        services.AddSingleton<TasksViewModel>();
        services.AddSingleton<NotesViewModel>();
        services.AddSingleton<CalendarViewModel>();
        services.AddSingleton<ReminderPump>();
        // Built through a factory, so the container never resolves UpdateService's own constructor
        // parameters. The client is its own; the feed address is UpdateService.InfoAddress unless
        // WELVAREX_UPDATE_FEED names another (for example a local feed, see stubs/updates).
        services.AddSingleton<UpdateService>(_ => new UpdateService(null, Environment.GetEnvironmentVariable("WELVAREX_UPDATE_FEED") is { Length: > 0 } feed ? feed : null));
        services.AddSingleton<UpdateViewModel>();
        services.AddSingleton<DomainViewModel>();
        services.AddSingleton<MessageExportService>();
        services.AddSingleton<MainWindowViewModel>();
        services.AddSingleton<IDialogService, DialogService>();

        // Transient registrations give a new instance on every resolve, so each settings page,
        // wizard or compose window starts with fresh state.
        services.AddTransient<NotificationSettingsViewModel>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<AccountWizardViewModel>();
        services.AddTransient<ComposeViewModel>();

        // Factories hand out a fresh compose window / detached preview each call.
        services.AddSingleton<Func<ComposeViewModel>>(sp => () => sp.GetRequiredService<ComposeViewModel>());
        // PreviewViewModel is also registered as a singleton above, so resolving it would return
        // the shared instance. ActivatorUtilities builds a new one each call and still fills its
        // constructor from sp.
        services.AddSingleton<Func<PreviewViewModel>>(sp => () => ActivatorUtilities.CreateInstance<PreviewViewModel>(sp));

        // Changes made to services after BuildServiceProvider have no effect, so overrides must
        // run here.
        overrides?.Invoke(services);

        return services.BuildServiceProvider();
    }

    /// <summary>
    /// Joins the notification host as Infrastructure does on Windows: the launcher starts the host
    /// beside the application and the pipe client carries toasts and actions. Passed as (part of)
    /// the overrides where Infrastructure registers the null host.
    /// </summary>
    public static void UseNotificationHost(IServiceCollection services) => services.AddNotificationHost();
}
