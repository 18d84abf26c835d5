using System.Diagnostics.CodeAnalysis;
using System.Net.Mail;

namespace Welvarex.Core.ValueObjects;

/// <summary>
/// An e-mail address with an optional display name. Two addresses are equal when their
/// addresses match, ignoring case; the display name does not take part.
/// </summary>
public sealed record EmailAddress(string Address, string? Name = null)
{
    /// <summary>The name where there is one, else the address.</summary>
    public string Display => string.IsNullOrWhiteSpace(Name) ? Address : Name;

    /// <summary>The part after the last '@', or empty.</summary>
    public string Domain
    {
        get
        {
            var at = Address.LastIndexOf('@');
            return at < 0 ? string.Empty : Address[(at + 1)..];
        }
    }

    public bool Equals(EmailAddress? other) =>
        other is not null && string.Equals(Address, other.Address, StringComparison.OrdinalIgnoreCase);

    public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(Address);

    /// <summary>"Name &lt;address&gt;", or the bare address where there is no name.</summary>
    public override string ToString() =>
        string.IsNullOrWhiteSpace(Name) ? Address : $"{Name} <{Address}>";

    /// <summary>
    /// Parses one address in the forms "user@host", "&lt;user@host&gt;" or
    /// "Name &lt;user@host&gt;". Fails on blank text and on anything that is not one valid address.
    /// </summary>
    public static bool TryParse(string? text, [NotNullWhen(true)] out EmailAddress? address)
    {
        address = null;
        if (string.IsNullOrWhiteSpace(text)) return false;
        try
        {
            var parsed = new MailAddress(text.Trim());
            // MailAddress accepts "user@host" without a dot in the host and quoted local parts;
            // only a plain local@domain pair is taken.
            if (parsed.User.Length == 0 || parsed.Host.Length == 0) return false;
            address = new EmailAddress(parsed.Address,
                string.IsNullOrWhiteSpace(parsed.DisplayName) ? null : parsed.DisplayName.Trim());
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Parses a list separated by commas or semicolons, skipping the entries that are not
    /// addresses (or, with <paramref name="keepInvalid"/>, keeping them as typed, so a check can
    /// name them). Separators inside a quoted display name do not split it.
    /// </summary>
    public static IEnumerable<EmailAddress> ParseList(string? text, bool keepInvalid = false)
    {
        if (string.IsNullOrWhiteSpace(text)) yield break;
        var start = 0;
        var quoted = false;
        var angled = false;
        for (var i = 0; i <= text.Length; i++)
        {
            var c = i < text.Length ? text[i] : ',';
            if (c == '"') quoted = !quoted;
            else if (c == '<') angled = true;
            else if (c == '>') angled = false;
            else if ((c == ',' || c == ';') && !quoted && !angled)
            {
                var entry = text[start..i].Trim();
                if (TryParse(entry, out var address)) yield return address;
                else if (keepInvalid && entry.Length > 0) yield return new EmailAddress(entry);
                start = i + 1;
            }
        }
    }
}
