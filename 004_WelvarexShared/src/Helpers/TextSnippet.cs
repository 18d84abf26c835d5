/*
 * Turns text into a one-line snippet: collapses whitespace runs, trims, and cuts anything past
 * maxLength, adding an ellipsis.
 */
using System.Text.RegularExpressions;

namespace Welvarex.Shared.Helpers;

public static partial class TextSnippet
{
	public static string Create(string text, int maxLength)
	{
		if (string.IsNullOrWhiteSpace(text))
		{
			return string.Empty;
		}

		var normalized = WhitespacePattern().Replace(text, " ").Trim();
		// The result can be one character longer than maxLength because of the ellipsis: "a  b c"
		// with maxLength 3 gives "a b…".
		return normalized.Length <= maxLength ? normalized : string.Concat(normalized.AsSpan(0, maxLength).TrimEnd(), "…");
	}

	[GeneratedRegex(@"\s+", RegexOptions.CultureInvariant)]
	private static partial Regex WhitespacePattern();
}
