/*
 * Keeps one Entry per account id, holding that account's current FmpxClient, a one-slot gate and a
 * password-change flag. OpenAsync builds a device-signed client, SignInAsync adds the password
 * login and token storage, then Attach wires the client's events back to the entry. Sign-in,
 * disconnect and token renewal each hold the entry's gate, so only one of them changes an
 * account's client at a time. Server rejections go through HandleRejectedAsync, which forgets the
 * stored token, publishes events and raises LoginRequired.
 */
using System.Collections.Concurrent;
using System.Security.Authentication;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;
using Microsoft.Extensions.Logging;

namespace Welvarex.Infrastructure.Fmpx;

// Supervises the FMPX sessions. Each open account owns one client. A connection error ends the
// client, so the next use signs in again, and connect-time failures never strand a half-open client.
public sealed partial class FmpxSessionManager : IAsyncDisposable, IDisposable
{
    private readonly IAccountRepository _accounts;
    private readonly ISecureStorage _secrets;
    private readonly DeviceIdentityStore _identities;
    private readonly IFmpxTransport _transport;
    private readonly IEventBus _events;
    private readonly Microsoft.Extensions.Logging.ILogger<FmpxSessionManager> _logger;
    private readonly TimeProvider _time;

    /// <summary>
    /// Keyed by account id; GetOrAdd in ReconnectAsync creates an entry the first time an account
    /// signs in.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, Entry> _entries = new();

    public FmpxSessionManager(
        IAccountRepository accounts,
        ISecureStorage secrets,
        DeviceIdentityStore identities,
        IFmpxTransport transport,
        IEventBus events,
        Microsoft.Extensions.Logging.ILogger<FmpxSessionManager> logger,
        TimeProvider? time = null)
    {
        _accounts = accounts;
        _secrets = secrets;
        _identities = identities;
        _transport = transport;
        _events = events;
        _logger = logger;
        // Defaults to the system clock when no provider is given; the value is passed on to every
        // FmpxClient this class connects.
        _time = time ?? TimeProvider.System;
    }

    public event Action<Guid, FmpxSignal>? Signal;

    // An extra device asked to sign in. Surfaced so the user is shown the code and can approve here.
    public event Action<Guid, FmpxLoginApproval>? LoginApprovalRequested;

    // Opens an FMPX connection and signs it in to the device - a client with no account behind it.
    public async Task<FmpxClient> OpenAsync(string host, int port, CancellationToken cancellationToken)
    {
        try
        {
            // The identity is read before the stream opens, so a failure here leaves no stream
            // behind to close.
            var identity = await _identities.GetAsync(cancellationToken).ConfigureAwait(false);
            var stream = await _transport.OpenAsync(host, port, cancellationToken).ConfigureAwait(false);
            try
            {
                // The device label is the machine name plus " (Windows)", e.g. "DESK-01
                // (Windows)".
                return await FmpxClient.ConnectAsync(
                    stream, identity, $"{Environment.MachineName} (Windows)", _time, cancellationToken)
                    .ConfigureAwait(false);
            }
            catch
            {
                // If the handshake fails the stream is closed here before rethrowing; once
                // ConnectAsync returns, this method no longer disposes the stream.
                await stream.DisposeAsync().ConfigureAwait(false);
                throw;
            }
        }
        catch (Exception ex) when (
            ex is System.Net.Sockets.SocketException
            or AuthenticationException
            or System.IO.IOException
            or TimeoutException
            or FmpxProtocolException
            or ProtoFormatException)
        {
            // Only the six exception types in the filter are wrapped; others, such as
            // OperationCanceledException, pass through unchanged.
            throw new WelvarexException(FmpxConnectionErrors.Translate(ex, host, port), ex);
        }
    }

