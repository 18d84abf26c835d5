using System.Text.RegularExpressions;
using Welvarex.Core.DTOs;
using Welvarex.Core.Exceptions;
using Welvarex.Core.Interfaces;

namespace Welvarex.Desktop.ViewModels;

/// <summary>
/// Drives the "create an address" flow: open the proxy's registration service,
/// let the user pick a name, domain, plan and password, then hand off to payment
/// and poll until the address is created.
/// </summary>
public sealed partial class RegistrationViewModel : IAsyncDisposable
{
    public const int MinPasswordLength = 10;

    private readonly IRegistrationService _service;
    private readonly IDialogService _dialogs;

    /// <summary>How often a pending order is asked about.</summary>
    private static readonly TimeSpan PollEvery = TimeSpan.FromSeconds(3);

    private IRegistrationSession? _session;
    private CancellationTokenSource? _poll;
    private readonly CancellationTokenSource _lifetime = new();

    public RegistrationViewModel(IRegistrationService service, IDialogService dialogs,
                                 string host, int port)
    {
        _service = service;
        _dialogs = dialogs;
        Host = host;
        Port = port;
    }

    /// <summary>Raised whenever shown state changes; the view repaints on it.</summary>
    public event Action? Changed;

    public string Host { get; }

    public int Port { get; }

    public RegistrationStep Step { get; private set; } = RegistrationStep.Loading;

    public RegistrationInfo? Info { get; private set; }

    public RegistrationOrder? Order { get; private set; }

    public bool IsBusy { get; private set; }

    public string? Notice { get; private set; }

    public bool IsError { get; private set; }

    /// <summary>Plan picked for the order; defaults to the basic plan when offered.</summary>
    public string PlanType { get; private set; } = "basic";

    /// <summary>Address the service finished with — what the user is handed back.</summary>
    public string? CreatedAddress => Order is { State: RegistrationState.Created } o ? o.Address : null;

    /// <summary>True once the order reached a state that needs another attempt.</summary>
    public bool IsOrderOver => Order is { State: RegistrationState.PaymentFailed or RegistrationState.Expired or RegistrationState.Provisioning or RegistrationState.Failed };

    public IReadOnlyList<RegistrationPlan> Plans =>
        Info?.Plans ?? [];

    // -------- steps ---------------------------------------------------------

    /// <summary>Opens the service and reads what it offers, moving past the loading step.</summary>
    public async Task LoadAsync()
    {
        try
        {
            // ConfigureAwait(true) resumes on the caller's context, so the property sets and
            // Changed that follow run on the UI thread when called from it.
            _session = await _service.OpenAsync(Host, Port, _lifetime.Token).ConfigureAwait(true);
            Info = await _session.InfoAsync(_lifetime.Token).ConfigureAwait(true);

            if (!Info.Enabled || Info.Domains.Count == 0)
                Fail("Registration is not available right now.");
            else
                PlanType = Info.Plans.Any(p => p.Type == "basic") ? "basic" : Info.Plans.FirstOrDefault()?.Type ?? "basic";
        }
        catch (OperationCanceledException)
        {
            // Cancellation comes from _lifetime during disposal. Returning here skips the step
            // change and the Changed event.
            return;
        }
        catch (Exception ex) when (ex is WelvarexException or IOException or System.Net.Sockets.SocketException or TimeoutException)
        {
            Fail(ex.Message);
        }

        Step = RegistrationStep.Details;
        Changed?.Invoke();
    }

    /// <summary>Lets the user change the plan before placing the order.</summary>
    public void SelectPlan(string type)
    {
        PlanType = type;
        Notice = null;
        Changed?.Invoke();
    }

    /// <summary>
    /// Places the order. On success the screen moves to payment and the order is
    /// polled; on a refused request it stays put with the service's own message.
    /// </summary>
    public async Task<bool> SubmitAsync(string username, string domain, string password, string repeat,
                                        string personalEmail)
    {
        // Trimmed and lowercased before matching, so " Alice " is checked and sent as "alice". The
        // regex accepts lowercase only.
        username = username.Trim().ToLowerInvariant();
        personalEmail = personalEmail.Trim();

        // The regex takes one leading and one trailing letter or digit around 1 to 62 middle
        // characters, so 3 to 64 in all ("abc" is the shortest). It alone would accept doubled
        // separators, so ".." and "--" are refused separately.
        if (!UsernameRule().IsMatch(username) || username.Contains("..") || username.Contains("--"))
            return Fail("The name must be 3–64 characters: a-z, 0-9, dot, underscore, hyphen." +
                        " It cannot start or end with a separator, and reserved names are not allowed.");
        if (!PersonalEmailRule().IsMatch(personalEmail))
            return Fail("Enter a valid personal e-mail that is not on our domains. It becomes your backup address.");
        if (password.Length == 0)
            return Fail("Enter a password.");
        if (password.Length < MinPasswordLength)
            return Fail($"The new password must be at least {MinPasswordLength} characters.");
        if (password != repeat)
            return Fail("The two passwords do not match.");

        // Validation runs before this guard, so a repeated submit still shows its notices. Only a
        // valid request is dropped silently while busy or before a session exists.
        if (IsBusy || _session is null)
            return false;

        IsBusy = true;
        Notice = null;
        Changed?.Invoke();

        try
        {
            var request = new RegistrationRequest(username, domain, password, personalEmail, PlanType);
            var order = await _session.StartAsync(request, _lifetime.Token).ConfigureAwait(true);

            // A refused order is not stored, so Step stays on details and polling does not start.
            if (!order.Ok)
                return Fail(order.Message);

            Order = order;
            Step = RegistrationStep.Payment;
            StartPolling();
            return true;
        }
        catch (Exception ex) when (ex is WelvarexException or IOException or System.Net.Sockets.SocketException or TimeoutException)
        {
            return Fail(ex.Message);
        }
        finally
        {
            // Runs on every path, even after Fail has raised Changed, so the view also sees IsBusy
            // cleared.
            IsBusy = false;
            Changed?.Invoke();
        }
    }

