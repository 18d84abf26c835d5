using System.Text.RegularExpressions;

namespace Welvarex.Shared.Helpers;

/// <summary>
/// Scrubs secrets out of text that is about to be logged or shown: the values of password, token,
/// secret and code settings, bearer tokens, SASL payloads and long opaque token-like strings.
/// </summary>
public static partial class LogRedactor
{
	private const string Mask = "***";

	public static string Redact(string text)
	{
		if (string.IsNullOrEmpty(text))
		{
			return text ?? string.Empty;
		}

		var result = KeyValuePattern().Replace(text, m => m.Groups["key"].Value + m.Groups["sep"].Value + Mask);
		result = SchemePattern().Replace(result, m => m.Groups["scheme"].Value + " " + Mask);
		return OpaquePattern().Replace(result, Mask);
	}

	// password=…, "token": "…", otp: 123456, refresh_token=…, code=…
	[GeneratedRegex(@"(?<key>\b(?:password|passwd|pwd|pass|secret|[a-z_]*token|otp|code|auth)\b""?)(?<sep>\s*[:=]\s*""?)[^\s"",;&]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex KeyValuePattern();

	// Authorization: Bearer …, AUTH PLAIN …, AUTHENTICATE XOAUTH2 …
	[GeneratedRegex(@"(?<scheme>\b(?:Bearer|Basic|PLAIN|LOGIN|XOAUTH2|OAUTHBEARER))\s+[A-Za-z0-9+/=._~-]{8,}", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant)]
	private static partial Regex SchemePattern();

	// A run of 32 or more token characters with at least one digit is a key or a token, not a word.
	// Ids (GUIDs, hex hashes) are left alone.
	[GeneratedRegex(@"\b(?![0-9a-fA-F-]{32,}\b)(?=[A-Za-z0-9+/_-]*\d)[A-Za-z0-9+/_-]{32,}={0,2}", RegexOptions.CultureInvariant)]
	private static partial Regex OpaquePattern();
}
