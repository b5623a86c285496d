/*
 * Keeps the bookkeeping for a fixed-capacity ring of records stored after a header block, and an
 * in-memory index from minutes to record numbers. MondoHeader reads and writes the header fields,
 * tracks the oldest and next slot positions, moves them on each Append and answers whether a slot
 * number currently holds data. MondoIndex maps minute-rounded timestamps to the first record
 * number seen in that minute, drops minutes as they expire and finds the nearest stored minute for
 * a lookup. Record numbers are slot positions from 0 to MaxRecords - 1, with -1 meaning none.
 */
namespace Ixviro.Mondo
{
    using Ixviro.Cornerstone.Common;
    using Ixviro.Cornerstone.Common.Mathematics;
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;

    public class MondoHeader
    {
        /// <summary>
        /// Byte offset where records begin; Read's version 0 branch subtracts it from the stream
        /// length before dividing by the record size.
        /// </summary>
        public const long HeaderSize = 1024;
        public const byte CurrentVersion = 1;

        public enum EType
        {
            InstrumentMonitor,
            SingleAnalysis
        }

        public MondoHeader(long maxRecords)
        {
            Version = CurrentVersion;
            Type = EType.InstrumentMonitor;
            MaxRecords = maxRecords;
            OldestRecord = 0;
            NextRecord = 0;
            Product = "";
        }

        public MondoHeader() : this(0)
        {
        }

        public byte Version { get; private set; }

        public EType Type { get; private set; }

        public long MaxRecords { get; private set; }

        public long OldestRecord { get; private set; }

        public long NextRecord { get; private set; }

        public string Product { get; private set; }

        /// <summary>
        /// Counts occupied slots across the wrap: with MaxRecords 10, OldestRecord 7 and NextRecord
        /// 3 the count is 10 - 7 + 3 = 6, slots 7, 8, 9, 0, 1 and 2.
        /// </summary>
        public long Records => NextRecord >= OldestRecord ?
            NextRecord - OldestRecord : MaxRecords - OldestRecord + NextRecord;

        /// <summary>
        /// The slot just before NextRecord, wrapping to MaxRecords - 1 when NextRecord is 0.
        /// </summary>
        public long YoungestRecord => Records == 0 ? -1 : DecrementRecordWithNoCheck(NextRecord);

        /// <summary>
        /// Full at MaxRecords - 1 records because one slot stays free; if NextRecord could land on
        /// OldestRecord, Records would read 0 for a full ring.
        /// </summary>
        public bool IsFull => (Records + 1) == MaxRecords;

