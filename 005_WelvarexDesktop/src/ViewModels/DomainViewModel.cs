using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.Interfaces;
using Welvarex.Desktop.Controls;
using Microsoft.Extensions.Logging;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Keeps each FMPX account's domain state (days to expiry, renewal, mailbox block) in memory while
/// the application runs, and exposes the single alert that is worth a banner. Other accounts'
/// states wait inside it until their own account is shown.
/// </summary>
public sealed class DomainViewModel : IDisposable
{
    /// <summary>How often a running application re-checks (a day stays the shortest unit shown).</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>After a failed check, ask again at this rate until it succeeds.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

    private readonly IAccountRepository _accounts;
    private readonly IDomainService _domains;
    private readonly IDialogService _dialogs;
    private readonly IEventBus _events;
    private readonly ILogger<DomainViewModel> _logger;
    private readonly Dictionary<Guid, DomainAlert> _alerts = new();
    private readonly Dictionary<Guid, DateTime> _dismissed = new();
    /// <summary>
    /// With a single permit, a second check never runs beside the first.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private IDisposable? _subscription;
    private System.Threading.Timer? _timer;

    public DomainViewModel(IAccountRepository accounts, IDomainService domains, IDialogService dialogs,
        IEventBus events, ILogger<DomainViewModel> logger)
    {
        _logger = logger;
        _accounts = accounts;
        _domains = domains;
        _dialogs = dialogs;
        _events = events;
    }

    /// <summary>Raised on the UI thread after an account's alert appears, changes or goes away.</summary>
    public event Action? Changed;

    /// <summary>Highest-priority alert: a blocked or expired mailbox first, then the next-closest
    /// expiry. An expiry warning dismissed today stays out until midnight.</summary>
    public DomainAlert? Top { get { lock (_alerts) return _alerts.Values
        .Where(a => a.Kind != DomainAlertKind.Expiring || !_dismissed.TryGetValue(a.Account.Id, out var d) || d != DateTime.Today)
        .OrderByDescending(a => a.Kind).ThenBy(a => a.Status.DaysLeft)
        .FirstOrDefault(); } }

    /// <summary>
    /// Counts every cached alert, dismissed ones included; three alerts give 2.
    /// </summary>
    public int OthersCount { get { lock (_alerts) return Math.Max(0, _alerts.Count - 1); } }

    /// <summary>The cached states (used by the account settings page to show the domain's status for
    /// its own account without asking the server again).</summary>
    public IReadOnlyList<DomainAlert> All { get { lock (_alerts) return _alerts.Values.ToList(); } }

    /// <summary>Starts the automatic part: check after start-up, then on the timer and whenever the
    /// account list changes. Fire-and-forget per check; see <see cref="RefreshAsync"/>.</summary>
    public void StartAutomaticChecks(TimeSpan? firstDelay = null)
    {
        // ??= makes repeated calls keep one subscription and one timer.
        _subscription ??= _events.Subscribe<AccountsChangedEvent>(changed => _ = RefreshAsync());
        // By default the first check runs 15 seconds after start, then every CheckInterval.
        _timer ??= new System.Threading.Timer(_ => _ = RefreshAsync(), null,
            firstDelay ?? TimeSpan.FromSeconds(15), CheckInterval);
    }

    /// <summary>Checks every FMPX account once if no check is already running (the timer and the
    /// event bus may ask again right away).</summary>
    public async Task RefreshAsync()
    {
        // A zero timeout skips the request while a check is running instead of queuing it, so the
        // check that follows a renewal can be dropped.
        if (!await _gate.WaitAsync(0).ConfigureAwait(false)) return;
        try
        {
            // From here on, continuations run on the thread pool, which is why Changed is posted
            // back through Raise.
            var accounts = (await _accounts.GetAllAsync().ConfigureAwait(false))
                .Where(a => a.Protocol == AccountProtocol.Fmpx).ToList();
            _logger.LogInformation("Domain check for {Count} FMPX account(s)", accounts.Count);
            var failed = false;
            var changed = false;
            // Alerts for accounts that are gone or no longer FMPX are dropped. ToList snapshots
            // the keys before the dictionary is modified.
            lock (_alerts)
            {
                foreach (var gone in _alerts.Keys.Where(id => accounts.All(a => a.Id != id)).ToList())
                {
                    _alerts.Remove(gone);
                    changed = true;
                }
            }
            foreach (var account in accounts)
            {
                DomainStatus? status = null;
                try
                {
                    status = await _domains.GetStatusAsync(account.Id).ConfigureAwait(false);
                    if (status == null)
                        _logger.LogInformation("Domain check for {Account}: the server gave no domain information (older server?)",
                            account.Email);
                    else _logger.LogInformation(
                        "Domain check for {Account}: {Domain} found={Found} state={State} daysLeft={Days} expires={Expires} blocked={Blocked} renewable={Renewable}",
                        account.Email, status.Domain, status.Found, status.State, status.DaysLeft,
                        status.ExpiresAt, status.MailboxBlocked, status.Renewable);
                    // Changes are collected across accounts so Changed fires at most once per
                    // pass.
                    lock (_alerts) changed |= Apply(account, status);
                }
                // Catch all — this handler is also reached through a fire-and-forget timer callback,
                // where an escaped exception would go unobserved.
                catch (Exception e) when (e is not OperationCanceledException)
                {
                    // The server is unreachable or predates domain support: keep whatever is shown,
                    // and try again sooner than the full interval.
                    _logger.LogWarning("Domain check for {Account} failed ({Error}: {Message})",
                        account.Email, e.GetType().Name, e.Message);
                    failed = true;
                }
            }
            // A single failed account brings the next pass forward to RetryInterval. The period
            // stays CheckInterval, so after a successful retry the next check comes six hours
            // later.
            if (failed) _timer?.Change(RetryInterval, CheckInterval);
            if (changed) Raise();
        }
        finally {
            _gate.Release(); }
    }

