using System.Globalization;

namespace Welvarex.Shared.Helpers;

public static class FileSizeFormatter
{
	private static readonly string[] Units = ["KB", "MB", "GB", "TB"];

	/// <summary>
	/// Bytes below 1 KB read "512 B"; larger sizes take the largest unit that keeps the number at
	/// or above 1, with one decimal ("1.5 MB"). Negative sizes read as 0 B.
	/// </summary>
	public static string Format(long bytes)
	{
		if (bytes < 1024)
		{
			return Math.Max(0, bytes).ToString(CultureInfo.InvariantCulture) + " B";
		}

		double value = bytes;
		var unit = -1;
		while (value >= 1024 && unit < Units.Length - 1)
		{
			value /= 1024;
			unit++;
		}
		return value.ToString("0.#", CultureInfo.InvariantCulture) + " " + Units[unit];
	}
}
