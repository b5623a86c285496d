/*
 * Truncates times down to minute, hour or day boundaries, keeping Kind.
 */
using System;

namespace Ixviro.Cornerstone.Common
{
    public static class DateTimeExtensions
    {
        public static DateTime StripSeconds(this DateTime dateTime)
        {
            return Truncate(dateTime, TimeSpan.TicksPerMinute);
        }

        public static DateTime StripMinutes(this DateTime dateTime)
        {
            return Truncate(dateTime, TimeSpan.TicksPerHour);
        }

        public static DateTime StripHours(this DateTime dateTime)
        {
            return Truncate(dateTime, TimeSpan.TicksPerDay);
        }

        public static DateTime RoundToClosestMinute(this DateTime dateTime)
        {
            // Adding 30 seconds first sends 10:04:30 to 10:05, but 10:04:29 to 10:04.
            return Truncate(dateTime.AddSeconds(30), TimeSpan.TicksPerMinute);
        }

        private static DateTime Truncate(DateTime dateTime, long ticks)
        {
            // Ticks are never negative, so subtracting the remainder always rounds down.
            return new DateTime(dateTime.Ticks - dateTime.Ticks % ticks, dateTime.Kind);
        }
    }
}
