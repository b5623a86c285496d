/*
 * Exercises the three buffer kinds: RAM, a single file, and a folder holding one file per time
 * span. Records go in through Append or RecordEvent and come back through the GetEnumerable
 * overloads, filtered by time range or by type and id. Each test builds its records with the
 * Record and Minutes helpers from the base class, starting at T0, and uses the base class's
 * temporary folder and file path. Disk buffers are opened in using blocks, so a second instance
 * can reopen what the first one wrote.
 */
using System;
using System.IO;
using System.Linq;
using Xunit;
using FileSpan = Ixviro.Mondo.FolderBasedMondoBuffer.FileSpan;

namespace Ixviro.Mondo.Tests
{
    public class BufferTests : MondoTestBase
    {
        [Fact]
        public void RamBuffer_RecordsAppendsReadsAndResets()
        {
            var buffer = new RamBasedMondoBuffer();
            // The stamped time is checked against a window between this moment and the moment
            // after the call, widened by a second on each side.
            var before = DateTime.UtcNow;
            buffer.RecordEvent(1, 5, 1.5, 3);
            buffer.Append(new[] { Record(2, 7, 1, T0), Record(1, 8, 2, T0.AddMinutes(1)), Record(2, 8, 3, T0.AddMinutes(2)) });

            // First() returns the RecordEvent record because it was added before the three
            // appended ones. The DateRange check below expects its time to be the latest of the
            // four.
            var stamped = buffer.GetEnumerable().First();
            Assert.Equal(DateTimeKind.Utc, stamped.DateTime.Kind);
            Assert.InRange(stamped.DateTime, before.AddSeconds(-1), DateTime.UtcNow.AddSeconds(1));
            Assert.Equal(4, buffer.GetEnumerable().Count());
            // Both ends of the range are inclusive, so the record at T0 + 1 min with value 2 is
            // kept.
            Assert.Equal(new[] { 1.0, 2.0 }, buffer.GetEnumerable(T0, T0.AddMinutes(1)).Select(r => r.Value));
            // Only Record(2, 8, 3) has both type 2 and id 8. Record(2, 7, …) has the wrong id, and
            // Record(1, 8, …) has the wrong type.
            Assert.Equal(new[] { 3.0 }, buffer.GetEnumerable(DateTime.MinValue, DateTime.MaxValue, 2, new ulong[] { 8 }).Select(r => r.Value));
            Assert.Equal((T0, stamped.DateTime), (buffer.DateRange.MinValue, buffer.DateRange.MaxValue));

            // After Reset, DateRange has no value at all rather than an empty range.
            buffer.Reset();
            Assert.Empty(buffer.GetEnumerable());
            Assert.False(buffer.DateRange.HasValue);
        }

        [Fact]
        public void FileBuffer_AppendsAfterHeaderReopensAndReads()
        {
            // The first instance writes 12 records and is disposed. The second reopens the file
            // and appends a 13th after them rather than writing over them.
            using(var buffer = new FileBasedMondoBuffer(_filePath, _ => { }))
            {
                buffer.Append(Minutes(12));
            }

            using(var buffer = new FileBasedMondoBuffer(_filePath, _ => { }))
            {
                buffer.Append(new[] { Record(2, 1, 12, T0.AddMinutes(12)) });

                // The length proves the layout: one header, then fixed-size records packed back to
                // back.
                Assert.Equal(MondoHeader.HeaderSize + 13 * MondoRecord.RecordSize, new FileInfo(_filePath).Length);
                var records = buffer.GetEnumerable();
                Assert.Equal(13, records.Count());
                Assert.Equal(Enumerable.Range(0, 13).Select(i => (double)i), records.Select(r => r.Value));
                // Minutes 5 through 8, both inclusive, hold the values 5 to 8.
                Assert.Equal(new[] { 5.0, 6, 7, 8 }, buffer.GetEnumerable(T0.AddMinutes(5), T0.AddMinutes(8)).Select(r => r.Value));

                // Every Minutes record has type 1, so type 2 with id 1 matches only the record
                // appended in the second session.
                Assert.Equal(new[] { 12.0 }, buffer.GetEnumerable(DateTime.MinValue, DateTime.MaxValue, 2, new ulong[] { 1 }).Select(r => r.Value));
                // Id 2 falls on odd minutes in Minutes. Up to and including T0 + 5 min, that gives
                // 1, 3 and 5.
                Assert.Equal(new[] { 1.0, 3.0, 5.0 }, buffer.GetEnumerable(DateTime.MinValue, T0.AddMinutes(5), 1, new ulong[] { 2 }).Select(r => r.Value));
                Assert.Equal((T0, T0.AddMinutes(12)), (buffer.DateRange.MinValue, buffer.DateRange.MaxValue));
            }
        }

        [Fact]
        public void FileBuffer_WriterThreadTakesEventsAndIgnoresAppend()
        {
            // With the writer thread on, the three appended records never reach the file. Only the
            // RecordEvent record is read back, and Flush is called before reading.
            using(var buffer = new FileBasedMondoBuffer(_filePath, _ => { }, useWriteThread: true))
            {
                buffer.Append(Minutes(3));
                buffer.RecordEvent(1, 3, 2.5, 7);
                buffer.Flush();

                var record = Assert.Single(buffer.GetEnumerable());
                Assert.Equal((3UL, 2.5, 7U), (record.Id, record.Value, record.Other));
            }

            // Reopened without the writer thread, the buffer still reads back exactly one record
            // after two more RecordEvent calls.
            using(var buffer = new FileBasedMondoBuffer(_filePath, _ => { }))
            {
                buffer.RecordEvent(1, 4, 1, 0);
                buffer.RecordEvent(Record(1, 4, 1, T0), true);

                Assert.Single(buffer.GetEnumerable());
            }
        }

