// Stand-in for the FMPX server (the vendor's own server, which can't be had): the sign-in extras,
// with just the state their flows need: 2FA, password change and recovery, recovery e-mail, login
// approval and registration. Codes a real server would e-mail are printed on the console.
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Welvarex.Infrastructure.Fmpx;

namespace FmpxStandIn;

sealed partial class StandInServer
{
    // The client's plan names: "basic" is paid once, "premium" monthly.
    private static readonly FmpxRegisterPlan[] RegisterPlans = [new("basic", 300, "EUR", "once"), new("premium", 499, "EUR", "monthly")];
    private readonly List<Approval> _approvals = [];
    private readonly Dictionary<string, Registration> _registrations = new();
    private uint _lastApproval;

    private byte[]? Account(Session session, FmpxOpcode opcode, Fields q, byte[] body, List<Push> pushes)
    {
        var user = session.User;
        switch (opcode)
        {
            case FmpxOpcode.Status2Fa:
                return FmpxSecurityMessages.EncodeStatus(new FmpxTwoFactorStatus(user.Totp is not null, user.PendingTotp is not null,
                    (uint)user.RecoveryCodes.Count));
            case FmpxOpcode.Enable2Fa:
                if (user.Totp is not null)
                    throw new Refusal(FmpxErrorCode.Conflict, "already_enabled");
                user.PendingTotp = RandomNumberGenerator.GetBytes(20);
                var secret = Totp.Base32(user.PendingTotp);
                return FmpxSecurityMessages.EncodeEnrollment(new FmpxTwoFactorEnrollment(secret,
                    $"otpauth://totp/Welvarex:{Uri.EscapeDataString(user.Login)}?secret={secret}&issuer=Welvarex"));
            case FmpxOpcode.Confirm2Fa:
                if (user.PendingTotp is null)
                    throw new Refusal(FmpxErrorCode.InvalidArgument, "no_pending_enrollment");
                if (!Totp.Verify(user.PendingTotp, FmpxSecurityMessages.DecodeCodeRequest(body)))
                    return FmpxSecurityMessages.EncodeConfirmed(new FmpxTwoFactorConfirmed(false, []));
                (user.Totp, user.PendingTotp) = (user.PendingTotp, null);
                user.RecoveryCodes = Enumerable.Range(0, 10).Select(_ => $"{Digits(4)}-{Digits(4)}").ToList();
                return FmpxSecurityMessages.EncodeConfirmed(new FmpxTwoFactorConfirmed(true, user.RecoveryCodes.ToList()));
            case FmpxOpcode.Disable2Fa:
                var (code, password) = FmpxSecurityMessages.DecodeDisable(body);
                return Op(user.Totp is null ? "not_enabled" : password != user.Password ? "bad_current"
                    : !SecondFactor(user, code) ? "invalid_code" : null, () => (user.Totp, user.RecoveryCodes) = (null, []));
            case FmpxOpcode.GetRecoveryEmail:
                return FmpxSecurityMessages.EncodeRecoveryEmail(new FmpxRecoveryEmail(Mask(user.RecoveryEmail), user.RecoveryVerified,
                    user.RecoveryChange is { } change && change.Expires > DateTimeOffset.UtcNow));
            case FmpxOpcode.RequestRecoveryEmail:
                return RequestRecoveryEmail(user, q.Str(2).Trim(), q.Str(3).Trim());
            case FmpxOpcode.ConfirmRecoveryEmail:
                var pending = user.RecoveryChange;
                return Op(CheckCode(pending, FmpxSecurityMessages.DecodeCodeRequest(body)), () =>
                    (user.RecoveryEmail, user.RecoveryVerified, user.RecoveryChange) = (pending!.Address, true, null));
            case FmpxOpcode.RemoveRecoveryEmail:
                var (totp, current) = FmpxSecurityMessages.DecodeDisable(body);
                return Op(current != user.Password ? "bad_current" : user.Totp is not null && !SecondFactor(user, totp) ? "invalid_code" : null,
                    () => (user.RecoveryEmail, user.RecoveryVerified) = ("", false));
            case FmpxOpcode.LoginApprovalList:
                return ServerMessages.List(_approvals
                    .Where(a => a.User == user && a.Device != session.Device && !a.Decided && a.ExpiresMs > NowMs)
                    .Select(ServerMessages.LoginApproval));
            case FmpxOpcode.LoginApprovalDecide:
                var approval = _approvals.FirstOrDefault(a => a.User == user && a.Id.ToString() == q.Str(2) && a.ExpiresMs > NowMs);
                return Op(approval is null ? "not_found" : approval.Decided ? "already_decided" : null, () =>
                {
                    approval!.Decided = true;
                    Console.WriteLine($"login approval {approval.Id} for {user.Login}: {(q.Bool(3) ? "approved" : "denied")}");
                    if (!q.Bool(3))
                        RevokeDevice(user, approval.Device, pushes);
                });
            default:
                return null;
        }
    }