        /// <summary>
        /// A version 0 header stores no fields, so the count is derived from the stream length: a
        /// 1324-byte stream gives (1324 - 1024) / 30 = 10 records and NextRecord 10. Any other
        /// unknown version changes only Version, and an exception is swallowed, keeping whatever
        /// fields were read before it.
        /// </summary>
        public void Read(BinaryReader binaryReader)
        {
            try
            {
                Version = binaryReader.ReadByte();
                if (Version == CurrentVersion)
                {
                    Type = (EType)binaryReader.ReadByte();
                    MaxRecords = binaryReader.ReadInt64();
                    OldestRecord = binaryReader.ReadInt64();
                    NextRecord = binaryReader.ReadInt64();
                    Product = binaryReader.ReadString();
                }
                else if (Version == 0)
                {
                    var records = Math.Max(0, (binaryReader.BaseStream.Length - HeaderSize) /
                        MondoRecord.RecordSize);

                    Version = CurrentVersion;
                    Type = EType.InstrumentMonitor;
                    MaxRecords = Math.Max(MaxRecords, records);
                    OldestRecord = 0;
                    NextRecord = records;
                    Product = "";
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Always stamps CurrentVersion whatever Version holds; the field order must match Read,
        /// and BinaryWriter length-prefixes the string.
        /// </summary>
        public void Write(BinaryWriter binaryWriter)
        {
            binaryWriter.Write(CurrentVersion);
            binaryWriter.Write((byte)Type);
            binaryWriter.Write(MaxRecords);
            binaryWriter.Write(OldestRecord);
            binaryWriter.Write(NextRecord);
            binaryWriter.Write(Product);
        }

        /// <summary>
        /// When the new NextRecord reaches OldestRecord the oldest slot is given up: with
        /// MaxRecords 4, OldestRecord 0 and NextRecord 3, NextRecord becomes 0 and OldestRecord 1,
        /// leaving 3 records.
        /// </summary>
        public void Append()
        {
            NextRecord = IncrementRecordWithNoCheck(NextRecord);
            if (NextRecord == OldestRecord)
            {
                OldestRecord = IncrementRecordWithNoCheck(OldestRecord);
            }
        }

        private long IncrementRecordWithNoCheck(long record)
        {
            ++record;
            if (record >= MaxRecords)
            {
                record = 0;
            }
            return record;
        }

        private long DecrementRecordWithNoCheck(long record)
        {
            if (record <= 0)
            {
                record = MaxRecords - 1;
            }
            else
            {
                --record;
            }
            return record;
        }

        /// <summary>
        /// Returns -1 when the input is not occupied or the step leaves the occupied range, so
        /// stepping past YoungestRecord, or before OldestRecord in DecrementRecord, ends a walk.
        /// </summary>
        public long IncrementRecord(long record)
        {
            if (!IsValidRecord(record))
            {
                return -1;
            }

            record = IncrementRecordWithNoCheck(record);
            if (!IsValidRecord(record))
            {
                return -1;
            }

            return record;
        }

        public long DecrementRecord(long record)
        {
            if (!IsValidRecord(record))
            {
                return -1;
            }

            record = DecrementRecordWithNoCheck(record);
            if (!IsValidRecord(record))
            {
                return -1;
            }

            return record;
        }

        /// <summary>
        /// With MaxRecords 10, OldestRecord 7 and NextRecord 3 the valid slots are 7 to 9 and 0 to
        /// 2.
        /// </summary>
        public bool IsValidRecord(long record)
        {
            if ((record < 0) || (record >= MaxRecords) || (Records == 0))
            {
                return false;
            }
            else
            {
                if (OldestRecord <= NextRecord)
                {
                    return (record >= OldestRecord) && (record < NextRecord);
                }
                else
                {
                    return (record < NextRecord) || ((record >= OldestRecord));
                }
            }
        }

        public override string ToString()
        {
            var r = "";
            r += $"Version: {Version}";
            r += $", Type: {Type}";
            r += $", MaxRecords: {MaxRecords}";
            r += $", OldestRecord: {OldestRecord}";
            r += $", NextRecord: {NextRecord}";
            r += $", Product: {Product}";
            r += $", Version: {Version}";

            return r;
        }
    }

    /// <summary>
    /// Every member runs under _locker, so Add, Expired and FindClosest can be called from
    /// different threads.
    /// </summary>
    public class MondoIndex
    {
        private readonly Dictionary<DateTime, long> _data = new Dictionary<DateTime, long>();
        private readonly object _locker = new object();
        private DateTime _lastAdded = DateTime.MinValue; // needed for repeated adds in a row
        private DateTime _lastExpired = DateTime.MinValue; // needed for repeated removes in a row

        /// <summary>
        /// Consecutive calls in the same minute return after one comparison, and a minute already
        /// present keeps its first record number.
        /// </summary>
        public void Add(DateTime dateTime, long record) // for speed
        {
            lock (_locker)
            {
                dateTime = dateTime.RoundToClosestMinute();
                if (dateTime != _lastAdded)
                {
                    _lastAdded = dateTime;
                    if (!_data.ContainsKey(dateTime))
                    {
                        _data.Add(dateTime, record);
                    }
                }
            }
        }

        /// <summary>
        /// Repeated calls for the same minute in a row skip the lookup.
        /// </summary>
        public void Expired(DateTime dateTime) // for speed
        {
            lock (_locker)
            {
                dateTime = dateTime.RoundToClosestMinute();
                if (dateTime != _lastExpired)
                {
                    _lastExpired = dateTime;
                    if (_data.ContainsKey(dateTime))
                    {
                        _data.Remove(dateTime);
                    }
                }
            }
        }

        /// <summary>
        /// An exact minute hit returns at once; otherwise all entries are scanned for the smallest
        /// absolute difference, ties going to the first enumerated, and -1 comes back for an empty
        /// index.
        /// </summary>
        public long FindClosest(DateTime dateTime)
        {
            lock (_locker)
            {
                long record = -1;
                dateTime = dateTime.RoundToClosestMinute();
                if (_data.TryGetValue(dateTime, out record))
                {
                    return record;
                }

                var d = TimeSpan.MaxValue;
                long r = -1;
                foreach (KeyValuePair<DateTime, long> data in _data)
                {
                    TimeSpan duration = (data.Key - dateTime).Duration();
                    if (duration < d)
                    {
                        r = data.Value;
                        d = duration;
                    }
                }

                return r;
            }
        }
    }
}
