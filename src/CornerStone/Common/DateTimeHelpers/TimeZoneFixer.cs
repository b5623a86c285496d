using System;
using System.Collections.Generic;

namespace Ixviro.Cornerstone.Common.DateTimeHelpers
{
    public static class TimeZoneFixer
    {
        /// <summary>
        /// Version 2 records stored local time: converts each local entry to UTC, in place.
        /// </summary>
        public static void AdjustForTimeZoneBug(List<DateTime> dateTimes)
        {
            for(var i = 0; i < dateTimes.Count; ++i)
            {
                if(dateTimes[i].Kind == DateTimeKind.Local)
                {
                    dateTimes[i] = dateTimes[i].ToUniversalTime();
                }
            }
        }
    }
}
