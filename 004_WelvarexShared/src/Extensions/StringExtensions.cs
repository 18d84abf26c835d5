/*
 * String helpers: whitespace-only input counts as empty, and truncation adds no ellipsis.
 */
namespace Welvarex.Shared.Extensions;

public static class StringExtensions
{
	public static string? NullIfEmpty(this string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

	public static string Truncate(this string value, int maxLength)
		=> value.Length <= maxLength ? value : value[..maxLength];
}
