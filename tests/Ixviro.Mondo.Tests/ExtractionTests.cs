/*
 * Checks how data leaves a buffer: per-id streams with NaN gaps, thinning by resolution and
 * cancellation, MondoStreams' prefixing, cloning and range matching, record extraction with lead
 * and lag, CSV export and axis widening. RAM and file buffers are fed the same records and are
 * expected to give the same streams.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Ixviro.Mondo.Tests
{
    public class ExtractionTests : MondoTestBase
    {
        private static readonly ulong[] _ids = { 1, 2 };
        /// <summary>
        /// Type 9 is the special type. The stream tests show that a type-9 record puts a NaN into
        /// every trace.
        /// </summary>
        private static readonly byte[] _specialTypes = { 9 };

        /// <summary>
        /// Supplies the extra CSV columns: Names gives their headers, and GetValues gives each id's
        /// cells.
        /// </summary>
        private class Translator : IHardwareIdTranslator
        {
            public string[] Names => new[] { "Name", "Unit" };

            public string[] GetValues(ulong id) => new[] { "Sensor " + id, "mV" };
        }

        [Fact]
        public void Streams_OneTracePerIdWithGapsResolutionAndCancellation()
        {
            // Id 1 is recorded at 0 s, 3 s and 3.5 s, and id 2 at 1 s. The type-9 record at 2 s
            // sits between them.
            var records = new[]
            {
                Record(1, 1, 1, T0), Record(1, 2, 2, T0.AddSeconds(1)), Record(9, 1, 0, T0.AddSeconds(2)),
                Record(1, 1, 3, T0.AddSeconds(3)), Record(1, 1, 4, T0.AddSeconds(3.5))
            };

            var ramBuffer = new RamBasedMondoBuffer();
            ramBuffer.Append(records);
            var streams = ramBuffer.ExtractMondoStreams(T0, T0.AddMinutes(1), MondoRecord.UnknownType, _ids, _specialTypes);
            // The type-9 record at 2 s becomes the NaN in both traces: after value 1 in trace 1,
            // and after value 2 in trace 2.
            Assert.Equal(new[] { 1, double.NaN, 3, 4 }, streams.TraceData(1).Values);
            Assert.Equal(new[] { 2, double.NaN }, streams.TraceData(2).Values);
            // With null ids, trace 2 still comes out with the same values.
            Assert.Equal(new[] { 2, double.NaN }, ramBuffer.ExtractMondoStreams(T0, T0.AddMinutes(1), MondoRecord.UnknownType, null, _specialTypes).TraceData(2).Values);

            using(var fileBuffer = new FileBasedMondoBuffer(_filePath, _ => { }))
            {
                fileBuffer.Append(records);
                // At a one-second resolution, the point at 3.5 s, half a second after the one at 3
                // s, is dropped.
                var thinned = fileBuffer.ExtractMondoStreams(T0, T0.AddMinutes(1), MondoRecord.UnknownType, _ids, _specialTypes,
                    TimeSpan.FromSeconds(1), CancellationToken.None);
                Assert.Equal(new[] { 1, double.NaN, 3 }, thinned.TraceData(1).Values);
                Assert.Equal(new[] { 2, double.NaN }, fileBuffer.ExtractMondoStreams(T0, T0.AddMinutes(1), MondoRecord.UnknownType, null, _specialTypes).TraceData(2).Values);

                // A token that is already cancelled makes the extraction throw instead of
                // returning.
                Assert.Throws<OperationCanceledException>(() => fileBuffer.ExtractMondoStreams(T0, T0.AddMinutes(1),
                    MondoRecord.UnknownType, _ids, _specialTypes, new CancellationToken(true)));
            }
        }

        [Fact]
        public void Streams_PrefixCloneAndMatching()
        {
            var streams = new MondoStreams(_ids) { BeginDateTime = T0, EndDateTime = T0.AddMinutes(10) };
            streams.Append(Record(1, 1, 2, T0.AddMinutes(1)), null);
            // The clone is taken before both prefixes, and it keeps only value 2 afterwards.
            var clone = streams.Clone();
            streams.Prefix(Record(1, 1, 1, T0), null);
            // Prefixing a type-9 record with the special types puts a NaN, dated T0, in front of
            // the trace.
            streams.Prefix(Record(9, 0, 0, T0), _specialTypes);

            Assert.Equal(new[] { double.NaN, 1, 2 }, streams.TraceData(1).Values);
            Assert.Equal(new[] { T0, T0, T0.AddMinutes(1) }, streams.TraceData(1).DateTimes);
            Assert.Equal(new[] { 2.0 }, clone.TraceData(1).Values);

            // Matches requires the exact range. Overlaps holds when either end or both ends reach
            // into T0 to T0 + 10 min, and fails for 11 to 15 min.
            Assert.True(clone.Matches(_ids, T0, T0.AddMinutes(10)));
            Assert.False(clone.Matches(_ids, T0, T0.AddMinutes(5)));
            Assert.True(clone.Overlaps(_ids, T0.AddMinutes(-5), T0.AddMinutes(5)));
            Assert.True(clone.Overlaps(_ids, T0.AddMinutes(5), T0.AddMinutes(15)));
            Assert.True(clone.Overlaps(_ids, T0.AddMinutes(-5), T0.AddMinutes(15)));
            Assert.False(clone.Overlaps(_ids, T0.AddMinutes(11), T0.AddMinutes(15)));
            Assert.False(clone.Contains(new ulong[] { 1, 3 }));
        }

        [Fact]
        public void Records_ExtractRangeAndLeadAndLag()
        {
            using(var buffer = new FileBasedMondoBuffer(_filePath, _ => { }))
            {
                buffer.Append(Minutes(20));

                // Id 2 falls on odd minutes. Up to T0 + 3 min, that gives values 1 and 3.
                Assert.Equal(new[] { 1.0, 3.0 }, buffer.ExtractMondoRecords(DateTime.MinValue, T0.AddMinutes(3), 1, new ulong[] { 2 }).Select(r => r.Value));

                // Each id gets the record just before the start and the first record at or after
                // the end. For id 1, that is 6 before 8, and 12 at the end. For id 2, it is 7
                // before, and 13 after the end.
                var leadAndLag = buffer.ExtractWithLeadAndLag(T0.AddMinutes(8), T0.AddMinutes(12), 1, _ids);
                Assert.Equal(new[] { 6.0, 8, 10, 12 }, leadAndLag[1].Select(r => r.Value));
                Assert.Equal(new[] { 7.0, 9, 11, 13 }, leadAndLag[2].Select(r => r.Value));

                // A range whose start is after its end yields an empty result.
                Assert.Empty(buffer.ExtractWithLeadAndLag(T0.AddMinutes(12), T0.AddMinutes(8), 1, _ids));
            }
        }

        [Fact]
        public void Export_WritesCsvIntoTheFolder()
        {
            var exportFolder = Directory.CreateDirectory(Path.Combine(_folder, "export")).FullName;

            var culture = CultureInfo.CurrentCulture;
            // The expected lines show 0.5 with a point, so the export must not follow the current
            // culture. The finally block restores that culture even if an assertion fails.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE"); // a comma for the decimal separator

            try
            {
                using(var buffer = new FileBasedMondoBuffer(_filePath, _ => { }))
                {
                    buffer.Append(new[] { Record(1, 1, 0.5, T0), Record(1, 2, 1, T0.AddMinutes(1)), Record(1, 1, 2, T0.AddMinutes(2)) });

                    // Only the records up to T0 + 1 min are exported. A folder that does not exist
                    // makes TryExport return false.
                    Assert.True(buffer.TryExport(exportFolder, DateTime.MinValue, T0.AddMinutes(1), new Translator()));
                    Assert.False(buffer.TryExport(Path.Combine(_folder, "missing"), DateTime.MinValue, T0, new Translator()));
                }
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }

            // Each row holds the version, the local time in round-trip "o" format, the type, the
            // id prefixed with X, the value, other, and then the translator's columns.
            Assert.Equal(new[]
            {
                "Version,DateTime,Type,Id,Value,Other,Name,Unit",
                $"3,{T0.ToLocalTime():o},1,X1,0.5,0,Sensor 1,mV",
                $"3,{T0.AddMinutes(1).ToLocalTime():o},1,X2,1,0,Sensor 2,mV"
            }, File.ReadAllLines(Path.Combine(exportFolder, "MondoExport.csv")));
        }

        /// <summary>
        /// Two records bound the range, and ComputeAxis(10) widens it outward to multiples of a
        /// round step. In the third case, T0 is 10:00 UTC, so the 6-hour marks fall four hours
        /// before T0 and 56 hours after it.
        /// </summary>
        [Theory]
        [InlineData(3, 50, 0, 50)] // 4.7 s a step: 5 s
        [InlineData(200, 2900, 0, 3000)] // 4.5 min a step: 5 min
        [InlineData(1800, 190800, -14400, 201600)] // 5.25 h a step: 6 h
        [InlineData(0, 0, 0, 0)]
        public void Axis_WidensTheDateRangeToRoundSteps(int firstSeconds, int lastSeconds, int minSeconds, int maxSeconds)
        {
            using(var buffer = new FileBasedMondoBuffer(_filePath, _ => { }))
            {
                buffer.Append(new[] { Record(1, 1, 0, T0.AddSeconds(firstSeconds)), Record(1, 1, 0, T0.AddSeconds(lastSeconds)) });

                var axis = buffer.ComputeAxis(10);
                Assert.Equal((T0.AddSeconds(minSeconds), T0.AddSeconds(maxSeconds)), (axis.MinValue, axis.MaxValue));
                // ComputeAxis leaves DateRange itself at the raw first and last times.
                Assert.Equal((T0.AddSeconds(firstSeconds), T0.AddSeconds(lastSeconds)), (buffer.DateRange.MinValue, buffer.DateRange.MaxValue));
            }
        }
    }
}
