/*
 * Builds the infrastructure part of the service container. It first creates the data paths, an
 * in-memory log sink and a Serilog logger, then registers storage, repositories, mail clients,
 * sync, send and notification services, nearly all as singletons. Several interfaces resolve to
 * routing implementations, with the IMAP/SMTP and FMPX variants registered beside them under their
 * own concrete types. Forwarding factories let one instance serve more than one interface.
 * Operating-system checks decide whether a hardware id is registered and which notification path
 * is used.
 */
using Welvarex.Core.Interfaces;
using Welvarex.Infrastructure.Database;
using Welvarex.Infrastructure.Fmpx;
using Welvarex.Infrastructure.Imap;
using Welvarex.Infrastructure.Logging;
using Welvarex.Infrastructure.Notifications;
using Welvarex.Infrastructure.Repositories;
using Welvarex.Infrastructure.Security;
using Welvarex.Infrastructure.Smtp;
using Welvarex.Infrastructure.Synchronization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Serilog;

namespace Welvarex.Infrastructure;

public static class DependencyInjection
{
    public static IServiceCollection AddWelvarexInfrastructure(this IServiceCollection services,
        string? dataDirectory = null)
    {
        // The paths object is built before the container exists because the logger setup and the
        // secure-storage factory below both need it.
        var paths = new AppPaths(dataDirectory);
        // One sink instance is passed to the logger setup and also registered under its concrete
        // type and IAppLogSink, so every consumer gets that same object.
        var appLog = new InMemoryLogSink();

        var serilog = LoggingSetup.Create(paths, appLog);

        services.AddSingleton<IAppPaths>(paths);
        services.AddSingleton(appLog);
        services.AddSingleton<IAppLogSink>(appLog);
        services.AddLogging(builder =>
        {
            // Removing the default providers leaves Serilog as the only logging provider; with
            // dispose: true, the Serilog logger is disposed along with the logging provider.
            builder.ClearProviders();
            builder.AddSerilog(serilog, dispose: true);
        });

        services.AddSingleton<ISqliteConnectionFactory, SqliteConnectionFactory>();
        services.AddSingleton<IDatabaseInitializer, DatabaseInitializer>();

        services.AddSingleton<IAccountRepository, AccountRepository>();
        services.AddSingleton<IFolderRepository, FolderRepository>();
        services.AddSingleton<IMessageRepository, MessageRepository>();
        services.AddSingleton<IMessageBodyRepository, MessageBodyRepository>();
        services.AddSingleton<ISyncStateRepository, SyncStateRepository>();
        services.AddSingleton<IOutboxRepository, OutboxRepository>();
        services.AddSingleton<IDraftRepository, DraftRepository>();
        services.AddSingleton<ISettingsStore, SqliteSettingsStore>();
        services.AddSingleton<IFmpxStateRepository, FmpxStateRepository>();
        // The factory runs on first resolution and uses the captured data directory.
        services.AddSingleton<ISecureStorage>(_ => SecureStorageFactory.Create(paths.DataDirectory));
        services.AddSingleton<IHtmlSanitizer, HtmlSanitizerAdapter>();

        // Authentication
        services.AddSingleton<IAuthenticationProvider, PasswordAuthenticationProvider>();
        // Both providers stay registered. An IEnumerable<IAuthenticationProvider> yields the
        // password provider and then the OAuth2 provider, while a single resolution returns only
        // the last one registered.
        services.AddSingleton<IAuthenticationProvider, OAuth2AuthenticationProvider>();
        services.AddSingleton<AuthenticationProviderSelector>();

        // Mail clients (strategy pattern — provider-agnostic).
        services.AddSingleton<MailClientFactory>();
        // The forwarding lambdas make both factory interfaces return the same MailClientFactory
        // singleton instead of two separate instances.
        services.AddSingleton<IImapClientFactory>(sp => sp.GetRequiredService<MailClientFactory>());
        services.AddSingleton<ISmtpClientFactory>(sp => sp.GetRequiredService<MailClientFactory>());
        // The concrete testers are registered only under their own types, so
        // IAccountConnectionTester resolves to RoutingConnectionTester alone.
        services.AddSingleton<AccountConnectionTester>();
        services.AddSingleton<FmpxAccountConnectionTester>();
        services.AddSingleton<IAccountConnectionTester, RoutingConnectionTester>();

        // Automatic mail-settings discovery.
        services.AddSingleton(_ =>
        {
            // This HttpClient is registered under its own type as one shared instance, created on
            // first use and disposed with the container.
            var http = new HttpClient(new HttpClientHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 3
            })
            {
                // A request that takes longer than 10 seconds is cancelled. Buffered responses are
                // capped at 512 × 1024 = 524,288 bytes, and anything larger fails while being
                // read.
                Timeout = TimeSpan.FromSeconds(10),
                MaxResponseContentBufferSize = 512 * 1024
            };
            return http;
        });
        services.AddSingleton<IAccountConfigurationDiscovery, AccountConfigurationDiscovery>();

