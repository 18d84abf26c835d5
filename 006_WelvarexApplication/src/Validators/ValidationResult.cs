/*
 * Validators that collect every problem as a user-facing message instead of stopping at the first,
 * and a result that is valid only when none were gathered. AccountValidator checks identity fields
 * and the secret, then the server endpoints the account's protocol needs. OutgoingMessageValidator
 * checks sender, recipients, subject and the attachment files on disk.
 */
using System.Text.RegularExpressions;
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.ValueObjects;

namespace Welvarex.Application.Validators;

public sealed record ValidationResult(IReadOnlyList<string> Errors)
{
    public bool IsValid => Errors.Count == 0;
}

public sealed partial class AccountValidator
{
    /// <summary>RFC-like host: labels of letters, digits and hyphens separated by dots.</summary>
    [GeneratedRegex(@"^(?=.{1,253}$)([A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)(\.[A-Za-z0-9]([A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)*$", RegexOptions.CultureInvariant)]
    private static partial Regex HostRegex();

    public ValidationResult Validate(Account account, string secret)
    {
        var errors = new List<string>();

        if (!EmailAddress.TryParse(account.Email, out _))
            errors.Add("Enter a valid email address.");
        if (string.IsNullOrWhiteSpace(account.UserName))
            errors.Add("Username is required.");
        if (string.IsNullOrWhiteSpace(secret))
            errors.Add(account.AuthKind == AuthenticationKind.Password ? "Password is required." : "Authorization is required.");

        // FmpxServer accounts validate only the FMPX endpoint, with Tls passed as security so the
        // encryption check cannot fail. Their IMAP and SMTP settings are skipped.
        if (account.Protocol == AccountProtocol.FmpxServer)
        {
            ValidateEndpoint("FMPX server", account.FmpxHost, account.FmpxPort, ConnectionSecurity.Tls, errors);
            return new ValidationResult(errors);
        }

        ValidateEndpoint("IMAP", account.ImapHost, account.ImapPort, account.ImapSecurity, errors);
        if (account.HasSmtp)
            ValidateEndpoint("SMTP", account.SmtpHost, account.SmtpPort, account.SmtpSecurity, errors);

        return new ValidationResult(errors);
    }

    private static void ValidateEndpoint(string label, string host, int port,
        ConnectionSecurity security, List<string> errors)
    {
        // Null, empty or whitespace hosts fail before Trim runs. Otherwise the regex caps the name
        // at 253 characters and each dot-separated label at 63, with no leading or trailing
        // hyphen: "mail.example.com" passes, "-mail.com" fails.
        if (string.IsNullOrWhiteSpace(host) || !HostRegex().IsMatch(host.Trim()))
            errors.Add($"{label} host is not valid.");
        if (port is < 1 or > 65535)
            errors.Add($"{label} port must be between 1 and 65535.");
        if (security == ConnectionSecurity.None && !IsLoopback(host))
            errors.Add($"{label} connection must be encrypted (SSL/TLS or STARTTLS).");
    }

    private static bool IsLoopback(string host)
        => host.Equals("localhost", StringComparison.OrdinalIgnoreCase) || host == "127.0.0.1" || host == "::1";
}

public sealed class OutgoingMessageValidator
{
    public const long MaxAttachmentBytes = 25L * 1024 * 1024;

    public ValidationResult Validate(OutgoingMessage message)
    {
        var errors = new List<string>();

        if (message.From is null)
            errors.Add("Select a sender account.");
        // The three lists are counted together, so a message with a single Bcc address and no To
        // or Cc still passes.
        if (message.To.Count + message.Cc.Count + message.Bcc.Count == 0)
            errors.Add("Add at least one recipient.");

        foreach (var recipient in message.AllRecipients)
        {
            if (!EmailAddress.TryParse(recipient.Address, out _)
                // Guard against SMTP/header injection through crafted addresses.
                || recipient.Address.Any(c => c is '\r' or '\n'))
                errors.Add($"Invalid recipient: {recipient.Address}");
        }

        if (message.Subject.Any(c => c is '\r' or '\n'))
            errors.Add("Subject cannot contain line breaks.");

        long total = 0;
        foreach (var attachment in message.Attachments)
        {
            if (!File.Exists(attachment.FilePath))
            {
                errors.Add($"Attachment not found: {attachment.FileName}");
                // A missing file is reported and left out of the total, so the size check sums
                // only files that exist.
                continue;
            }
            total += new FileInfo(attachment.FilePath).Length;
        }

        // The limit is 25 × 1024 × 1024 = 26,214,400 bytes. Two existing 13 MiB files total
        // 27,262,976 bytes and add this error.
        if (total > MaxAttachmentBytes)
            errors.Add("Attachments exceed the 25 MB limit.");

        return new ValidationResult(errors);
    }
}
