/*
 * Defines the fixed-size record kept by a buffer, a queue entry wrapping one record, and the
 * per-Id series built from records. MondoRecord writes itself in a fixed byte layout stamped with
 * the current version and reads back older layouts, normalising timestamps by version.
 * MondoStreams groups records by Id into TraceData series under a lock, inserting NaN points
 * across series for records of special types, and can test whether it covers a requested id set
 * and time range. IMondoBuffer is the contract buffers expose for recording, appending and
 * querying records.
 */
namespace Ixviro.Mondo
{
    using Ixviro.Cornerstone.Common;
    using Ixviro.Cornerstone.Common.Mathematics;
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Threading;

    public struct MondoRecord
    {
        /// <summary>
        /// Layout: byte 0 version, byte 1 type, bytes 2-9 Id, 10-17 UTC ticks, 18-25 Value, 26-29
        /// Other, so 1 + 1 + 8 + 8 + 8 + 4 = 30.
        /// </summary>
        public const byte RecordSize = 30;
        public const byte CurrentVersion = 3;

        /// <summary>
        /// The RAM buffer's filter treats this type as matching every type.
        /// </summary>
        public const byte UnknownType = 0xFF;

        public byte Version { get; set; }
        public byte Type { get; set; }

        public ulong Id { get; set; }

        public double Value { get; set; }

        public uint Other { get; set; }

        /// <summary>
        /// Only the Empty instance sets this; a default or newly initialised record is not empty.
        /// </summary>
        public bool IsEmpty { get; private set; }

        public static MondoRecord Empty { get; } = new MondoRecord { IsEmpty = true };

        public bool HasData => !IsEmpty;

        public DateTime DateTime { get; set; }

        public ulong RecordId => BitPacker.SetBits(
            Id, 55, 48, // 8 bits, 48-55.
            Type, 7, 0 // 8 bits, 0-7.
        );

        /// <summary>
        /// Empty records and a null writer produce no bytes. The date goes out as UTC ticks, and
        /// ToUniversalTime treats a DateTime of Unspecified kind as local; BitConverter uses the
        /// machine's byte order.
        /// </summary>
        public void Write(BinaryWriter binaryWriter)
        {
            if (IsEmpty)
            {
                return;
            }

            if (binaryWriter == null)
            {
                return;
            }

            var buffer = new byte[RecordSize];
            buffer[0] = CurrentVersion;
            buffer[1] = Type;
            Array.Copy(BitConverter.GetBytes(Id), 0, buffer, 2, 8);
            Array.Copy(BitConverter.GetBytes(DateTime.ToUniversalTime().Ticks), 0, buffer, 10, 8);
            Array.Copy(BitConverter.GetBytes(Value), 0, buffer, 18, 8);
            Array.Copy(BitConverter.GetBytes(Other), 0, buffer, 26, 4);
            binaryWriter.Write(buffer, 0, RecordSize);
        }

        /// <summary>
        /// Mutates this struct, so call it on a variable, not a copy. Returns false with fields
        /// unchanged when the reader yields fewer than RecordSize bytes, as at end of stream,
        /// though those bytes are still consumed.
        /// </summary>
        public bool Read(BinaryReader binaryReader)
        {
            if (binaryReader == null)
            {
                return false;
            }

            var buffer = new byte[RecordSize];
            if (binaryReader.Read(buffer, 0, RecordSize) != RecordSize)
            {
                return false;
            }

            Version = buffer[0];
            Type = buffer[1];
            Id = BitConverter.ToUInt64(buffer, 2);
            var ticks = BitConverter.ToInt64(buffer, 10);
            Value = BitConverter.ToDouble(buffer, 18);
            Other = BitConverter.ToUInt32(buffer, 26);

            // Version 1 ticks go through DateTime.FromBinary, which restores the kind, and local
            // values become UTC; version 2 ticks are kept as local time; version 3 and any unknown
            // version are read as UTC.
            switch (Version)
            {
                case 1:
                    DateTime = DateTime.FromBinary(ticks);
                    if (DateTime.Kind == DateTimeKind.Local)
                    {
                        DateTime = DateTime.ToUniversalTime();
                    }
                    break;

                case 2:
                    DateTime = new DateTime(ticks, DateTimeKind.Local);
                    break;

                default:
                    DateTime = new DateTime(ticks, DateTimeKind.Utc);
                    break;
            }

            return true;
        }
    }

    public class MondoRecordQueueItem
    {
        public MondoRecordQueueItem(MondoRecord mondoRecord, bool wait, bool isRealTimeEvent)
        {
            MondoRecord = mondoRecord;
            Wait = wait;
            IsRealTimeEvent = isRealTimeEvent;
            // The event starts unsignalled and exists only when wait is true, so check Wait before
            // waiting on it.
            WrittenEvent = wait ? new AutoResetEvent(false) : null;
        }

        public MondoRecord MondoRecord { get; private set; }

        public bool Wait { get; private set; }

        public bool IsRealTimeEvent { get; private set; }

        public AutoResetEvent WrittenEvent { get; private set; }
    }

    /// <summary>
    /// The series dictionary is guarded by _locker; the range properties and Ids are not.
    /// </summary>
    public class MondoStreams
    {
        private readonly object _locker = new object();
        private readonly Dictionary<ulong, TraceData> _mondoStreams = new Dictionary<ulong, TraceData>();

        public MondoStreams() => Ids = new HashSet<ulong>();

