/*
 * Keeps records in an in-memory list with a running date range, all behind one lock. Writes add to
 * the list and widen the range; queries filter under the lock and return new lists, so callers
 * enumerate snapshots that later writes leave unchanged. Stream extraction runs the filtered query
 * and feeds each record into a MondoStreams, checking for cancellation between records.
 */
namespace Ixviro.Mondo
{
    using Cornerstone.Common;
    using Ixviro.Cornerstone.Common.DateTimeHelpers;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading;

    public class RamBasedMondoBuffer : IMondoBuffer
    {
        private readonly object _locker = new object();
        private DateRange _dateRange = new DateRange();

        private List<MondoRecord> _mondoRecords = new List<MondoRecord>();

        public RamBasedMondoBuffer() {}

        public void Dispose() => Reset();

        /// <summary>
        /// Stamps the record with StableDateTime.UtcNow at the moment of the call.
        /// </summary>
        public void RecordEvent(byte type, ulong id, double value, uint other)
        {
            var mondoRecord = new MondoRecord
            {
                Type = type,
                Id = id,
                DateTime = StableDateTime.UtcNow,
                Value = value,
                Other = other
            };

            RecordEvent(mondoRecord, false);
        }

        /// <summary>
        /// wait has no effect here; the record is in the list once the method returns.
        /// </summary>
        public void RecordEvent(MondoRecord mondoRecord, bool wait = false)
        {
            lock (_locker)
            {
                _mondoRecords.Add(mondoRecord);
                _dateRange.AddValue(mondoRecord.DateTime);
            }
        }

        /// <summary>
        /// The lock is taken per record, so readers can run between records and may see part of the
        /// source.
        /// </summary>
        public void Append(IEnumerable<MondoRecord> source)
        {
            foreach (var mondoRecord in source)
            {
                lock (_locker)
                {
                    _mondoRecords.Add(mondoRecord);
                    _dateRange.AddValue(mondoRecord.DateTime);
                }
            }
        }

        public void Flush() { }

        /// <summary>
        /// Reset assigns a new DateRange, so a value obtained before Reset is not the one later
        /// adds widen.
        /// </summary>
        public DateRange DateRange
        {
            get
            {
                lock (_locker)
                {
                    return _dateRange;
                }
            }
        }

        public IEnumerable<MondoRecord> GetEnumerable()
        {
            lock (_locker)
            {
                return _mondoRecords.ToList();
            }
        }

        public IEnumerable<MondoRecord> GetEnumerable(DateTime beginDateTime, DateTime endDateTime)
        {
            lock (_locker)
            {
                return _mondoRecords
                    .Where(mondoRecord => mondoRecord.DateTime >= beginDateTime && mondoRecord.DateTime <= endDateTime)
                    .ToList();
            }
        }

        /// <summary>
        /// Bounds are inclusive; UnknownType matches every type and a null ids matches every Id.
        /// The id set is built before taking the lock.
        /// </summary>
        public IEnumerable<MondoRecord> GetEnumerable(DateTime beginDateTime, DateTime endDateTime,
            byte type, IEnumerable<ulong> ids)
        {
            HashSet<ulong> idsHash = ids != null ? new HashSet<ulong>(ids) : null;

            lock (_locker)
            {
                return _mondoRecords
                    .Where(mondoRecord => mondoRecord.DateTime >= beginDateTime && mondoRecord.DateTime <= endDateTime &&
                        (type == MondoRecord.UnknownType || type == mondoRecord.Type) &&
                        (idsHash == null || idsHash.Contains(mondoRecord.Id)))
                    .ToList();
            }
        }

        public MondoStreams ExtractMondoStreams(DateTime beginDateTime, DateTime endDateTime,
            byte type, IEnumerable<ulong> ids, IEnumerable<byte> specialTypes) =>
            ExtractMondoStreams(beginDateTime, endDateTime, type, ids, specialTypes, CancellationToken.None);

        /// <summary>
        /// The result's Ids come from ids, so a null ids gives streams for every Id but an empty
        /// Ids set; BeginRecord and EndRecord stay at their defaults. Cancellation throws
        /// OperationCanceledException between records.
        /// </summary>
        public MondoStreams ExtractMondoStreams(DateTime beginDateTime, DateTime endDateTime,
            byte type, IEnumerable<ulong> ids, IEnumerable<byte> specialTypes, CancellationToken cancellationToken)
        {
            var r = new MondoStreams(ids)
            {
                BeginDateTime = beginDateTime,
                EndDateTime = endDateTime
            };

            foreach (var mondoRecord in GetEnumerable(beginDateTime, endDateTime, type, ids))
            {
                cancellationToken.ThrowIfCancellationRequested();
                r.Append(mondoRecord, specialTypes);
            }

            return r;
        }

        public List<MondoRecord> ExtractMondoRecords(DateTime beginDateTime, DateTime endDateTime,
            byte type, IEnumerable<ulong> ids) =>
            GetEnumerable(beginDateTime, endDateTime, type, ids).ToList();

        /// <summary>
        /// Assigns new instances rather than clearing, so lists already returned by the queries are
        /// untouched.
        /// </summary>
        public void Reset()
        {
            lock (_locker)
            {
                _mondoRecords = new List<MondoRecord>();
                _dateRange = new DateRange();
            }
        }
    }

    public interface IHardwareIdTranslator
    {
        string[] Names { get; }
        string[] GetValues(ulong id);
    }
}