        services.AddSingleton<FolderSyncEngine>();
        services.AddSingleton<IFmpxTransport, TlsFmpxTransport>();
        // On other systems there is no IHardwareId registration at all, so a service that requires
        // one cannot be resolved there.
        if (OperatingSystem.IsWindows())
            services.AddSingleton<IHardwareId, WindowsHardwareId>();
        services.AddSingleton<DeviceIdentityStore>();
        services.AddSingleton<FmpxSessionManager>();
        services.AddSingleton<ImapSyncService>();
        services.AddSingleton<FmpxSyncService>();
        services.AddSingleton<IImapSyncService, RoutingSyncService>();

        services.AddSingleton<MessageBodyService>();
        services.AddSingleton<FmpxMessageBodyService>();
        services.AddSingleton<IMessageBodyService, RoutingBodyService>();
        services.AddSingleton<IMailActionService, MailActionService>();
        services.AddSingleton<IImapAppender, ImapAppender>();
        services.AddSingleton<SmtpSendService>();
        services.AddSingleton<FmpxSendService>();
        services.AddSingleton<ISmtpSendService, RoutingSendService>();
        // FMPX (premium) services.
        services.AddSingleton<IPremiumService, FmpxPremiumService>();
        services.AddSingleton<IDomainService, FmpxDomainService>();
        services.AddSingleton<ISecurityService, FmpxSecurityService>();
        services.AddSingleton<IPasswordRecoveryService, FmpxPasswordRecoveryService>();
        services.AddSingleton<ILoginApprovalService, FmpxLoginApprovalService>();
        services.AddSingleton<IRegistrationService, FmpxRegistrationService>();
        services.AddSingleton<IComposeAccess, PremiumComposeAccess>();
        services.AddSingleton<IContactRepository, ContactRepository>();
        services.AddSingleton<ITaskRepository, TaskRepository>();
        services.AddSingleton<INoteRepository, NoteRepository>();
        services.AddSingleton<ICalendarRepository, CalendarRepository>();
        services.AddSingleton<INetworkMonitor, NetworkMonitor>();
        services.AddSingleton<IOutboxProcessor, OutboxProcessor>();
        services.AddSingleton<ISyncCoordinator, SyncCoordinator>();

        // The host path is skipped off Windows, or when the variable is exactly "1". Any other
        // value, including an unset variable, keeps the host.
        if (OperatingSystem.IsWindows() &&
            Environment.GetEnvironmentVariable("WELVAREX_DISABLE_NOTIFICATION_HOST") != "1")
        {
            services.AddNotificationHost();
        }
        else
        {
            // The fallback registers a do-nothing desktop host plus an OS notification service as
            // two separate singletons.
            services.AddSingleton<IDesktopNotificationHost, NullNotificationHost>();
            services.AddSingleton<INotificationService, OsNotificationService>();
        }

        // The AI service is fixed to the unconfigured implementation here.
        services.AddSingleton<IAIService, NullAIService>();
        return services;
    }

    /// <summary>
    /// Joins the notification host: the launcher starts the host beside the application and the
    /// pipe client carries toasts and actions.
    /// </summary>
    public static IServiceCollection AddNotificationHost(this IServiceCollection services)
    {
        // HostLauncher and NotificationHostClient are registered under their concrete types and
        // then forwarded. As a result, IDesktopNotificationHost and INotificationService share one
        // client instance.
        services.AddSingleton<IAutostart, RegistryAutostart>();
        services.AddSingleton<HostLauncher>();
        services.AddSingleton<IHostLauncher>(sp => sp.GetRequiredService<HostLauncher>());
        services.AddSingleton<NotificationHostClient>();
        services.AddSingleton<IDesktopNotificationHost>(sp => sp.GetRequiredService<NotificationHostClient>());
        services.AddSingleton<INotificationService>(sp => sp.GetRequiredService<NotificationHostClient>());
        return services;
    }
}