    private bool Apply(Account account, DomainStatus? status)
    {
        _alerts.TryGetValue(account.Id, out var previous);
        // No status, or a status needing no attention, clears the alert; this counts as a change
        // only if an alert existed.
        if (status is null || !status.NeedsAttention)
            return _alerts.Remove(account.Id);
        // Blocked outranks Expired, which outranks Expiring.
        var kind = status.MailboxBlocked ? DomainAlertKind.Blocked
                 : status.Expired ? DomainAlertKind.Expired : DomainAlertKind.Expiring;
        var alert = new DomainAlert(account, status, kind);
        _alerts[account.Id] = alert;
        // If the kind and status are unchanged, no change is reported for this account.
        return previous is null || previous.Kind != alert.Kind || previous.Status != alert.Status;
    }

    private void Raise() => Ui.Post(() => Changed?.Invoke());

    /// <summary>Hides a warning about a soon-to-expire domain for today; an expired domain or a block cannot be dismissed.</summary>
    public void Dismiss(DomainAlert alert)
    {
        if (alert.Kind != DomainAlertKind.Expiring) return;
        // Only the local date is stored, and Top compares it with DateTime.Today, so the dismissal
        // lapses at midnight. It applies to the account, not to one alert.
        _dismissed[alert.Account.Id] = DateTime.Today;
        Raise();
    }

    /// <summary>Opens the renewal dialog, then checks again.</summary>
    public async Task RenewAsync(DomainAlert alert)
    {
        // Resumes on the caller's context after the dialog closes, then checks again.
        await _dialogs.ShowDomainRenewAsync(alert.Account).ConfigureAwait(true);
        await RefreshAsync().ConfigureAwait(true);
    }

    public void Dispose()
    {
        _timer?.Dispose();
        _subscription?.Dispose();
    }
}

/// <summary>What to do about a domain's state, in the priority order the banner uses.</summary>
public sealed record DomainAlert(Account Account, DomainStatus Status, DomainAlertKind Kind)
{
    /// <summary>The banner text for the account the user is looking at (all times shown locally).</summary>
    public string Text => Kind switch
    {
        DomainAlertKind.Expired when Status.ExpiresAt is { } expired =>
            $"The domain {Status.Domain} expired {DaysText(Math.Abs(Status.DaysLeft), true)} ({expired.LocalDateTime.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}).",
        DomainAlertKind.Expired => $"The domain {Status.Domain} has expired.",
        DomainAlertKind.Blocked =>
            string.IsNullOrWhiteSpace(Status.BlockReason)
                ? $"The mailbox {Account.Email} is blocked. Sending mail is unavailable."
                : $"The mailbox {Account.Email} is blocked: {Status.BlockReason} Sending mail is unavailable.",
        DomainAlertKind.Expiring when Status.ExpiresAt is { } expiring =>
            $"The domain {Status.Domain} expires {(Status.DaysLeft <= 0 ? "today" : "in " + DaysText(Status.DaysLeft, false))} ({expiring.LocalDateTime.ToString("d", System.Globalization.CultureInfo.CurrentCulture)}).",
        _ => $"The domain {Status.Domain} expires soon.",
    };

    /// <summary>The renewal button label, or null when there is nothing to renew.</summary>
    public string? RenewText => Kind == DomainAlertKind.Blocked || !Status.CanRenew ? null
        : string.IsNullOrEmpty(Status.PriceText) ? "Renew" : "Renew for " + Status.PriceText;

    /// <summary>
    /// Takes a non-negative count. Text passes Math.Abs for expired domains, so DaysLeft -3 reads
    /// "3 days ago".
    /// </summary>
    private static string DaysText(int days, bool past) => days switch
    {
        0 => past ? "today" : "today",
        1 => past ? "1 day ago" : "1 day",
        _ => past ? $"{days} days ago" : $"{days} days",
    };
}
