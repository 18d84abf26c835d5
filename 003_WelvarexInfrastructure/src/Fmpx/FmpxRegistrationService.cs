using Welvarex.Core.DTOs;
using Welvarex.Core.Interfaces;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// Switchboard-hosted account registration: opens a dedicated FMPX connection per attempt
/// and maps the switchboard's replies to the outcomes the registration form consumes.
/// </summary>
public sealed class FmpxRegistrationService : IRegistrationService
{
    private readonly FmpxSessionManager _sessions;

    /// <summary>
    /// Creates the service over the shared FMPX session manager.
    /// </summary>
    /// <param name="sessions">The session manager used to establish the switchboard connection.</param>
    public FmpxRegistrationService(FmpxSessionManager sessions)
    {
        _sessions = sessions;
    }

    /// <inheritdoc cref="IRegistrationService.OpenAsync"/>
    public async Task<IRegistrationSession> OpenAsync(string host, int port, CancellationToken cancellationToken)
    {
        // Each registration attempt gets its own connection; the Session takes ownership and
        // closes it in DisposeAsync, so callers must dispose the session.
        var client = await _sessions.OpenAsync(host, port, cancellationToken).ConfigureAwait(false);
        return new Session(client);
    }

    /// <summary>
    /// One switchboard connection held for the duration of a registration attempt; owns the
    /// FMPX client and tears it down on disposal.
    /// </summary>
    /// <param name="client">The established switchboard connection.</param>
    private sealed class Session(FmpxClient client) : IRegistrationSession
    {
        /// <inheritdoc cref="IRegistrationSession.InfoAsync"/>
        public async Task<RegistrationInfo> InfoAsync(CancellationToken cancellationToken)
        {
            // Only availability codes are absorbed here; any other remote error and any non-remote
            // exception reach the caller.
            try
            {
                var info = await client.RegisterInfoAsync(cancellationToken).ConfigureAwait(false);
                return new RegistrationInfo(
                    info.Enabled,
                    info.Domains,
                    info.Plans.Select(p => new RegistrationPlan(p.Type, p.AmountMinor, p.Currency, p.Period)).ToList());
            }
            catch (FmpxRemoteException e) when (e.Code is FmpxErrorCode.Unavailable or FmpxErrorCode.Internal or FmpxErrorCode.Unsupported)
            {
                // Reads as "not open here" either way — the form keeps registration disabled
                // rather than failing the whole login dialog over an availability question.
                return new RegistrationInfo(false, [], []);
            }
        }

        /// <inheritdoc cref="IRegistrationSession.StartAsync"/>
        public async Task<RegistrationOrder> StartAsync(RegistrationRequest request, CancellationToken cancellationToken)
        {
            try
            {
                var result = await client.RegisterStartAsync(request, cancellationToken).ConfigureAwait(false);
                return Map(result);
            }
            catch (FmpxRemoteException ex)
            {
                // Start turns every remote error into a failed order, so a submission always ends
                // in an outcome the form can describe.
                return Refused(ex);
            }
        }

        /// <inheritdoc cref="IRegistrationSession.StatusAsync"/>
        public async Task<RegistrationOrder> StatusAsync(string registrationId, CancellationToken cancellationToken)
        {
            try
            {
                var result = await client.RegisterStatusAsync(registrationId, cancellationToken).ConfigureAwait(false);
                return Map(result);
            }
            catch (FmpxRemoteException ex) when (ex.Code is FmpxErrorCode.RateLimited or FmpxErrorCode.Blocked)
            {
                // Unlike Start, Status converts only rate-limit and block errors; every other
                // remote error propagates to the caller.
                return Refused(ex);
            }
        }

        /// <inheritdoc cref="IRegistrationSession.DisposeAsync"/>
        public ValueTask DisposeAsync() => client.DisposeAsync();

        /// <summary>
        /// Turns a protocol-level refusal into a registration outcome the UI can describe
        /// without inspecting exception types.
        /// </summary>
        /// <param name="ex">The remote failure reported by the switchboard.</param>
        /// <returns>The failed order carrying a user-facing message and, where relevant, the retry delay.</returns>
        private static RegistrationOrder Refused(FmpxRemoteException ex)
        {
            // The delay reaches the order only on the Busy branch and on the rate_limited reason;
            // the Unavailable branch drops it.
            var retry = ex.RetryAfter;

            // The error code is checked before the reason text, so Reason is consulted only for
            // codes not listed here.
            return ex.Code switch
            {
                FmpxErrorCode.RateLimited or FmpxErrorCode.Blocked => Failure(RegistrationProblem.Busy, WaitText(retry), retry),
                FmpxErrorCode.Unsupported or FmpxErrorCode.Internal or FmpxErrorCode.Unavailable =>
                    Failure(RegistrationProblem.Unavailable, "The service is temporarily unavailable. Try again later."),
                _ => FromReason(ex.Reason, retry),
            };
        }

