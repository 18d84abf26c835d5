/*
 * Converts the account-security and payment records to and from their protobuf-style wire bytes.
 * Each encoder chains ProtoWriter calls by field number and returns the finished array. Each
 * decoder walks a ProtoReader with Next and reads a field only when both its number and its wire
 * type match; anything else goes to Skip, so unknown or mistyped fields are passed over. Every
 * decoded value starts as an empty string, false or zero, so an absent field yields that default,
 * and a scalar sent twice keeps its last value. List decoders read each length-delimited field 1
 * as a nested message and pass its bytes to the single-item decoder.
 */
using System.Globalization;

namespace Welvarex.Infrastructure.Fmpx;

/// <summary>
/// One payment/transaction of the signed-in account. Mirrors the server
/// wire contract (1…12 field numbers in comments below).
/// </summary>
public sealed record FmpxPaymentTransaction(
    string Id, string Plan, string Description, string Amount, string Currency,
    string Status, string Provider, ulong CreatedAtMs, ulong PaidAtMs,
    bool AutoRenew, bool CanCancel, ulong CancelAvailableAtMs);

/// <summary>
/// Stateless: every method builds its own writer or reader, so calls share nothing and need no
/// order.
/// </summary>
public static class FmpxSecurityMessages
{
    // ChangePasswordRequest: ctx=1 u32, current_password=2, new_password=3,
    // otp_code=4.
    public static byte[] EncodeChangePassword(uint ctx, string currentPassword, string newPassword, string otpCode)
        => new ProtoWriter().UInt(1, ctx).String(2, currentPassword).String(3, newPassword).String(4, otpCode ?? string.Empty).ToArray();

