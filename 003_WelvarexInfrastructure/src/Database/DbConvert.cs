using System.Globalization;

namespace Welvarex.Infrastructure.Database;

/// <summary>
/// Converts values to and from their stored form. Times are stored as UTC text in the round-trip
/// ("O") format, e.g. 2000-01-01T00:00:00.0000000Z, which sorts and compares correctly as text.
/// </summary>
public static class DbConvert
{
    public static string ToDb(Guid value) => value.ToString();

    /// <summary>A time without a kind is taken as UTC already; a local time is converted.</summary>
    public static string ToDb(DateTime value) =>
        (value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc))
            .ToString("O", CultureInfo.InvariantCulture);

    public static string? ToDb(DateTime? value) => value is { } v ? ToDb(v) : null;

    public static int ToDb(bool value) => value ? 1 : 0;

    public static DateTime FromDb(string value) =>
        DateTime.Parse(value, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

    public static DateTime? FromDbNullable(string? value) => string.IsNullOrEmpty(value) ? null : FromDb(value);

    /// <summary>Escapes LIKE's wildcards for a pattern used with ESCAPE '\'.</summary>
    public static string EscapeLike(string value) =>
        value.Replace("\\", "\\\\").Replace("%", "\\%").Replace("_", "\\_");
}
