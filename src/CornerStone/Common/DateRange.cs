/*
 * Tracks the earliest and latest of the added times, then ComputeAxis widens both bounds outward
 * to multiples of a rounded step.
 */
using System;

namespace Ixviro.Cornerstone.Common
{
    public class DateRange
    {
        public bool HasValue { get; private set; }

        public DateTime MinValue { get; set; }

        public DateTime MaxValue { get; set; }

        /// <summary>
        /// The first value sets both bounds, because HasValue is still false.
        /// </summary>
        public void AddValue(DateTime value)
        {
            if(!HasValue || value < MinValue)
            {
                MinValue = value;
            }

            if(!HasValue || value > MaxValue)
            {
                MaxValue = value;
            }

            HasValue = true;
        }

        public void ComputeAxis(int interval)
        {
            if(!HasValue)
            {
                return;
            }

            // A zero interval throws DivideByZeroException here. Example: a 10-hour range with
            // interval 4 gives rawStep 2.5 hours, unit hour and step 3 hours.
            var rawStep = (MaxValue - MinValue).Ticks / interval;
            var unit = TimeSpan.TicksPerSecond;

            foreach(var largerUnit in new[] { TimeSpan.TicksPerMinute, TimeSpan.TicksPerHour, TimeSpan.TicksPerDay })
            {
                if(largerUnit <= rawStep)
                {
                    unit = largerUnit;
                }
            }

            // The Math.Max keeps the step at one unit when the range is empty.
            var step = Math.Max(1, (rawStep + unit - 1) / unit) * unit;

            MinValue = new DateTime(MinValue.Ticks / step * step, MinValue.Kind);
            MaxValue = new DateTime((MaxValue.Ticks + step - 1) / step * step, MaxValue.Kind);
        }
    }
}