    /// <summary>Sign-in requests from a new device, pushed to the account's other devices.</summary>
    private void AskApproval(User user, string device, string deviceName, string platform, string ip, List<Push> pushes)
    {
        var approval = new Approval
        {
            Id = ++_lastApproval, User = user, Device = device, DeviceName = deviceName, Platform = platform, Ip = ip, Code = Digits(6),
        };
        _approvals.Add(approval);
        Console.WriteLine($"login approval {approval.Id} for {user.Login} from {deviceName}: code {approval.Code}");
        foreach (var s in SessionsOf(user).Where(s => s.Device != device))
            pushes.Add(new Push(s.Conn, PushFrame(FmpxOpcode.LoginApprovalPush, ServerMessages.LoginApproval(approval))));
    }

    /// <summary>A denied device loses its key, its tokens and its sessions.</summary>
    private void RevokeDevice(User user, string device, List<Push> pushes)
    {
        user.Devices.Remove(device);
        foreach (var token in _tokens.Values.Where(t => t.User == user && t.Device == device))
            token.Revoked = "device_revoked";
        EndSessions(s => s.User == user && s.Device == device, "revoked_by_owner", pushes);
    }

    private byte[] ChangePassword(User user, byte[] body, List<Push> pushes)
    {
        var (current, next, otp) = FmpxSecurityMessages.DecodeChangePassword(body);
        FmpxPasswordResult Result(FmpxChangePasswordStatus status, string reason = "") => new(status, reason, 0);
        var result = current != user.Password ? Result(FmpxChangePasswordStatus.BadCurrent)
            : user.Totp is not null && !SecondFactor(user, otp) ? Result(FmpxChangePasswordStatus.TwoFactorRequired)
            : PasswordPolicy(next, user.LocalPart, current) is { } reason ? Result(FmpxChangePasswordStatus.PolicyViolation, reason)
            : Result(FmpxChangePasswordStatus.Ok);
        if (result.Status == FmpxChangePasswordStatus.Ok)
            SetPassword(user, next, pushes);
        return FmpxSecurityMessages.EncodePasswordResult(result);
    }

    /// <summary>A new password signs every device out: tokens stop working, live sessions are revoked.</summary>
    private void SetPassword(User user, string password, List<Push> pushes)
    {
        user.Password = password;
        foreach (var token in _tokens.Values.Where(t => t.User == user))
            token.Revoked ??= "password_changed";
        EndSessions(s => s.User == user, "password_changed", pushes);
        Console.WriteLine($"{user.Login}: password changed, every session ended");
    }

    private byte[] RequestRecoveryEmail(User user, string email, string oldCode)
    {
        if (!EmailShape().IsMatch(email) || email.Equals(user.Login, StringComparison.OrdinalIgnoreCase))
            return Op("invalid_email");
        if (user.RecoveryVerified && user.RecoveryEmail.Length > 0)
        {
            // Moving a confirmed address away needs a code sent to that address first.
            if (oldCode.Length == 0)
            {
                user.OldAddressCode = SendCode(user.RecoveryEmail, "code to change the recovery address");
                return Op("old_email_code_required");
            }
            if (CheckCode(user.OldAddressCode, oldCode) is not null)
                return Op("invalid_old_code");
            user.OldAddressCode = null;
        }
        user.RecoveryChange = SendCode(email, "code to confirm this recovery address");
        return Op(null);
    }

    // ---- before sign-in: password recovery and registration ----

    private byte[] BeforeSignIn(FmpxOpcode opcode, Fields q, List<Push> pushes)
    {
        switch (opcode)
        {
            case FmpxOpcode.RecoveryStart:
                // Always ok, so whether the address exists stays unknown.
                if (Find(q.Str(1)) is { RecoveryEmail.Length: > 0 } user)
                    user.PasswordReset = SendCode(user.RecoveryEmail, $"password reset code for {user.Login}");
                return Op(null);
            case FmpxOpcode.RecoveryFinish:
                var target = Find(q.Str(1));
                var refusal = target is null ? "invalid_code"
                    : q.Str(2) == "email" ? CheckCode(target.PasswordReset, q.Str(3)) is { } r ? (r == "no_pending_change" ? "invalid_code" : r) : null
                    : target.Totp is null || !SecondFactor(target, q.Str(3)) ? "invalid_code" : null;
                refusal ??= PasswordPolicy(q.Str(4), target!.LocalPart, target.Password);
                return Op(refusal, () =>
                {
                    target!.PasswordReset = null;
                    SetPassword(target, q.Str(4), pushes);
                });
            case FmpxOpcode.RegisterInfo:
                return ServerMessages.RegisterInfo(true, _domains, RegisterPlans);
            case FmpxOpcode.RegisterStart:
                return ServerMessages.RegisterResult(RegisterStart(q.Str(1), q.Str(2), q.Str(3), q.Str(4).Trim(), q.Str(5)));
            default:
                return ServerMessages.RegisterResult(RegisterStatus(q.Str(1)));
        }
    }