        /// <summary>
        /// A null ids sequence gives an empty set.
        /// </summary>
        public MondoStreams(IEnumerable<ulong> ids) => Ids = new HashSet<ulong>(ids ?? Enumerable.Empty<ulong>());

        /// <summary>
        /// In UTC.
        /// </summary>
        public DateTime BeginDateTime { get; set; }

        /// <summary>
        /// In UTC.
        /// </summary>
        public DateTime EndDateTime { get; set; }

        public long BeginRecord { get; set; }

        public long EndRecord { get; set; }

        public HashSet<ulong> Ids { get; private set; }

        /// <summary>
        /// Mirrors Append but adds points through PrefixTracePoint.
        /// </summary>
        public void Prefix(MondoRecord mondoRecord, IEnumerable<byte> specialTypes)
        {
            lock (_locker)
            {
                if (specialTypes != null && specialTypes.Any(st => st == mondoRecord.Type))
                {
                    foreach (KeyValuePair<ulong, TraceData> mondoStreamPair in _mondoStreams)
                    {
                        mondoStreamPair.Value.PrefixTracePoint(mondoRecord.DateTime, double.NaN);
                    }
                    return;
                }

                if (!_mondoStreams.TryGetValue(mondoRecord.Id, out TraceData traceData))
                {
                    traceData = new TraceData();
                    _mondoStreams.Add(mondoRecord.Id, traceData);
                }

                traceData.PrefixTracePoint(mondoRecord.DateTime, mondoRecord.Value);
            }
        }

        /// <summary>
        /// A record whose type is in specialTypes adds a NaN point at its time to every series
        /// existing so far and creates none, so series created later lack that point; other records
        /// get or create the series for their Id.
        /// </summary>
        public void Append(MondoRecord mondoRecord, IEnumerable<byte> specialTypes)
        {
            lock (_locker)
            {
                if (specialTypes != null && specialTypes.Any(st => st == mondoRecord.Type))
                {
                    foreach (KeyValuePair<ulong, TraceData> mondoStreamPair in _mondoStreams)
                    {
                        mondoStreamPair.Value.AppendTracePoint(mondoRecord.DateTime, double.NaN);
                    }
                    return;
                }

                if (!_mondoStreams.TryGetValue(mondoRecord.Id, out TraceData traceData))
                {
                    traceData = new TraceData();
                    _mondoStreams.Add(mondoRecord.Id, traceData);
                }

                traceData.AppendTracePoint(mondoRecord.DateTime, mondoRecord.Value);
            }
        }

        /// <summary>
        /// Returns the stored instance itself, so changes to it show here; an unknown id gets a
        /// fresh empty series that is not stored.
        /// </summary>
        public TraceData TraceData(ulong id)
        {
            lock (_locker)
            {
                if (_mondoStreams.TryGetValue(id, out TraceData traceData))
                {
                    return traceData;
                }

                return new TraceData();
            }
        }

        /// <summary>
        /// Each series goes through the TraceData copy constructor, so the clone gets separate
        /// series instances.
        /// </summary>
        public MondoStreams Clone()
        {
            lock (_locker)
            {
                var r = new MondoStreams();
                r.BeginDateTime = BeginDateTime;
                r.BeginRecord = BeginRecord;
                r.EndDateTime = EndDateTime;
                r.EndRecord = EndRecord;
                foreach (var id in Ids)
                {
                    r.Ids.Add(id);
                }
                foreach (var mondoStreamPair in _mondoStreams)
                {
                    r._mondoStreams.Add(mondoStreamPair.Key, new TraceData(mondoStreamPair.Value));
                }
                return r;
            }
        }

        public bool Matches(ulong[] ids, DateTime beginDateTime, DateTime endDateTime) =>
            BeginDateTime == beginDateTime && endDateTime == EndDateTime && Contains(ids);

        /// <summary>
        /// Stored 10:00-11:00 and requested 10:30-12:00 pass the first test, since the requested
        /// start lies inside the stored range.
        /// </summary>
        public bool Overlaps(ulong[] ids, DateTime beginDateTime, DateTime endDateTime) =>
            (BeginDateTime <= beginDateTime && beginDateTime <= EndDateTime || // Left overlaps with existing
            BeginDateTime <= endDateTime && endDateTime <= EndDateTime || // Right overlaps with existing
            beginDateTime <= BeginDateTime && EndDateTime <= endDateTime) && // Encloses existing
            Contains(ids);

        /// <summary>
        /// An empty array returns true; a null array makes Enumerable.All throw.
        /// </summary>
        public bool Contains(ulong[] ids) => ids.All(id => Ids.Contains(id));
    }

    public interface IMondoBuffer : IDisposable
    {
        void RecordEvent(byte type, ulong id, double value, uint other);

        void RecordEvent(MondoRecord mondoRecord, bool wait = false);

        void Append(IEnumerable<MondoRecord> source);

        void Flush();

        DateRange DateRange { get; }

        IEnumerable<MondoRecord> GetEnumerable();

        IEnumerable<MondoRecord> GetEnumerable(DateTime beginDateTime, DateTime endDateTime);

        IEnumerable<MondoRecord> GetEnumerable(DateTime beginDateTime, DateTime endDateTime, byte type, IEnumerable<ulong> ids);

        MondoStreams ExtractMondoStreams(DateTime beginDateTime, DateTime endDateTime,
            byte type, IEnumerable<ulong> ids, IEnumerable<byte> specialTypes);

        List<MondoRecord> ExtractMondoRecords(DateTime beginDateTime, DateTime endDateTime,
            byte type, IEnumerable<ulong> ids);
    }
}
