/*
 * Tests the binary formats. It writes and reads records whose time field is read according to the
 * version byte, checks the header's ring-buffer bookkeeping, reads a header of version zero from
 * the stream length alone, and looks up minute index entries. Records and headers are
 * round-tripped through in-memory streams.
 */
using System;
using System.IO;
using Xunit;

namespace Ixviro.Mondo.Tests
{
    public class FormatTests
    {
        private static readonly DateTime T0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);

        private static MondoRecord ReadRecord(byte[] bytes)
        {
            var record = new MondoRecord();
            Assert.True(record.Read(new BinaryReader(new MemoryStream(bytes))));
            return record;
        }

        [Fact]
        public void Record_WritesAndReadsThirtyBytesInEachTimeVersion()
        {
            var stream = new MemoryStream();
            new MondoRecord { Type = 4, Id = 0x1234, Value = 2.5, Other = 9, DateTime = T0 }.Write(new BinaryWriter(stream));
            // Writing Empty adds no bytes, since the total after both writes is exactly one
            // RecordSize.
            MondoRecord.Empty.Write(new BinaryWriter(stream));
            var bytes = stream.ToArray();
            Assert.Equal(MondoRecord.RecordSize, bytes.Length);

            var record = ReadRecord(bytes);
            Assert.Equal(((byte)3, (byte)4, 0x1234UL, 2.5, 9U), (record.Version, record.Type, record.Id, record.Value, record.Other));
            Assert.Equal((T0, DateTimeKind.Utc), (record.DateTime, record.DateTime.Kind));
            // In the expected value, the lowest byte holds the type 4, and 0x34, the low byte of
            // the id 0x1234, sits from bit 48 up.
            Assert.Equal(0x0034_0000_0000_0004UL, record.RecordId);

            // Byte 0 holds the version and bytes 10 to 17 hold the time. Under version 1, the
            // ToBinary form of local time is read back as UTC T0.
            bytes[0] = 1;
            Array.Copy(BitConverter.GetBytes(T0.ToLocalTime().ToBinary()), 0, bytes, 10, 8);
            record = ReadRecord(bytes);
            Assert.Equal((T0, DateTimeKind.Utc), (record.DateTime, record.DateTime.Kind));

            // Under version 2, the raw ticks come back as Local time without conversion.
            // TimeZoneFixer.AdjustForTimeZoneBug converts such values to UTC.
            bytes[0] = 2;
            Array.Copy(BitConverter.GetBytes(T0.Ticks), 0, bytes, 10, 8);
            record = ReadRecord(bytes);
            Assert.Equal((T0.Ticks, DateTimeKind.Local), (record.DateTime.Ticks, record.DateTime.Kind));
        }

        [Fact]
        public void Header_KeepsRingBufferBookkeepingAndReadsVersionZeroFromLength()
        {
            var header = new MondoHeader(3);
            header.Append();
            Assert.False(header.IsFull);
            header.Append();
            header.Append();

            // A capacity of 3 holds two records once full. The next slot has wrapped to 0, the
            // oldest is at 1, the youngest is at 2, and slot 0 is not a valid record.
            Assert.Equal((2L, 1L, 0L, 2L, true), (header.Records, header.OldestRecord, header.NextRecord, header.YoungestRecord, header.IsFull));
            Assert.False(header.IsValidRecord(0));
            // Stepping past the youngest record, or back before the oldest, gives -1.
            Assert.Equal((2L, -1L), (header.IncrementRecord(1), header.IncrementRecord(2)));
            Assert.Equal((1L, -1L), (header.DecrementRecord(2), header.DecrementRecord(1)));

            var stream = new MemoryStream();
            header.Write(new BinaryWriter(stream));
            stream.Position = 0;
            var read = new MondoHeader();
            read.Read(new BinaryReader(stream));
            Assert.Equal(header.ToString(), read.ToString());

            var versionZero = new MondoHeader();
            // A stream of zeros one header plus five records long reads as version zero. It is
            // brought up to CurrentVersion, and its counts come from the length: 5 records, with
            // the youngest at 4.
            versionZero.Read(new BinaryReader(new MemoryStream(new byte[MondoHeader.HeaderSize + 5 * MondoRecord.RecordSize])));
            Assert.Equal((MondoHeader.CurrentVersion, 5L, 5L, 4L), (versionZero.Version, versionZero.Records, versionZero.MaxRecords, versionZero.YoungestRecord));
        }

        [Fact]
        public void Index_FindsClosestRoundedMinuteUntilExpired()
        {
            var index = new MondoIndex();
            // An empty index returns -1.
            Assert.Equal(-1, index.FindClosest(T0));

            index.Add(T0.AddSeconds(40), 1);
            index.Add(T0.AddMinutes(5), 2);
            // T0 + 70 s is closest to the entry added at 40 s. T0 + 4 min is closer to the
            // 5-minute entry.
            Assert.Equal(1, index.FindClosest(T0.AddSeconds(70)));
            Assert.Equal(2, index.FindClosest(T0.AddMinutes(4)));

            // After Expired at T0 + 1 min, the first entry is gone, so even T0 finds entry 2.
            index.Expired(T0.AddMinutes(1));
            Assert.Equal(2, index.FindClosest(T0));
        }
    }
}
