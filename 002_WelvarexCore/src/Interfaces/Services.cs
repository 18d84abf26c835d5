/*
 * Contracts for the core services: app file paths, a clock, an event bus, database setup, and
 * repositories for accounts, folders, contacts, calendars, drafts and the Fmpx cursor. Further
 * contracts cover AI settings and queries, credentials, account discovery and connection testing,
 * compose checks, IMAP sync, HTML sanitizing, domain renewal and an application log feed. Most
 * methods are asynchronous and take a CancellationToken; some give it a default, so callers may
 * leave it out there.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;

namespace Welvarex.Core.Interfaces;

public interface IAppPaths
{
    String DataDirectory { get; }
    String DatabasePath { get; }
    string AttachmentCacheDirectory { get; }
    string OutboxStagingDirectory { get; }
    string LogsDirectory { get; }
}

public interface IClock
{
    DateTime UtcNow { get; }
}

public interface IEventBus
{
    void Publish<T>(T message);
    /// <summary>
    /// Returns an IDisposable, which is this contract's only means of ending a subscription.
    /// </summary>
    IDisposable Subscribe<T>(Action<T> handler);
}

public interface IDatabaseInitializer
{
    Task InitializeAsync(CancellationToken cancellationToken);
}

public interface IAccountRepository
{
    Task<IReadOnlyList<Account>> GetAllAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// The nullable return lets a lookup report that no account has the given id.
    /// </summary>
    Task<Account?> GetByIdAsync(Guid accountId, CancellationToken cancellationToken);
    Task SaveAsync(Account account, CancellationToken cancellationToken);
    Task DeleteAsync(Guid accountId, CancellationToken cancellationToken);
}

public interface IFolderRepository
{
    Task<IReadOnlyList<MailFolder>> GetByAccountAsync(Guid accountId, CancellationToken cancellationToken);
    Task<MailFolder?> GetByIdAsync(Guid folderId, CancellationToken cancellationToken);
    /// <summary>
    /// Looks a folder up by its full name within one account, and, like the other getters here, may
    /// return null.
    /// </summary>
    Task<MailFolder?> GetByNameAsync(Guid accountId, String fullName, CancellationToken cancellationToken);
    Task<MailFolder?> GetByRoleAsync(Guid accountId, FolderRole role, CancellationToken cancellationToken);
    Task SaveAsync(MailFolder folder, CancellationToken cancellationToken);
    Task DeleteAsync(Guid folderId, CancellationToken cancellationToken);
    Task RefreshCountsAsync(Guid folderId, CancellationToken cancellationToken);
    Task SetNotificationsAsync(Guid folderId, Boolean enabled, CancellationToken cancellationToken);
}

public interface IContactRepository
{
    /// <summary>
    /// search is nullable, so callers may pass null instead of a search string.
    /// </summary>
    Task<IReadOnlyList<Contact>> ListAsync(String? search, CancellationToken cancellationToken = default);
    Task SaveAsync(Contact contact, CancellationToken cancellationToken = default);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken = default);
}

public interface ICalendarRepository
{
    Task<IReadOnlyList<CalendarInfo>> ListCalendarsAsync(CancellationToken cancellationToken);
    Task SaveCalendarAsync(CalendarInfo calendar, CancellationToken cancellationToken);
    Task DeleteCalendarAsync(Guid id, CancellationToken cancellationToken);
    Task<IReadOnlyList<CalendarEvent>> ListEventsAsync(CancellationToken cancellationToken = default);
    Task SaveEventAsync(CalendarEvent calendarEvent, CancellationToken cancellationToken);
    Task DeleteEventAsync(Guid id, CancellationToken cancellationToken);
}

public interface IDraftRepository
{
    Task SaveAsync(Draft draft, CancellationToken cancellationToken);
    Task<Draft?> GetAsync(Guid id, CancellationToken cancellationToken);
    Task<IReadOnlyList<Draft>> GetAllAsync(CancellationToken cancellationToken);
    Task DeleteAsync(Guid id, CancellationToken cancellationToken);
}

public interface IFmpxStateRepository
{
    /// <summary>
    /// The per-account cursor is an unsigned 64-bit value, so it can never be negative.
    /// </summary>
    Task<UInt64> GetCursorAsync(Guid accountId, CancellationToken cancellationToken);
    Task SetCursorAsync(Guid accountId, UInt64 cursor, CancellationToken cancellationToken);
}

public interface IAISettingsStore
{
    Task<AISettings> GetAsync(Account account, CancellationToken cancellationToken);
    Task SaveAsync(AISettings settings, CancellationToken cancellationToken);
}

public interface IAIService
{
    Boolean IsAvailable { get; }
    String ProviderName { get; }
    Task<AIResponse> AskAsync(AIRequest request, CancellationToken cancellationToken);
}

public interface IAuthenticationProvider
{
    AuthenticationKind Kind { get; }
    Task<MailCredentials> GetCredentialsAsync(Account account, CancellationToken cancellationToken);
}

public interface IAccountConfigurationDiscovery
{
    Task<DiscoveredSettings?> DiscoverAsync(String email, CancellationToken cancellationToken);
}

public interface IAccountConnectionTester
{
    /// <summary>
    /// Unlike most methods here, the CancellationToken is not the last parameter: the optional
    /// oneTimeCode follows it, because C# requires optional parameters to come after required ones,
    /// so callers may omit the code.
    /// </summary>
    Task<ConnectionTestReport> TestAsync(Account account, String secret, CancellationToken cancellationToken, String? oneTimeCode = null);
}

public interface IComposeAccess
{
    Task<ComposeAccessResult> CheckAsync(Account account, CancellationToken cancellationToken);
}

public interface IImapSyncService
{
    Task SynchronizeAccountAsync(Guid accountId, CancellationToken cancellationToken);
    Task SynchronizeFolderAsync(Guid accountId, String folderName, CancellationToken cancellationToken);
    Task StartIdleAsync(Guid accountId, CancellationToken cancellationToken);
    /// <summary>
    /// The only method in this interface that takes no CancellationToken.
    /// </summary>
    Task StopAsync(Guid accountId);
}

public interface IHtmlSanitizer
{
    /// <summary>
    /// Runs synchronously, unlike the other service calls here, and returns a SanitizedHtml rather
    /// than a plain string.
    /// </summary>
    SanitizedHtml Sanitize(String html, Boolean allowExternalImages);
}

public interface IDomainService
{
    Task<DomainStatus> GetStatusAsync(Guid accountId, CancellationToken cancellationToken = default);
    Task<DomainRenewalOrder> BeginRenewalAsync(Guid accountId, String clientRequestId, CancellationToken cancellationToken = default);
    Task<PaymentProgress> CheckPaymentAsync(Guid accountId, String orderId, CancellationToken cancellationToken = default);
}

public interface IAppLogSink
{
    /// <summary>
    /// Pairs a pull-style Snapshot with a push-style EntryAdded event; the event is declared
    /// nullable, so it holds no handlers until one subscribes.
    /// </summary>
    event EventHandler<AppLogEntry>? EntryAdded;
    IReadOnlyList<AppLogEntry> Snapshot();
}