    /// <summary>A valid order waits for a payment that never comes (its payment link is on an unreachable host),
    /// unless a test marks its id paid in the control file.</summary>
    private FmpxRegisterResult RegisterStart(string username, string domain, string password, string personalEmail, string planType)
    {
        var address = $"{username}@{domain}";
        var plan = RegisterPlans.FirstOrDefault(p => p.Type == planType);
        var reason = !UsernameShape().IsMatch(username) || username.Contains("..") || username.Contains("--") ? "invalid_username"
            : !_domains.Contains(domain) ? "invalid_domain"
            : !EmailShape().IsMatch(personalEmail) || _domains.Any(d => personalEmail.EndsWith("@" + d, StringComparison.OrdinalIgnoreCase))
                ? "invalid_personal_email"
            : PasswordPolicy(password, username, null) ?? (plan is null ? "invalid_activation_type"
            : Find(address) is not null || _registrations.Values.Any(r => r.Address == address && r.ExpiresUnix > NowUnix) ? "username_taken"
            : null);
        if (reason is not null)
            return new FmpxRegisterResult(false, reason, 0, "", "", "", 0, "", 0, "");
        var registration = new Registration(Guid.NewGuid().ToString("N"), address, password, personalEmail, plan!, NowUnix + 1800);
        _registrations[registration.Id] = registration;
        Console.WriteLine($"registration {registration.Id} for {address}: awaiting payment");
        return RegisterStatus(registration.Id);
    }

    private FmpxRegisterResult RegisterStatus(string id)
    {
        var r = _registrations.GetValueOrDefault(id) ?? throw new Refusal(FmpxErrorCode.NotFound, "unknown_registration");
        var paid = Paid(id);
        var state = Find(r.Address) is not null && paid ? "activated"
            : paid && r.ExpiresUnix > NowUnix ? Activate(r)
            : r.ExpiresUnix > NowUnix ? "pending" : "expired";
        return new FmpxRegisterResult(true, "", 0, r.Id, r.Address, $"https://pay.invalid/r/{r.Id}", r.Plan.AmountMinor,
            r.Plan.Currency, r.ExpiresUnix, state);
    }

    private string Activate(Registration r)
    {
        AddUser(r.Address, r.Password, r.PersonalEmail);
        return "activated";
    }

    // ---- helpers ----

    /// <summary>A TOTP code of the account's secret, or one of its recovery codes (used up).</summary>
    private static bool SecondFactor(User user, string code) =>
        user.Totp is not null && Totp.Verify(user.Totp, code) || user.RecoveryCodes.Remove(code.Trim());

    private static PendingCode SendCode(string address, string what)
    {
        var code = new PendingCode(address, Digits(8));
        Console.WriteLine($"[mail to {address}] {what}: {code.Code} (valid 15 minutes)");
        return code;
    }

    /// <summary>Null when the code is right; five wrong tries use the code up.</summary>
    private static string? CheckCode(PendingCode? pending, string code)
    {
        if (pending is null || pending.Expires <= DateTimeOffset.UtcNow)
            return "no_pending_change";
        if (pending.Attempts >= 5)
            return "too_many_attempts";
        if (pending.Code == code.Trim())
            return null;
        return ++pending.Attempts >= 5 ? "too_many_attempts" : "invalid_code";
    }

    private static string? PasswordPolicy(string password, string login, string? current) =>
        password.Length < 10 ? "too_short"
        : System.Text.Encoding.UTF8.GetByteCount(password) > 256 ? "too_long"
        : password == current ? "same_as_current"
        : password.Contains(login, StringComparison.OrdinalIgnoreCase) ? "contains_login"
        : new[] { char.IsLower, char.IsUpper, char.IsDigit, (Func<char, bool>)(c => !char.IsLetterOrDigit(c)) }
            .Count(kind => password.Any(kind)) < 2 ? "insufficient_variety"
        : null;

    private static byte[] Op(string? refusal, Action? apply = null)
    {
        if (refusal is null)
            apply?.Invoke();
        return FmpxSecurityMessages.EncodeOpResult(new FmpxOpResult(refusal is null, refusal ?? "", 0));
    }

    private static string Digits(int count) => RandomNumberGenerator.GetInt32((int)Math.Pow(10, count)).ToString($"D{count}");

    private static string Mask(string email) =>
        email.IndexOf('@') is > 0 and var at ? $"{email[0]}***{email[at..]}" : email;

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s]+$")]
    private static partial Regex EmailShape();

    [GeneratedRegex(@"^[a-z0-9][a-z0-9._-]{1,62}[a-z0-9]$")]
    private static partial Regex UsernameShape();
}
