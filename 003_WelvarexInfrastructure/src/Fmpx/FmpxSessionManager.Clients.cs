using Welvarex.Core.Exceptions;

namespace Welvarex.Infrastructure.Fmpx;

public sealed partial class FmpxSessionManager
{
    /// <summary>
    /// The account's live client, or a new one signed in with the stored refresh token. Without a
    /// token, or when the server refuses it, the user has to sign in again.
    /// </summary>
    public async Task<FmpxClient> GetClientAsync(Guid accountId, CancellationToken cancellationToken)
    {
        var entry = _entries.GetOrAdd(accountId, static _ => new Entry());
        if (entry.Client is { IsClosed: false } live)
            return live;

        await entry.Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Another caller may have connected while this one waited for the gate.
            if (entry.Client is { IsClosed: false } current)
                return current;

            var account = await _accounts.GetByIdAsync(accountId, cancellationToken).ConfigureAwait(false)
                ?? throw new WelvarexException("Account not found.");
            var token = await _secrets.GetAsync(account.SecretKey).ConfigureAwait(false);
            if (string.IsNullOrEmpty(token))
                throw new ReauthenticationRequiredException(SignInAgainMessage(null));

            var client = await OpenAsync(account.FmpxHost, account.FmpxPort, cancellationToken).ConfigureAwait(false);
            var attached = false;
            try
            {
                var authOk = await client.LoginWithRefreshAsync(token, cancellationToken).ConfigureAwait(false);
                // The server issues a new token with every sign-in; the old one may no longer work.
                await StoreTokenAsync(account, authOk.RefreshToken, cancellationToken).ConfigureAwait(false);
                Attach(account.Id, entry, client, account);
                entry.Client = client;
                attached = true;
                return client;
            }
            catch (FmpxRemoteException ex) when (ex.Code == FmpxErrorCode.Unauthenticated)
            {
                await HandleRejectedAsync(account, ex.Reason).ConfigureAwait(false);
                throw new ReauthenticationRequiredException(SignInAgainMessage(ex.Reason));
            }
            finally
            {
                if (!attached)
                    await client.DisposeAsync().ConfigureAwait(false);
            }
        }
        finally
        {
            entry.Gate.Release();
        }
    }
}
