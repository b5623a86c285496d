using System;
using System.Diagnostics;

namespace Ixviro.Cornerstone.Common.DateTimeHelpers
{
    /// <summary>
    /// The UTC time that never steps back when the system clock is set back.
    /// </summary>
    public static class StableDateTime
    {
        private static readonly DateTime _start = DateTime.UtcNow;
        private static readonly Stopwatch _stopwatch = Stopwatch.StartNew();

        public static DateTime UtcNow => _start + _stopwatch.Elapsed;
    }
}