        [Theory]
        [InlineData(FileSpan.Minute, 60, "202601011001.log", "202601011002.log")]
        [InlineData(FileSpan.Hour, 3600, "2026010111.log", "2026010112.log")]
        [InlineData(FileSpan.Day, 86400, "20260102.log", "20260103.log")]
        public void FolderBuffer_WritesFilePerSpanDeletesOldestAndReadsAcross(FileSpan fileSpan, int seconds, string second, string third)
        {
            var span = TimeSpan.FromSeconds(seconds);

            // The fourth argument keeps two spans of files. Passing false lets each record's own
            // time pick its file. With FileSpan.Hour, records at T0, T0 + 1 h and T0 + 2 h land in
            // three hourly files. Only the files for the last two hours remain.
            using(var buffer = new FolderBasedMondoBuffer(_folder, _ => { }, fileSpan, span * 2, false))
            {
                for(var i = 0; i < 3; ++i)
                {
                    buffer.RecordEvent(Record(1, 1, i, T0 + span * i));
                }

                buffer.Flush();
            }

            using(var buffer = new FolderBasedMondoBuffer(_folder, _ => { }, fileSpan, span * 2, false))
            {
                Assert.Equal(new[] { second, third }, Directory.GetFiles(_folder).Select(Path.GetFileName).OrderBy(name => name));
                // Value 0 is gone along with its deleted file.
                Assert.Equal(new[] { 1.0, 2.0 }, buffer.GetEnumerable(T0, T0 + span * 3).Select(r => r.Value));
                Assert.Equal(new[] { 2.0 }, buffer.GetEnumerable(T0 + span * 2, T0 + span * 3).Select(r => r.Value));
                // The range starts halfway through the second span, so value 1 at T0 + span falls
                // before the start even though its file overlaps the range.
                Assert.Equal(new[] { 2.0 }, buffer.GetEnumerable(T0 + span * 1.5, T0 + span * 2.25).Select(r => r.Value));
            }
        }

        [Fact]
        public void FolderBuffer_UsesComputerClockWhenAsked()
        {
            // The name is taken both before and after the write, since the hour may roll over in
            // between.
            var before = DateTime.UtcNow.ToString("yyyyMMddHH") + ".log";

            // Passing true makes the file name follow the computer clock rather than the record's
            // T0.
            using(var buffer = new FolderBasedMondoBuffer(_folder, _ => { }, FileSpan.Hour, TimeSpan.FromDays(1), true))
            {
                buffer.RecordEvent(Record(1, 1, 1, T0));
                buffer.Flush();
            }

            var after = DateTime.UtcNow.ToString("yyyyMMddHH") + ".log";
            Assert.Contains(Path.GetFileName(Assert.Single(Directory.GetFiles(_folder))), new[] { before, after });
        }

        [Fact]
        public void FolderBuffer_OpensBesideFilesNotNamedByDate()
        {
            // A .log file whose name is not a date must not stop the buffer from opening, and it
            // contributes no records.
            File.WriteAllText(Path.Combine(_folder, "notadate00.log"), "");

            using(var buffer = new FolderBasedMondoBuffer(_folder, _ => { }, FileSpan.Hour, TimeSpan.FromDays(1), false))
            {
                Assert.Empty(buffer.GetEnumerable());
            }
        }

        [Fact]
        public void FolderBuffer_ReleasesItsWatcherOnDispose()
        {
            for(var i = 0; i < 200; ++i) // more than Linux's default limit of 128 watchers
            {
                // There is no assertion. The test passes as long as none of the 200 constructions
                // throws.
                new FolderBasedMondoBuffer(_folder, _ => { }, FileSpan.Hour, TimeSpan.FromDays(1), false).Dispose();
            }
        }

        [Fact]
        public void DisposedBuffers_ThrowOnRead()
        {
            var fileBuffer = new FileBasedMondoBuffer(_filePath, _ => { });
            var folderBuffer = new FolderBasedMondoBuffer(Path.Combine(_folder, "folder"), _ => { }, FileSpan.Hour, TimeSpan.FromDays(1), false);
            fileBuffer.Dispose();
            folderBuffer.Dispose();

            // After Dispose, reading, extracting and exporting all throw on both buffer kinds.
            // This includes TryExport, which otherwise reports failure as false.
            foreach(var buffer in new MondoBufferBase[] { fileBuffer, folderBuffer })
            {
                Assert.Throws<ObjectDisposedException>(() => buffer.GetEnumerable());
                Assert.Throws<ObjectDisposedException>(() => buffer.GetEnumerable(T0, T0));
                Assert.Throws<ObjectDisposedException>(() => buffer.ExtractMondoRecords(T0, T0, 1, new ulong[] { 1 }));
                Assert.Throws<ObjectDisposedException>(() => buffer.ExtractWithLeadAndLag(T0, T0, 1, new ulong[] { 1 }));
                Assert.Throws<ObjectDisposedException>(() => buffer.TryExport(_folder, T0, T0, null));
            }
        }
    }
}