        /// <summary>
        /// Translates a wire registration result into the form state the UI consumes.
        /// </summary>
        /// <param name="r">The decoded switchboard reply.</param>
        /// <returns>The registration order to surface to the caller.</returns>
        private static RegistrationOrder Map(FmpxRegisterResult r)
        {
            // State matching is exact and case-sensitive. An empty or unrecognised state falls
            // back on Ok: accepted reads as Pending, refused as Unknown.
            var state = r.State switch
            {
                "pending" => RegistrationState.Pending,
                "activating" => RegistrationState.Activating,
                "activated" => RegistrationState.Activated,
                "expired" => RegistrationState.Expired,
                "cancelled" => RegistrationState.Cancelled,
                "failed" => RegistrationState.Failed,
                "unknown" => RegistrationState.Unknown,
                _ => r.Ok ? RegistrationState.Pending : RegistrationState.Unknown,
            };

            // An accepted reply that names neither a state nor a registration counts as done.
            if (r.Ok && r.State.Length == 0 && r.RegistrationId.Length == 0)
            {
                // This overrides the Pending fallback chosen above for an empty state.
                state = RegistrationState.Activated;
            }

            // Zero or negative seconds mean no suggested wait; the wait text then says "later"
            // instead of giving a time.
            var retry = r.RetryAfterSeconds > 0 ? TimeSpan.FromSeconds(r.RetryAfterSeconds) : (TimeSpan?)null;

            var order = new RegistrationOrder(
                Ok: r.Ok,
                Problem: RegistrationProblem.None,
                Message: string.Empty,
                RetryAfter: retry,
                RegistrationId: r.RegistrationId,
                Address: r.Address,
                PaymentUrl: r.PaymentUrl,
                AmountMinor: r.AmountMinor,
                Currency: r.Currency,
                ExpiresAt: r.ExpiresUnix > 0 ? DateTimeOffset.FromUnixTimeSeconds(r.ExpiresUnix) : null,
                State: state,
                Reason: r.Reason);

            // A refusal that arrived as an ordinary reply body, not as an FMPX error: still
            // describe it with the same wording the typed-error path uses.
            if (!r.Ok && r.Reason.Length > 0 && r.State.Length == 0)
            {
                // Only Problem and Message are taken from the description; Succeeded stays false,
                // and the reply's id, address, retry and Reason are kept.
                var described = FromReason(r.Reason, retry);
                return order with { Problem = described.Problem, Message = described.Message };
            }

            return order;
        }

        /// <summary>
        /// Maps a typed refusal reason to form guidance. Password-policy reasons share one
        /// branch because they carry an identical field-level treatment.
        /// </summary>
        /// <param name="reason">The server's lower-case reason string.</param>
        /// <param name="retry">The suggested wait when the reason is rate-limit related.</param>
        /// <returns>The failed order describing the refusal to the user.</returns>
        private static RegistrationOrder FromReason(string reason, TimeSpan? retry)
        {
            // Before the policy lookup, "too_common" is described as "breached_or_common"; the
            // order's Reason still carries the original string. Unlisted reasons, including an
            // empty one, get the generic message.
            return reason switch
            {
                "registration_disabled" => Failure(RegistrationProblem.Disabled, "Registration is not available right now.", reason: reason),
                "rate_limited" => Failure(RegistrationProblem.Busy, WaitText(retry), retry, reason),
                "invalid_username" => Failure(RegistrationProblem.Username, "The name must be 3–64 characters: a-z, 0-9, dot, underscore, hyphen. It cannot start or end with a separator, and reserved names are not allowed.", reason: reason),
                "invalid_domain" => Failure(RegistrationProblem.Username, "This domain is not available for registration.", reason: reason),
                "invalid_personal_email" => Failure(RegistrationProblem.Contact, "Enter a valid personal e-mail that is not on our domains. It becomes your backup address.", reason: reason),
                "invalid_activation_type" => Failure(RegistrationProblem.Plan, "Choose a plan.", reason: reason),
                "username_taken" => Failure(RegistrationProblem.Username, "This name is taken, or someone else is paying for it right now. Choose another one.", reason: reason),
                "payment_unavailable" => Failure(RegistrationProblem.Unavailable, "Payment is temporarily unavailable. Try again later.", reason: reason),
                var _ when PasswordReasons.Contains(reason) =>
                    Failure(RegistrationProblem.Password, FmpxSecurityService.DescribePolicy(reason == "too_common" ? "breached_or_common" : reason), reason: reason),
                _ => Failure(RegistrationProblem.Unavailable, "The request was not accepted. Check the details and try again.", reason: reason),
            };
        }

        /// <summary>
        /// Ordinal comparison: a reason must arrive in exact lower case to get password guidance.
        /// </summary>
        private static readonly HashSet<string> PasswordReasons = new(StringComparer.Ordinal)
        {
            "too_short", "too_long", "too_common", "breached_or_common", "insufficient_variety",
            "contains_login", "invalid_encoding", "invalid_characters",
        };

        /// <summary>
        /// Once the wait reaches one minute it is shown in minutes rounded up: 90 s is 1.5 min,
        /// shown as "2 min", while 45 s stays "45 s".
        /// </summary>
        private static string WaitText(TimeSpan? wait) => wait is { } w
            ? "Too many attempts. Try again in " +
              (w.TotalMinutes >= 1 ? $"{Math.Ceiling(w.TotalMinutes):0} min" : $"{Math.Ceiling(w.TotalSeconds):0} s") + "."
            : "Too many attempts. Try again later.";

        /// <summary>
        /// Every failure carries State Unknown and empty order fields; Retry is set only when a
        /// caller passes one.
        /// </summary>
        private static RegistrationOrder Failure(RegistrationProblem problem, string message, TimeSpan? retry = null, string reason = "") => new(
            Ok: false,
            Problem: problem,
            Message: message,
            RetryAfter: retry,
            RegistrationId: string.Empty,
            Address: string.Empty,
            PaymentUrl: string.Empty,
            AmountMinor: 0,
            Currency: string.Empty,
            ExpiresAt: null,
            State: RegistrationState.Unknown,
            Reason: reason);
    }
}
