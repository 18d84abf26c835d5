/*
 * Provides the account use cases, which coordinate the account and folder repositories, secure
 * storage, the event bus and the sync coordinator. Adding an account validates it, stores its
 * secret, saves the account, its FMPX cursor and its folders, then publishes AccountsChangedEvent
 * and starts sync. Removing an account stops its sync first, then deletes the account and its
 * secret. Updating an account saves it and starts or stops sync to match SyncEnabled.
 * AccountSessionEndedHandler links AccountSessionEndedEvent to stopping that account's sync.
 */
using Welvarex.Application.Validators;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Application.UseCases.Accounts;

public sealed record AccountWithFolders(Account Account, IReadOnlyList<MailFolder> Folders);

public sealed class ListAccountsUseCase
{
    private readonly IAccountRepository _accounts;
    private readonly IFolderRepository _folders;

    public ListAccountsUseCase(IAccountRepository accounts, IFolderRepository folders)
    {
        _accounts = accounts;
        _folders = folders;
    }

    /// <summary>
    /// Queries folders once per account, one query after another in the order the accounts were
    /// returned, so N accounts cost N+1 repository calls. An empty account list gives an empty
    /// result.
    /// </summary>
    public async Task<IReadOnlyList<AccountWithFolders>> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        var accounts = await _accounts.GetAllAsync(cancellationToken).ConfigureAwait(false);
        // The capacity is preset because exactly one entry is added per account.
        var result = new List<AccountWithFolders>(accounts.Count);
        foreach (var account in accounts)
        {
            var folders = await _folders.GetByAccountAsync(account.Id, cancellationToken).ConfigureAwait(false);
            result.Add(new AccountWithFolders(account, folders));
        }
        return result;
    }
}

/// <summary>Looks up the servers for an address (provider list, autoconfig, DNS).</summary>
public sealed class DiscoverSettingsUseCase
{
    private readonly IAccountConfigurationDiscovery _discovery;

    public DiscoverSettingsUseCase(IAccountConfigurationDiscovery discovery) => _discovery = discovery;

    public Task<DiscoveredSettings?> ExecuteAsync(string email, CancellationToken cancellationToken = default)
        => _discovery.DiscoverAsync(email, cancellationToken);
}

/// <summary>Runs every connection step for an account that is not saved yet.</summary>
public sealed class TestAccountConnectionUseCase
{
    private readonly IAccountConnectionTester _tester;

    public TestAccountConnectionUseCase(IAccountConnectionTester tester) => _tester = tester;

    /// <summary>
    /// oneTimeCode comes after the cancellation token, so a caller that passes a code must either
    /// name the argument or also pass a token.
    /// </summary>
    public Task<ConnectionTestReport> ExecuteAsync(Account account, string secret,
        CancellationToken cancellationToken = default, string? oneTimeCode = null)
        => _tester.TestAsync(account, secret, cancellationToken, oneTimeCode);
}

/// <summary>
/// Saves a new account: the secret goes into secure storage (for an FMPX account the refresh token
/// its sign-in returned, never the password), the account and its folders into the database, and
/// synchronisation starts.
/// </summary>
public sealed class AddAccountUseCase
{
    private readonly AccountValidator _validator;
    private readonly IAccountRepository _accounts;
    private readonly IFolderRepository _folders;
    private readonly IFmpxStateRepository _fmpxState;
    private readonly ISecureStorage _secrets;
    private readonly IEventBus _events;
    private readonly ISyncCoordinator _sync;

    public AddAccountUseCase(AccountValidator validator, IAccountRepository accounts, IFolderRepository folders,
        IFmpxStateRepository fmpxState, ISecureStorage secrets, IEventBus events, ISyncCoordinator sync)
    {
        _validator = validator;
        _accounts = accounts;
        _folders = folders;
        _fmpxState = fmpxState;
        _secrets = secrets;
        _events = events;
        _sync = sync;
    }