    /// <summary>Opens the payment page in the browser. No-op with no URL.</summary>
    public void OpenPayment()
    {
        if (Order?.PaymentUrl is not { Length: > 0 } url)
            return;

        // Only follow ordinary web links; the service should give https, but a
        // crafted one must still never become an arbitrary program to run.
        if (!Uri.TryCreate(Order.PaymentUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
            return;

        _dialogs.OpenExternal(uri.AbsoluteUri);
    }

    /// <summary>Back to the details step, e.g. after a failed payment.</summary>
    public void StartOver()
    {
        StopPolling();
        Order = null;
        Notice = null;
        Step = RegistrationStep.Details;
        Changed?.Invoke();
    }

    // -------- polling -------------------------------------------------------

    private void StartPolling()
    {
        StopPolling();
        // Linked to _lifetime, so disposing the view model also cancels the poll. StopPolling
        // above has already cancelled any previous source.
        var cts = CancellationTokenSource.CreateLinkedTokenSource(_lifetime.Token);
        _poll = cts;
        _ = PollAsync(cts.Token);
    }

    /// <summary>
    /// Asks about the order every <see cref="PollEvery"/> until it is created or over. A network
    /// failure only shows a notice; the next round tries again.
    /// </summary>
    private async Task PollAsync(CancellationToken cancellationToken)
    {
        if (Order is not { } placed || _session is not { } session) return;
        try
        {
            while (!IsOrderOver && CreatedAddress is null)
            {
                await Task.Delay(PollEvery, cancellationToken).ConfigureAwait(true);
                try
                {
                    var status = await session.StatusAsync(placed.RegistrationId, cancellationToken).ConfigureAwait(true);
                    // A refusal such as a rate limit is told but keeps the order as it was.
                    if (status.Problem == RegistrationProblem.None)
                    {
                        Order = status;
                        Notice = null;
                        IsError = false;
                    }
                    else
                    {
                        Notice = status.Message;
                        IsError = true;
                    }
                }
                catch (Exception ex) when (ex is WelvarexException or IOException or System.Net.Sockets.SocketException or TimeoutException)
                {
                    Notice = "Could not reach the server. Trying again…";
                    IsError = true;
                }
                Step = RegistrationStep.Payment;
                Changed?.Invoke();
            }
        }
        catch (OperationCanceledException)
        {
            // StartOver, a new order or disposal stopped the poll.
        }
    }

    private void StopPolling()
    {
        // Cancel comes before Dispose so a running poll observes the cancellation.
        _poll?.Cancel();
        _poll?.Dispose();
        _poll = null;
    }

    // -------- failure -------------------------------------------------------

    private bool Fail(string message)
    {
        // Returns false so validation and callers can write "return Fail(...)".
        Notice = message;
        IsError = true;
        Changed?.Invoke();
        return false;
    }

    // -------- dispose -------------------------------------------------------

    public async ValueTask DisposeAsync()
    {
        // Cancelling first stops in-flight calls and the linked poll before the session they use
        // is disposed.
        _lifetime.Cancel();
        StopPolling();

        if (_session is not null)
        {
            await _session.DisposeAsync().ConfigureAwait(false);
            _session = null;
        }

        _lifetime.Dispose();
    }

    /// <summary>
    /// Service rules: 3–64 chars, lowercase letters, digits, dot, underscore,
    /// hyphen — and it must not start or end with a separator.
    /// </summary>
    [GeneratedRegex("^[a-z0-9][a-z0-9._-]{1,62}[a-z0-9]$")]
    private static partial Regex UsernameRule();

    /// <summary>
    /// A plausible address. The service is the authority and rejects a personal
    /// e-mail that sits on its own domains; this only stops an obviously empty
    /// or malformed value from leaving the machine.
    /// </summary>
    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex PersonalEmailRule();
}