    // Changes the account's password. The stored token is forgotten and, without a one-time code,
    // the account signs in again with the new password.
    public async Task<(FmpxPasswordResult Result, bool SignedInAgain)> ChangePasswordAsync(
        Guid accountId,
        string currentPassword,
        string newPassword,
        string? otpCode,
        CancellationToken cancellationToken)
    {
        var client = await GetClientAsync(accountId, cancellationToken).ConfigureAwait(false);
        // The indexer throws KeyNotFoundException if no entry exists for this id.
        var entry = _entries[accountId];

        // The other sessions close themselves with reason "password_changed" when the server
        // finishes the change; the notice must not sign them back in afterwards.
        entry.PasswordChanging = true;
        try
        {
            var result = await client.ChangePasswordAsync(currentPassword, newPassword, otpCode, cancellationToken)
                .ConfigureAwait(false);
            if (result.Status != FmpxChangePasswordStatus.Ok)
            {
                return (result, false);
            }

            // On success the old client is disposed and the stored token removed, so the next
            // sign-in must use the new password.
            await DisconnectAsync(accountId).ConfigureAwait(false);
            var account = await _accounts.GetByIdAsync(accountId, CancellationToken.None).ConfigureAwait(false)
                ?? throw new WelvarexException("Account not found.");
            await _secrets.RemoveAsync(account.SecretKey).ConfigureAwait(false);

            // The && short-circuits: when a one-time code was supplied, e.g. "123456", no sign-in
            // is attempted and SignedInAgain is false.
            var signedIn = string.IsNullOrWhiteSpace(otpCode) && await TrySignInAsync(account, newPassword, null)
                .ConfigureAwait(false);
            return (result, signedIn);
        }
        finally
        {
            // Cleared in finally so a failed or thrown change never leaves the entry suppressing
            // later session-ended handling.
            entry.PasswordChanging = false;
        }
    }

