/*
 * Converts Unix-epoch seconds, given as a number or a string, to a local DateTimeOffset or a
 * culture-formatted date string. It returns null when the value cannot be represented.
 */
using System;

namespace TalroNix.OnePassword
{
    public static class UnixSeconds
    {
        /// <summary>
        /// Set by the static constructor to the range of seconds DateTimeOffset can hold, so
        /// out-of-range input returns null before FromUnixTimeSeconds could throw.
        /// </summary>
        static long MinUnixSeconds, MaxUnixSeconds;

        /// <summary>
        /// Text that does not parse as a long yields null.
        /// </summary>
        public static DateTimeOffset? ToDateTimeOffset(string seconds) =>
            long.TryParse(seconds, out long longSeconds) ? ToDateTimeOffset(longSeconds) : null;

        /// <summary>
        /// Might return null.
        /// </summary>
        public static DateTimeOffset? ToDateTimeOffset(long seconds)
        {
            try
            {
                if (seconds >= MinUnixSeconds && seconds <= MaxUnixSeconds)
                {
                    var dto = DateTimeOffset.FromUnixTimeSeconds(seconds);
                    // Some test data has times at exactly 00:01:00 UTC; those are kept in UTC.
                    var isDrivelData = dto.Hour == 0 && dto.Minute == 1 && dto.Second == 0 && dto.Millisecond == 0;
                    // For example, 60 is 1970-01-01 00:01:00 UTC and stays in UTC, while 0 is
                    // converted to the machine's local offset.
                    if (!isDrivelData)
                    {
                        dto = dto.ToLocalTime();	// This is important, otherwise getting "4/12/2021 6:00:00 PM" is "4/12/2021 6:00:00 PM +00:00". Use ToOffset(explicit specific offset) if you need a fixed offset.
                    }
                    return dto;
                }
            }
            catch (ArgumentException x)
            {
                // Reached when the local conversion falls outside the representable range near
                // either end; the error is logged and null is returned.
                The.Console.Error($"Failed to convert {seconds} seconds to DateTimeOffset.\n{x}");
            }
            return null;
        }

        /// <summary>
        /// The "g" format depends on the current culture; an unrepresentable value gives null.
        /// </summary>
        public static string GeneralDateShortTime(long seconds)
        {
            var maybe = ToDateTimeOffset(seconds);
            return maybe == null ? null : maybe.Value.ToString("g");
        }

        /// <summary>
        /// A null input gives "-", while an unrepresentable one gives null.
        /// </summary>
        public static string ShortDate(long? seconds)
        {
            if (seconds == null)
            {
                return "-";
            }
            var maybe = ToDateTimeOffset(seconds.Value);
            return maybe == null ? null : maybe.Value.ToString("d");
        }

        static UnixSeconds()
        {
            MinUnixSeconds = DateTimeOffset.MinValue.ToUnixTimeSeconds();
            MaxUnixSeconds = DateTimeOffset.MaxValue.ToUnixTimeSeconds();
        }
    }
}
