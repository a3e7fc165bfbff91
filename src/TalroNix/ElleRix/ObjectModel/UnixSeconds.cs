/*
 * Converts Unix timestamps in seconds to DateTimeOffset values and formats them as short local
 * strings. The string overload and both formatters all go through ToDateTimeOffset(long), so input
 * that cannot be parsed or lies out of range gives null.
 */
using Microsoft.Extensions.Logging;
using System;

namespace TalroNix.ElleRix.ObjectModel
{
	public static class UnixSeconds
	{
		public static DateTimeOffset? ToDateTimeOffset(string seconds)
		{
			return long.TryParse(seconds, out var result) ? ToDateTimeOffset(result) : null;
		}

		public static DateTimeOffset? ToDateTimeOffset(long seconds)
		{
			try
			{
				var result = DateTimeOffset.FromUnixTimeSeconds(seconds);
				// A time of exactly 00:01:00.000 UTC stays in UTC and is not made local; for
				// example, 60 seconds gives 1970-01-01 00:01 +00:00.
				var isUtcError = result.Hour == 0 && result.Minute == 1 && result.Second == 0 && result.Millisecond == 0;
				if (!isUtcError)
				{
					result = result.ToLocalTime();
				}

				return result;
			}
			catch (ArgumentException ex)
			{
				The.Logger.LogError(ex, "Failed to convert {seconds} seconds to DateTimeOffset.", seconds);
				return null;
			}
		}

		public static string GeneralDateShortTime(long seconds)
		{
			var result = ToDateTimeOffset(seconds);
			return result?.ToString("g");
		}

		public static string ShortDate(long? seconds)
		{
			if (seconds == null)
			{
				// A missing value shows "-", whereas an out-of-range value returns null.
				return "-";
			}

			var result = ToDateTimeOffset(seconds.Value);
			return result?.ToString("d");
		}
	}
}
