using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Gates composing on the premium entitlement, asked of the server per account and
/// kept for a short while. A <c>false</c> answer is never cached, so a subscription
/// that activates while the editor is open is noticed at once.
/// </summary>
public sealed class PremiumComposeAccess : IComposeAccess
{
    /// <summary>How long a granted check stays good.</summary>
    private static readonly TimeSpan GrantTtl = TimeSpan.FromMinutes(5);

    private readonly IPremiumService _premium;
    private readonly TimeProvider _time;
    /// <summary>
    /// Entries leave only through Invalidate; an expired one stays until it is overwritten.
    /// </summary>
    private readonly Dictionary<Guid, DateTimeOffset> _granted = [];

    public PremiumComposeAccess(IPremiumService premium, TimeProvider? time = null)
    {
        _premium = premium;
        _time = time ?? TimeProvider.System;
    }

    public async Task<ComposeAccessResult> CheckAsync(Account account, CancellationToken cancellationToken)
    {
        // Non-FMPX accounts are granted without asking the server.
        if (account.Protocol != AccountProtocol.Fmpx)
        {
            return new ComposeAccessResult.Granted();
        }
        // Checks may run concurrently, and the lock cannot span the await, so it is taken twice.
        lock (_granted)
        {
            if (_granted.TryGetValue(account.Id, out var until) && until > _time.GetUtcNow())
            {
                return new ComposeAccessResult.Granted();
            }
        }
        // The server is asked outside the lock, so concurrent checks may each query it; the last
        // grant written wins.
        var status = await _premium.GetStatusAsync(account.Id, refresh: false, cancellationToken).ConfigureAwait(false);
        if (!status.Active)
        {
            return new ComposeAccessResult.PremiumRequired();
        }
        lock (_granted)
        {
            // The expiry counts from when the answer arrived, not from when the check started.
            _granted[account.Id] = _time.GetUtcNow() + GrantTtl;
        }
        return new ComposeAccessResult.Granted();
    }

    /// <summary>Forgets the cached grant, so the next compose asks the server again.</summary>
    public void Invalidate(Guid accountId)
    {
        lock (_granted)
        {
            _granted.Remove(accountId);
        }
    }
}