    public async Task ExecuteAsync(Account account, string secret, ConnectionTestReport? report = null,
        CancellationToken cancellationToken = default)
    {
        var validation = _validator.Validate(account, secret);
        if (!validation.IsValid)
            throw new AccountValidationException(validation.Errors);

        // The FMPX part of the report is taken only for FMPX accounts; for any other protocol it
        // is ignored even when present. An FMPX account without a tested report is refused before
        // anything is stored.
        var fmpx = account.Protocol == AccountProtocol.Fmpx ? report?.Fmpx : null;
        if (account.Protocol == AccountProtocol.Fmpx && fmpx is null)
            throw new AccountValidationException(["Test the connection before adding the account."]);

        // The secret is stored under account.SecretKey, which is the same key RemoveAccountUseCase
        // later reads from the saved account to delete it. It is written before the account is
        // saved.
        await _secrets.SetAsync(account.SecretKey, fmpx?.RefreshToken ?? secret).ConfigureAwait(false);
        await _accounts.SaveAsync(account, cancellationToken).ConfigureAwait(false);
        if (fmpx is not null)
            await _fmpxState.SetCursorAsync(account.Id, fmpx.HeadCursor, cancellationToken).ConfigureAwait(false);

        // A missing report, or a report with no folders, saves no folders. Each folder name's role
        // and display name are derived from the full name, with '/' as the hierarchy separator.
        foreach (var name in report?.Folders ?? [])
        {
            var role = Services.FolderMapper.Map(name, '/');
            await _folders.SaveAsync(new MailFolder
            {
                AccountId = account.Id,
                FullName = name,
                DisplayName = Services.FolderMapper.DisplayName(role, name, '/'),
                Role = role,
            }, cancellationToken).ConfigureAwait(false);
        }

        // The event is published after the account and its folders are stored, so listeners that
        // reload see them. Sync starts last.
        _events.Publish(new AccountsChangedEvent());
        await _sync.StartAccountAsync(account.Id, cancellationToken).ConfigureAwait(false);
    }
}

/// <summary>Stops the account's sync, then removes it, its secret and (by cascade) its mail.</summary>
public sealed class RemoveAccountUseCase
{
    private readonly IAccountRepository _accounts;
    private readonly ISecureStorage _secrets;
    private readonly ISyncCoordinator _sync;
    private readonly IEventBus _events;

    public RemoveAccountUseCase(IAccountRepository accounts, ISecureStorage secrets, ISyncCoordinator sync, IEventBus events)
    {
        _accounts = accounts;
        _secrets = secrets;
        _sync = sync;
        _events = events;
    }

    public async Task ExecuteAsync(Guid accountId, CancellationToken cancellationToken = default)
    {
        // Sync is stopped before the lookup, so even an id with no saved account has its sync
        // stopped. The method then returns without publishing an event.
        await _sync.StopAccountAsync(accountId).ConfigureAwait(false);
        var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false);
        if (account is null) return;
        // The account was loaded before deletion because its SecretKey is still needed once the
        // account itself is gone.
        await _accounts.DeleteAsync(accountId, cancellationToken).ConfigureAwait(false);
        await _secrets.RemoveAsync(account.SecretKey).ConfigureAwait(false);
        _events.Publish(new AccountsChangedEvent());
    }
}

/// <summary>Saves the settings the user edits on an existing account (name, notify, sync).</summary>
public sealed class UpdateAccountUseCase
{
    private readonly IAccountRepository _accounts;
    private readonly ISyncCoordinator _sync;
    private readonly IEventBus _events;

    public UpdateAccountUseCase(IAccountRepository accounts, ISyncCoordinator sync, IEventBus events)
    {
        _accounts = accounts;
        _sync = sync;
        _events = events;
    }

    public async Task ExecuteAsync(Account account, CancellationToken cancellationToken = default)
    {
        await _accounts.SaveAsync(account, cancellationToken).ConfigureAwait(false);
        // Every save starts or stops sync to match SyncEnabled, whether or not that flag changed
        // in this edit.
        if (account.SyncEnabled)
            await _sync.StartAccountAsync(account.Id, cancellationToken).ConfigureAwait(false);
        else
            await _sync.StopAccountAsync(account.Id).ConfigureAwait(false);
        _events.Publish(new AccountsChangedEvent());
    }
}

/// <summary>
/// When the server ends an account's session (password changed, device revoked) the account's
/// sync stops until the user signs in again. Resolved once at start so the subscription exists.
/// </summary>
public sealed class AccountSessionEndedHandler : IDisposable
{
    private readonly IDisposable _subscription;

    public AccountSessionEndedHandler(IEventBus events, ISyncCoordinator sync)
    {
        // The stop task is discarded, so the event handler returns without waiting for the
        // account's sync to stop.
        _subscription = events.Subscribe<AccountSessionEndedEvent>(e => _ = sync.StopAccountAsync(e.AccountId));
    }

    public void Dispose() => _subscription.Dispose();
}