    public async Task ReconnectAsync(Guid accountId, string password, string? otpCode, CancellationToken cancellationToken)
    {
        var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false)
            ?? throw new WelvarexException("Account not found.");
        var entry = _entries.GetOrAdd(accountId, static _ => new Entry());
        // The wait sits outside the try, so a cancelled wait never releases a gate it did not
        // take.
        await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            await SignInAsync(account, entry, password, otpCode, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    // Whether a typed password signs the account in again after its password was changed.
    private async Task<bool> TrySignInAsync(Account account, string password, string? otpCode)
    {
        try
        {
            // CancellationToken.None is used so the follow-up sign-in is not tied to the caller's
            // token.
            await ReconnectAsync(account.Id, password, otpCode, CancellationToken.None).ConfigureAwait(false);
            return true;
        }
        catch (Exception ex) when (ex is WelvarexException or System.IO.IOException or TimeoutException)
        {
            // Only these three exception types become false; any other exception propagates to
            // ChangePasswordAsync's caller.
            _logger.LogWarning("Signing in again after the password change failed for {Account} ({Error})",
                account.Id, ex.GetType().Name);
            return false;
        }
    }

    private async Task SignInAsync(
        Account account, Entry entry, string? password, string? otpCode, CancellationToken cancellationToken)
    {
        // OpenAsync already disposes its stream on handshake failure; from here on this method
        // owns the returned client until it is attached.
        var client = await OpenAsync(account.FmpxHost, account.FmpxPort, cancellationToken).ConfigureAwait(false);
        var attached = false;
        try
        {
            var authOk = await client.LoginWithPasswordAsync(account.UserName, password, otpCode, cancellationToken)
                .ConfigureAwait(false);
            // An empty permission list is accepted; a non-empty one must contain "mail". For
            // example, ["mail","calendar"] passes, while ["calendar"] throws.
            if (authOk.Permissions.Count > 0 && !authOk.Permissions.Contains("mail"))
            {
                throw new WelvarexException("The server did not grant mail access to this account.");
            }
            // StoreTokenAsync throws when the server sent no refresh token, which leaves attached
            // false, so the finally disposes the new client.
            await StoreTokenAsync(account, authOk.RefreshToken, cancellationToken).ConfigureAwait(false);

            var previous = entry.Client;
            if (previous is not null)
            {
                // The field is cleared before the old client is disposed, so the Closed handler's
                // ReferenceEquals check no longer matches it and the handler leaves the field
                // alone.
                entry.Client = null;
                await previous.DisposeAsync().ConfigureAwait(false);
            }
            Attach(account.Id, entry, client, account);
            entry.Client = client;
            attached = true;
            Signal?.Invoke(account.Id, FmpxSignal.SignedIn);
        }
        finally
        {
            // Covers every failure before attachment: a rejected login, missing mail permission, a
            // missing token or a failed dispose of the previous client.
            if (!attached)
            {
                await client.DisposeAsync().ConfigureAwait(false);
            }
        }
    }

    public async Task DisconnectAsync(Guid accountId, bool deselect = false)
    {
        if (!_entries.TryGetValue(accountId, out var entry))
        {
            return;
        }
        // Waits without a token, so disconnecting cannot be cancelled and queues behind any
        // sign-in or renewal holding the gate.
        await entry.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            var client = entry.Client;
            entry.Client = null;
            if (client is not null)
            {
                if (deselect)
                {
                    // The deselect runs before disposal, so it only applies to a live client.
                    await client.DeselectAsync(CancellationToken.None).ConfigureAwait(false);
                }
                await client.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    private void Attach(Guid accountId, Entry entry, FmpxClient client, Account account)
    {
        // Each handler captures accountId and entry, so events from this client are reported under
        // the account it was attached to.
        client.MailNew += _ => Signal?.Invoke(accountId, FmpxSignal.MailArrived);
        client.LoginApprovalRequested += approval => LoginApprovalRequested?.Invoke(accountId, approval);
        client.Closed += _ =>
        {
            // The identity check stops a replaced client's late Closed event from clearing its
            // successor.
            if (ReferenceEquals(entry.Client, client))
            {
                entry.Client = null;
            }
            Signal?.Invoke(accountId, FmpxSignal.Disconnected);
        };
        client.Goodbye += () => _ = client.DisposeAsync().AsTask();

        // Renewal runs on the thread pool and its task is discarded; RenewAsync catches every
        // error except cancellation itself.
        client.ReauthRequired += () => _ = Task.Run(() => RenewAsync(account, entry, client));

        // While this device changes the password the session just ends. Otherwise a revoked session,
        // a password changed elsewhere or a removed device is treated like a rejected sign-in.
        client.SessionEnded += (notice, revoked) => _ = Task.Run(async () =>
        {
            // Read from a thread-pool task, which is why the field is volatile.
            if (entry.PasswordChanging)
            {
                await client.DisposeAsync().ConfigureAwait(false);
                return;
            }
            _logger.LogWarning("FMPX session for {Account} ended ({Kind}): {Reason}",
                accountId, revoked ? "revoked" : "expired", notice.Reason);
            // For example, revoked=false with reason "password_changed" is treated as a rejection,
            // while revoked=false with any unlisted reason only disposes the client.
            if (revoked
                || notice.Reason is "password_changed" or "device_revoked" or "device_removed")
            {
                await HandleRejectedAsync(account, notice.Reason).ConfigureAwait(false);
            }
            await client.DisposeAsync().ConfigureAwait(false);
        });
    }

    private async Task RenewAsync(Account account, Entry entry, FmpxClient client)
    {
        await entry.Gate.WaitAsync().ConfigureAwait(false);
        try
        {
            // Skips renewal when the client has already closed or has been replaced since the
            // event fired.
            if (client.IsClosed || !ReferenceEquals(entry.Client, client))
            {
                return;
            }
            var token = await _secrets.GetAsync(account.SecretKey).ConfigureAwait(false);
            // Without a stored token the method returns without renewing and keeps the client as
            // it is.
            if (string.IsNullOrEmpty(token))
            {
                return;
            }
            var result = await client.RenewAsync(token, CancellationToken.None).ConfigureAwait(false);
            await StoreTokenAsync(account, result.RefreshToken, CancellationToken.None).ConfigureAwait(false);
        }
        catch (FmpxRemoteException ex) when (ex.Code == FmpxErrorCode.Unauthenticated)
        {
            // An Unauthenticated reply is handled like a revoked session: the token is forgotten,
            // LoginRequired is raised and the client is closed.
            await HandleRejectedAsync(account, ex.Reason).ConfigureAwait(false);
            await client.DisposeAsync().ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _logger.LogWarning("Session renewal for {Account} failed ({Error}); reconnecting",
                account.Id, ex.GetType().Name);
            // Any other failure just disposes the client; cancellation escapes to the discarded
            // task.
            await client.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            entry.Gate.Release();
        }
    }

    // The new token replaces the old one; without a new token the stored one is forgotten and the
    // user has to sign in again.
    private async Task StoreTokenAsync(Account account, string? newToken, CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(newToken))
        {
            // The token is removed even if cancellation was requested, because the cancellation
            // check comes only after this branch.
            await _secrets.RemoveAsync(account.SecretKey).ConfigureAwait(false);
            throw new ReauthenticationRequiredException("The server did not issue a new session token. Sign in again.");
        }
        // Checked immediately before the write, so a cancelled sign-in stores no token.
        cancellationToken.ThrowIfCancellationRequested();
        await _secrets.SetAsync(account.SecretKey, newToken).ConfigureAwait(false);
    }

    private async Task HandleRejectedAsync(Account account, string? reason)
    {
        _logger.LogWarning("FMPX sign-in for {Account} was rejected by the server: {Reason}",
            account.Id, string.IsNullOrEmpty(reason) ? "(no reason)" : reason);
        // Removing the token first means RenewAsync finds none and returns early until the user
        // signs in again.
        await _secrets.RemoveAsync(account.SecretKey).ConfigureAwait(false);
        if (reason is "device_revoked" or "device_removed")
        {
            // Only the two device reasons discard the device identity; the next OpenAsync then
            // uses whatever identity the store supplies after the reset.
            await _identities.ResetAsync(CancellationToken.None).ConfigureAwait(false);
        }
        // The same message goes to all four events; for example, reason "device_removed" gives
        // "This device was disconnected from the account. Sign in again."
        var message = SignInAgainMessage(reason);
        _events.Publish(new ConnectionStatusEvent(account.Id, Core.Enums.ConnectionStatus.AuthFailed, message));
        _events.Publish(new SyncErrorEvent(account.Id, message));
        _events.Publish(new ToastRequestedEvent(Core.Enums.ToastKind.Error, account.Email + ": signed out", message));

        // The raw server reason travels with the message, so the client can put its own words on it.
        _events.Publish(new AccountSessionEndedEvent(account.Id, account.Email, reason ?? string.Empty, message));
        Signal?.Invoke(account.Id, FmpxSignal.LoginRequired);
    }

    /// <summary>
    /// Null or any unlisted reason falls to the last arm, the generic "no longer valid" message.
    /// </summary>
    public static string SignInAgainMessage(string? reason) => reason switch
    {
        "password_changed" => "The password was changed. Sign in again with the new password.",
        "device_revoked" or "device_removed" => "This device was disconnected from the account. Sign in again.",
        "revoked_by_owner" => "The session was ended. Sign in again.",
        _ => "The session is no longer valid. Sign in again.",
    };

    public async ValueTask DisposeAsync()
    {
        // Keys are copied first so the loop reads a fixed list; accounts are disconnected one at a
        // time, each waiting for its gate.
        foreach (var accountId in _entries.Keys.ToArray())
        {
            await DisconnectAsync(accountId).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// Runs the asynchronous disposal on the thread pool and blocks the caller until every account
    /// has been disconnected.
    /// </summary>
    public void Dispose() => Task.Run(() => DisposeAsync().AsTask()).GetAwaiter().GetResult();

    private sealed class Entry
    {
        public FmpxClient? Client { get; set; }
        /// <summary>
        /// A count of one gives a single holder, so sign-in, renewal and disconnect for one account
        /// never overlap.
        /// </summary>
        public SemaphoreSlim Gate { get; } = new(1, 1);
        /// <summary>
        /// Set only while ChangePasswordAsync runs; it makes the SessionEnded handler dispose the
        /// client without treating the end as a rejection.
        /// </summary>
        public volatile bool PasswordChanging;
    }
}