    /// <summary>
    /// The ctx in field 1 is not returned. It reaches the default branch and is skipped, so only
    /// the three strings come back.
    /// </summary>
    public static (string CurrentPassword, string NewPassword, string OtpCode) DecodeChangePassword(ReadOnlySpan<byte> data)
    {
        // A request without an OTP decodes to an empty OtpCode, the same value the encoder writes
        // when otpCode is null.
        string currentPassword = string.Empty, newPassword = string.Empty, otpCode = string.Empty;
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                // The when guard sends a field 2 that arrives as a varint to Skip, rather than
                // reading it as a string.
                case 2 when r.Type == WireType.LengthDelimited: currentPassword = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: newPassword = r.ReadString(); break;
                case 4 when r.Type == WireType.LengthDelimited: otpCode = r.ReadString(); break;
                default: r.Skip(); break;
            }
        }
        return (currentPassword, newPassword, otpCode);
    }

    // ChangePasswordResult: status=1 enum, reason=2, retry_after_seconds=3
    public static byte[] EncodePasswordResult(FmpxPasswordResult r)
        => new ProtoWriter().UInt(1, (ulong)(int)r.Status).String(2, r.Reason).UInt(3, (ulong)Math.Max(0, r.RetryAfterSeconds)).ToArray();

    /// <summary>
    /// Reads the three fields of the encoder above. RetryAfterSeconds and Reason fall back to 0 and
    /// empty when the server leaves them out.
    /// </summary>
    public static FmpxPasswordResult DecodePasswordResult(ReadOnlySpan<byte> data)
    {
        FmpxChangePasswordStatus status = FmpxChangePasswordStatus.Unspecified;
        string reason = string.Empty;
        int retry = 0;
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                // The varint is narrowed to int and cast to the enum without a range check. A
                // number with no named member passes through as that raw value, and an absent
                // field stays Unspecified.
                case 1 when r.Type == WireType.Varint: status = (FmpxChangePasswordStatus)(int)r.ReadVarint(); break;
                case 2 when r.Type == WireType.LengthDelimited: reason = r.ReadString(); break;
                // The (int) cast keeps the low 32 bits of the varint. Values written by
                // EncodePasswordResult are already clamped to zero or more and fit unchanged.
                case 3 when r.Type == WireType.Varint: retry = (int)r.ReadVarint(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxPasswordResult(status, reason, retry);
    }

    // TwoFactorStatus: enabled=1, enrollment_pending=2, recovery_codes_remaining=3
    public static byte[] EncodeStatus(FmpxTwoFactorStatus s)
        => new ProtoWriter().Bool(1, s.Enabled).Bool(2, s.EnrollmentPending).UInt(3, s.RecoveryCodesRemaining).ToArray();

    public static FmpxTwoFactorStatus DecodeStatus(ReadOnlySpan<byte> data)
    {
        bool enabled = false, pending = false;
        uint recovery = 0;
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.Varint: enabled = r.ReadBool(); break;
                case 2 when r.Type == WireType.Varint: pending = r.ReadBool(); break;
                // The (uint) cast keeps the low 32 bits, matching the uint that EncodeStatus
                // writes for the remaining recovery code count.
                case 3 when r.Type == WireType.Varint: recovery = (uint)r.ReadVarint(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxTwoFactorStatus(enabled, pending, recovery);
    }

    // TwoFactorEnrollment: secret=1, uri=2
    public static byte[] EncodeEnrollment(FmpxTwoFactorEnrollment e)
        => new ProtoWriter().String(1, e.SecretBase32).String(2, e.OtpAuthUri).ToArray();

    public static FmpxTwoFactorEnrollment DecodeEnrollment(ReadOnlySpan<byte> data)
    {
        string secret = string.Empty, uri = string.Empty;
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                // Secret and URI are copied as raw text, with no decoding or validation here.
                case 1 when r.Type == WireType.LengthDelimited: secret = r.ReadString(); break;
                case 2 when r.Type == WireType.LengthDelimited: uri = r.ReadString(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxTwoFactorEnrollment(secret, uri);
    }

    // TwoFactorConfirmRequest: ctx=1, code=2.
    public static byte[] EncodeCodeRequest(uint ctx, string code)
        => new ProtoWriter().UInt(1, ctx).String(2, code).ToArray();

    /// <summary>
    /// Returns only the code in field 2 and drops the ctx. It returns an empty string when the code
    /// is missing.
    /// </summary>
    public static string DecodeCodeRequest(ReadOnlySpan<byte> data) => ReadString(data, 2);

    // TwoFactorDisableRequest: ctx=1, code=2, current_password=3
    public static byte[] EncodeDisable(uint ctx, string code, string currentPassword)
        => new ProtoWriter().UInt(1, ctx).String(2, code).String(3, currentPassword).ToArray();

    /// <summary>
    /// Has the same field layout as EncodeDisable. The ctx is skipped, and the code and password
    /// come back as a pair.
    /// </summary>
    public static (string Code, string CurrentPassword) DecodeDisable(ReadOnlySpan<byte> data)
    {
        string code = string.Empty, currentPassword = string.Empty;
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 2 when r.Type == WireType.LengthDelimited: code = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: currentPassword = r.ReadString(); break;
                default: r.Skip(); break;
            }
        }
        return (code, currentPassword);
    }

    // TwoFactorConfirmed: ok=1, recovery_codes=2
    public static byte[] EncodeConfirmed(FmpxTwoFactorConfirmed c)
        => new ProtoWriter().Bool(1, c.Ok).Strings(2, c.RecoveryCodes).ToArray();

    public static FmpxTwoFactorConfirmed DecodeConfirmed(ReadOnlySpan<byte> data)
    {
        bool ok = false;
        // Starts empty, so a confirmation with no recovery codes yields an empty list rather than
        // null.
        var codes = new List<string>();
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.Varint: ok = r.ReadBool(); break;
                // Field 2 repeats: each occurrence adds one code, in wire order. For example,
                // three field-2 entries give a list of three.
                case 2 when r.Type == WireType.LengthDelimited: codes.Add(r.ReadString()); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxTwoFactorConfirmed(ok, codes);
    }

    // TwoFactorOpResult: ok=1, reason=2, retry_after_seconds=3
    public static byte[] EncodeOpResult(FmpxOpResult r)
        => new ProtoWriter().Bool(1, r.Ok).String(2, r.Reason).UInt(3, (ulong)Math.Max(0, r.RetryAfterSeconds)).ToArray();

    public static FmpxOpResult DecodeOpResult(ReadOnlySpan<byte> data)
    {
        bool ok = false;
        string reason = string.Empty;
        int retry = 0;
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                // Ok stays false unless field 1 is present and true, so an empty message reads as
                // a failed operation.
                case 1 when r.Type == WireType.Varint: ok = r.ReadBool(); break;
                case 2 when r.Type == WireType.LengthDelimited: reason = r.ReadString(); break;
                case 3 when r.Type == WireType.Varint: retry = (int)r.ReadVarint(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxOpResult(ok, reason, retry);
    }

    // RecoveryEmailStatus: masked_email=1, verified=2, pending_change=3
    public static byte[] EncodeRecoveryEmail(FmpxRecoveryEmail e)
        => new ProtoWriter().String(1, e.MaskedEmail).Bool(2, e.Verified).Bool(3, e.PendingChange).ToArray();

    /// <summary>
    /// Decodes the masked address exactly as sent. Verified and PendingChange default to false when
    /// absent.
    /// </summary>
    public static FmpxRecoveryEmail DecodeRecoveryEmail(ReadOnlySpan<byte> data)
    {
        string masked = string.Empty;
        bool verified = false, pending = false;
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.LengthDelimited: masked = r.ReadString(); break;
                case 2 when r.Type == WireType.Varint: verified = r.ReadBool(); break;
                case 3 when r.Type == WireType.Varint: pending = r.ReadBool(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxRecoveryEmail(masked, verified, pending);
    }

    // RecoveryEmailRequestRequest: ctx=1, new_email=2, old_code=3.
    public static byte[] EncodeRequestRecoveryEmail(uint ctx, string newEmail, string? oldCode = null)
        => new ProtoWriter().UInt(1, ctx).String(2, newEmail).String(3, oldCode ?? string.Empty).ToArray();

    // LoginApprovalDecideRequest: ctx=1, id=2, approve=3.
    public static byte[] EncodeLoginApprovalDecide(uint ctx, string requestId, bool approve)
        => new ProtoWriter().UInt(1, ctx).String(2, requestId).Bool(3, approve).ToArray();

    // LoginApproval: id=1, device=2, ip=3, country=4, os=5, browser=6,
    //                requested_at_ms=7, expires_at_ms=8, code=9
    /// <summary>
    /// Fills the record by meaning, not by position: the id becomes the RequestId string that
    /// Decide sends back, os the Platform, and the millisecond times the record's Unix seconds.
    /// Country and browser have no place in the record; Ctx stays 0.
    /// </summary>
    public static FmpxLoginApproval DecodeLoginApproval(ReadOnlySpan<byte> data)
    {
        // On the wire the id is a number, but the record holds text. Field 1 arriving as a string
        // is skipped and leaves the id at 0.
        uint id = 0;
        string device = string.Empty, ip = string.Empty, country = string.Empty, os = string.Empty, browser = string.Empty;
        long requested = 0, expires = 0;
        string code = string.Empty;
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                // The (uint) cast keeps the low 32 bits of the varint. For example, 42 becomes 42
                // and is later written as "42".
                case 1 when r.Type == WireType.Varint: id = (uint)r.ReadVarint(); break;
                case 2 when r.Type == WireType.LengthDelimited: device = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: ip = r.ReadString(); break;
                case 4 when r.Type == WireType.LengthDelimited: country = r.ReadString(); break;
                case 5 when r.Type == WireType.LengthDelimited: os = r.ReadString(); break;
                case 6 when r.Type == WireType.LengthDelimited: browser = r.ReadString(); break;
                // Timestamps arrive in milliseconds and are divided by 1000 at the return, which
                // drops the remainder. For example, 90500 becomes 90.
                case 7 when r.Type == WireType.Varint: requested = (long)r.ReadVarint(); break;
                case 8 when r.Type == WireType.Varint: expires = (long)r.ReadVarint(); break;
                case 9 when r.Type == WireType.LengthDelimited: code = r.ReadString(); break;
                default: r.Skip(); break;
            }
        }
        // An absent id (0) gives an empty RequestId, which the service drops like any request
        // without an id.
        return new FmpxLoginApproval(0, id == 0 ? string.Empty : id.ToString(CultureInfo.InvariantCulture), code, ip,
            device, os, requested / 1000, expires / 1000);
    }

    /// <summary>
    /// An approval list that is empty or missing gives an empty list. Each entry is decoded on its
    /// own, so a bad field inside one approval does not affect the others.
    /// </summary>
    public static IReadOnlyList<FmpxLoginApproval> DecodeLoginApprovalList(ReadOnlySpan<byte> data)
    {
        var list = new List<FmpxLoginApproval>();
        ProtoReader r = new(data);
        while (r.Next())
        {
            // Only length-delimited field 1 carries an approval. Any other field, including a
            // varint field 1, is skipped.
            if (r.Field == 1 && r.Type == WireType.LengthDelimited)
                list.Add(DecodeLoginApproval(r.ReadBytes()));
            else
                r.Skip();
        }
        return list;
    }

    /// <summary>
    /// Returns the new_email from field 2 and ignores ctx and old_code. It gives an empty string if
    /// field 2 is missing.
    /// </summary>
    public static string DecodeRequestRecoveryEmail(ReadOnlySpan<byte> data) => ReadString(data, 2);

    // AccountRecoveryEmailRemoveRequest: reuses TwoFactorDisableRequest shape.
    public static byte[] EncodeRemoveRecoveryEmail(uint ctx, string code, string currentPassword)
        => new ProtoWriter().UInt(1, ctx).String(2, code).String(3, currentPassword).ToArray();

    // AccountRecoveryStartRequest: login = 1
    public static byte[] EncodeRecoveryStart(string login)
        => new ProtoWriter().String(1, login).ToArray();

    // AccountRecoveryFinishRequest: login=1, method=2, code=3, new_password=4
    public static byte[] EncodeRecoveryFinish(string login, string method, string code, string newPassword)
        => new ProtoWriter().String(1, login).String(2, method).String(3, code).String(4, newPassword).ToArray();

    // PaymentTransactionsRequest: ctx=1 u32, limit=2 u32
    public static byte[] EncodeTransactionsRequest(uint ctx, uint limit)
        => new ProtoWriter().UInt(1, ctx).UInt(2, limit).ToArray();

    // PaymentSubscriptionCancelRequest: ctx=1 u32, payment_id=2
    public static byte[] EncodeCancelSubscription(uint ctx, string paymentId)
        => new ProtoWriter().UInt(1, ctx).String(2, paymentId).ToArray();

    /// <summary>
    /// Same pattern as DecodeLoginApprovalList: each length-delimited field 1 is one nested
    /// PaymentTransaction, kept in wire order.
    /// </summary>
    public static IReadOnlyList<FmpxPaymentTransaction> DecodeTransactions(ReadOnlySpan<byte> data)
    {
        var list = new List<FmpxPaymentTransaction>();
        ProtoReader r = new(data);
        while (r.Next())
        {
            if (r.Field == 1 && r.Type == WireType.LengthDelimited)
                list.Add(DecodeTransaction(r.ReadBytes()));
            else
                r.Skip();
        }
        return list;
    }

    // PaymentTransaction: id=1, plan=2, description=3, amount=4, currency=5,
    //   status=6, provider=7, created_at_ms=8, paid_at_ms=9, auto_renew=10,
    //   can_cancel=11, cancel_available_at_ms=12
    private static FmpxPaymentTransaction DecodeTransaction(ReadOnlySpan<byte> data)
    {
        // Amount stays a string as sent, so no numeric or currency parsing happens here.
        string id = string.Empty, plan = string.Empty, desc = string.Empty, amount = string.Empty;
        string currency = string.Empty, status = string.Empty, provider = string.Empty;
        // Unlike the login approval times, these stay in milliseconds as ulong, with no division
        // or sign conversion.
        ulong created = 0, paid = 0, cancelAt = 0;
        bool autoRenew = false, canCancel = false;
        ProtoReader r = new(data);
        while (r.Next())
        {
            switch (r.Field)
            {
                case 1 when r.Type == WireType.LengthDelimited: id = r.ReadString(); break;
                case 2 when r.Type == WireType.LengthDelimited: plan = r.ReadString(); break;
                case 3 when r.Type == WireType.LengthDelimited: desc = r.ReadString(); break;
                case 4 when r.Type == WireType.LengthDelimited: amount = r.ReadString(); break;
                case 5 when r.Type == WireType.LengthDelimited: currency = r.ReadString(); break;
                case 6 when r.Type == WireType.LengthDelimited: status = r.ReadString(); break;
                case 7 when r.Type == WireType.LengthDelimited: provider = r.ReadString(); break;
                case 8 when r.Type == WireType.Varint: created = r.ReadVarint(); break;
                case 9 when r.Type == WireType.Varint: paid = r.ReadVarint(); break;
                // Auto-renew and cancel flags default to false, so a transaction without field 11
                // is treated as not cancellable.
                case 10 when r.Type == WireType.Varint: autoRenew = r.ReadBool(); break;
                case 11 when r.Type == WireType.Varint: canCancel = r.ReadBool(); break;
                // CancelAvailableAtMs stays 0 when the server omits it.
                case 12 when r.Type == WireType.Varint: cancelAt = r.ReadVarint(); break;
                default: r.Skip(); break;
            }
        }
        return new FmpxPaymentTransaction(id, plan, desc, amount, currency, status, provider, created, paid, autoRenew, canCancel, cancelAt);
    }

    /// <summary>
    /// Scans the whole message for one string field and skips every other field. If the field
    /// appears more than once, the last occurrence wins; if it never appears, the result is empty.
    /// </summary>
    private static string ReadString(ReadOnlySpan<byte> data, int field)
    {
        string result = string.Empty;
        ProtoReader r = new(data);
        while (r.Next())
        {
            if (r.Field == field && r.Type == WireType.LengthDelimited) result = r.ReadString();
            else r.Skip();
        }
        return result;
    }
}
