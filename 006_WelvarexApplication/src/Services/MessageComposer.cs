/*
 * Builds outgoing drafts for new messages, replies, reply-alls and forwards from an account and an
 * optional source message. Each draft gets the account as sender and a fresh Message-Id from the
 * injected generator; replies also get normalized subject prefixes, recipients with the owner
 * removed, and threading headers, while forwards get only a subject and a forwarded block. The
 * editor text is built separately from the source body: quoted with '>' for replies, or headed by
 * the original headers for forwards.
 */
using Welvarex.Core.DTOs;
using Welvarex.Core.Entities;
using Welvarex.Core.Enums;
using Welvarex.Core.ValueObjects;

namespace Welvarex.Application.Services;

/// <summary>
/// An outgoing message together with its initial editor text. For replies and forwards
/// <paramref name="EditorText"/> already contains the quoted original.
/// </summary>
public sealed record ComposeDraft(OutgoingMessage Message, string EditorText);

public sealed class MessageComposer(MessageIdGenerator ids)
{
    private readonly MessageIdGenerator _ids = ids;

    /// <summary>Starts a blank message from the given account.</summary>
    public ComposeDraft CreateNew(Account account, IEnumerable<EmailAddress>? to = null)
    {
        var message = new OutgoingMessage
        {
            AccountId = account.Id,
            Kind = ComposeKind.New,
            From = new EmailAddress(account.Email, account.DisplayName.NullIfBlank()),
            To = to?.ToList() ?? [],
            MessageId = _ids.Generate(account.Email),
        };

        return new ComposeDraft(message, string.Empty);
    }

    /// <summary>
    /// Builds a reply, reply-all or forward of <paramref name="source"/>. The returned editor text holds
    /// the quoted original (for replies) or the forwarded message block (for forwards).
    /// </summary>
    public ComposeDraft Create(
        ComposeKind kind,
        Account account,
        Message source,
        string? sourceText)
    {
        // A New kind ignores the source and starts with no recipients.
        if (kind == ComposeKind.New)
        {
            return CreateNew(account);
        }

        var self = account.Email;
        var message = new OutgoingMessage
        {
            AccountId = account.Id,
            Kind = kind,
            From = new EmailAddress(account.Email, account.DisplayName.NullIfBlank()),
            SourceMessageId = source.Id,
            MessageId = _ids.Generate(account.Email),
        };

        if (kind == ComposeKind.Forward)
        {
            // Existing forward prefixes collapse into one: "FW: fw: Plan" becomes "Fwd: Plan", but
            // "FW: Re: x" stops at "Re" and becomes "Fwd: Re: x".
            message.Subject = WithPrefix(source.Subject, "Fwd", "fwd", "fw");
            return new ComposeDraft(message, BuildForwardText(source, sourceText));
        }

        message.Subject = WithPrefix(source.Subject, "Re", "re");

        // Recipients exclude the account owner so it never replies to itself.
        if (source.From is not null && !SameAddress(source.From.Address, self))
        {
            // Replying to someone else's message goes back to its sender only.
            message.To.Add(source.From);
        }
        else
        {
            // When the source came from the account itself, for example from Sent, the reply goes
            // to the original recipients instead.
            message.To.AddRange(source.To.Where(a => !SameAddress(a.Address, self)));
        }

        if (kind == ComposeKind.ReplyAll)
        {
            // The set is seeded with the To addresses and the owner, so Cc gets each remaining
            // To/Cc address once, never duplicating To or including the owner.
            var seen = new HashSet<string>(message.To.Select(a => a.Address), StringComparer.OrdinalIgnoreCase) { self };
            foreach (var address in source.To.Concat(source.Cc))
            {
                if (seen.Add(address.Address))
                {
                    message.Cc.Add(address);
                }
            }
        }

        message.InReplyTo = source.MessageIdHeader;
        // References carry the source's chain plus its own Message-Id so clients can thread the
        // reply.
        message.References = BuildReferences(source);
        return new ComposeDraft(message, BuildReplyText(source, sourceText));
    }

    public static string WithPrefix(string subject, string prefix, params string[] equivalents)
    {
        var trimmed = subject.Trim();
        while (true)
        {
            var colon = trimmed.IndexOf(':');
            // Only a colon at index 1 to 4 can end a prefix, so a long leading word such as
            // "Meeting:" is never stripped.
            if (colon <= 0 || colon > 4)
            {
                break;
            }

            var head = trimmed[..colon].Trim();
            if (!equivalents.Contains(head, StringComparer.OrdinalIgnoreCase))
            {
                break;
            }

            // Repeats until no recognized prefix remains: "Re: RE:  Hello" becomes "Hello", then
            // "Re: Hello"; an empty subject becomes "Re:".
            trimmed = trimmed[(colon + 1)..].Trim();
        }

        return trimmed.Length > 0 ? $"{prefix}: {trimmed}" : $"{prefix}:";
    }

    public static string Quote(string? text)
    {
        var builder = new System.Text.StringBuilder();
        // CRLF and lone CR are normalized to LF first, so every line gets exactly one prefix; null
        // text produces a single ">".
        foreach (var line in (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Split('\n'))
        {
            // Empty lines get a bare ">" without a trailing space.
            builder.Append('>').Append(line.Length == 0 ? string.Empty : " ").Append(line).Append('\n');
        }

        return builder.ToString().TrimEnd('\n');
    }

    private static string BuildReplyText(Message source, string? text)
    {
        var who = source.From?.ToString() ?? "unknown sender";
        // The date is shown in local time with the invariant full-date, short-time format,
        // independent of the user's culture.
        var date = source.DateUtc.ToLocalTime().ToString("f", System.Globalization.CultureInfo.InvariantCulture);
        return $"\n\nOn {date}, {who} wrote:\n{Quote(text)}\n";
    }

    private static string BuildForwardText(Message source, string? text)
    {
        var builder = new System.Text.StringBuilder();
        builder.Append("\n\n---------- Forwarded message ----------\n");
        builder.Append("From: ").Append(source.From?.ToString() ?? string.Empty).Append('\n');
        builder.Append("Date: ").Append(source.DateUtc.ToLocalTime().ToString("f", System.Globalization.CultureInfo.InvariantCulture)).Append('\n');
        builder.Append("Subject: ").Append(source.Subject).Append('\n');
        if (source.To.Count > 0)
        {
            builder.Append("To: ").Append(string.Join(", ", source.To)).Append('\n');
        }

        if (source.Cc.Count > 0)
        {
            builder.Append("Cc: ").Append(string.Join(", ", source.Cc)).Append('\n');
        }

        // The original body follows a blank line; a null body leaves just the header block.
        builder.Append('\n').Append(text ?? string.Empty).Append('\n');
        return builder.ToString();
    }

    private static List<string> BuildReferences(Message source)
    {
        var references = new List<string>();
        if (!string.IsNullOrWhiteSpace(source.References))
        {
            // Existing references are split on any whitespace, including folded header line
            // breaks.
            references.AddRange(source.References.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }

        // The source's own Message-Id is appended last only if not already present; the comparison
        // is case-sensitive.
        if (!string.IsNullOrWhiteSpace(source.MessageIdHeader) && !references.Contains(source.MessageIdHeader))
        {
            references.Add(source.MessageIdHeader);
        }

        return references;
    }

    private static bool SameAddress(string a, string b)
        => string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
}

internal static class ComposerStringExtensions
{
    /// <summary>
    /// Blank display names become null so the address is built without an empty name.
    /// </summary>
    public static string? NullIfBlank(this string? value)
        => string.IsNullOrWhiteSpace(value) ? null : value;
}
