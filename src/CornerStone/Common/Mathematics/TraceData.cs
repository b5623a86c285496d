/*
 * Holds a trace as two parallel lists of times and values. Every add touches both lists at the
 * same index, so they stay the same length.
 */
using System;
using System.Collections.Generic;

namespace Ixviro.Cornerstone.Common.Mathematics
{
    public class TraceData
    {
        private readonly List<DateTime> _dateTimes;
        private readonly List<double> _values;

        public TraceData()
        {
            _dateTimes = new List<DateTime>();
            _values = new List<double>();
        }

        /// <summary>
        /// Copies both lists, so later points added to either object leave the other unchanged.
        /// </summary>
        public TraceData(TraceData traceData)
        {
            _dateTimes = new List<DateTime>(traceData._dateTimes);
            _values = new List<double>(traceData._values);
        }

        public IReadOnlyList<DateTime> DateTimes => _dateTimes;

        public IReadOnlyList<double> Values => _values;

        public void PrefixTracePoint(DateTime dateTime, double value)
        {
            // Inserting at index 0 shifts every existing entry.
            _dateTimes.Insert(0, dateTime);
            _values.Insert(0, value);
        }

        public void AppendTracePoint(DateTime dateTime, double value)
        {
            _dateTimes.Add(dateTime);
            _values.Add(value);
        }
    }
}
