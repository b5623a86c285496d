/*
 * Reads records forward from an ordered list of record files, yielding only those inside a time
 * window and, optionally, matching one type and a set of ids. The object is both the enumerable
 * and its own enumerator, so every GetEnumerator call returns the same instance and shares one
 * file position. Reset opens the first file and runs an interpolation search to start near the
 * begin time. MoveNext reads on, moves to the next file when one runs out, and stops at the first
 * record later than the end time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Ixviro.Cornerstone.Common;
using Ixviro.Cornerstone.Common.DateTimeHelpers;

namespace Ixviro.Mondo
{
    public class MondoBufferEnumerator : IEnumerable<MondoRecord>, IEnumerator<MondoRecord>
    {
        private readonly DateTime _beginDateTime;
        private readonly DateTime _endDateTime;
        private readonly IEnumerator<string> _fileNames;
        private readonly HashSet<ulong> _idsHash;
        private readonly byte _type;
        private bool _alreadyDisposed;
        private BinaryReader _binaryReader;
        private bool _done;

        public MondoBufferEnumerator(IEnumerable<string> fileNames, DateTime beginDateTime, DateTime endDateTime, byte type, IEnumerable<ulong> ids)
        {
            _fileNames = fileNames.GetEnumerator();
            _beginDateTime = beginDateTime;
            _endDateTime = endDateTime;
            _type = type;
            // A null ids list turns off id filtering, and UnknownType as the type turns off type
            // filtering.
            _idsHash = ids != null ? new HashSet<ulong>(ids) : null;

            Reset();
        }

        public MondoBufferEnumerator(IEnumerable<string> fileNames, DateTime beginDateTime, DateTime endDateTime) : this(fileNames, beginDateTime, endDateTime, MondoRecord.UnknownType, null)
        {
        }

        public MondoBufferEnumerator(IEnumerable<string> fileNames) : this(fileNames, DateTime.MinValue, DateTime.MaxValue, MondoRecord.UnknownType, null)
        {
        }

        ~MondoBufferEnumerator()
        {
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool isDisposing)
        {
            if(_alreadyDisposed)
            {
                return;
            }

            _alreadyDisposed = true;

            try
            {
                _binaryReader?.Close();
            }
            catch(Exception)
            {
            }
        }

        protected void VerifyNotDisposed()
        {
            if(_alreadyDisposed)
            {
                throw new ObjectDisposedException("MondoBufferEnumerator");
            }
        }

        /// <summary>
        /// After a finished pass or a Dispose, this returns the same object reopened from the first
        /// file, so a second foreach rescans it; a separate enumerator is never created.
        /// </summary>
        public IEnumerator<MondoRecord> GetEnumerator()
        {
            if(_done || _alreadyDisposed)
            {
                _alreadyDisposed = false;
                Reset();
            }

            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        /// <summary>
        /// Reads only the first and last record of the currently open file, and leaves the read
        /// position after the last record.
        /// </summary>
        public DateRange DateRange
        {
            get
            {
                var dateRange = new DateRange();
                dateRange.AddValue(GetDate(0));
                dateRange.AddValue(GetDate(Records() - 1));

                return dateRange;
            }
        }

        public MondoRecord Current { get; private set; }

        object IEnumerator.Current => Current;

        /// <summary>
        /// An Empty result means the current file is exhausted, missing or unreadable, so the next
        /// name is opened and the loop continues; enumeration ends only when the names run out.
        /// Records before begin, or failing the type or id filters, are skipped.
        /// </summary>
        public bool MoveNext()
        {
            if(_done)
            {
                return false;
            }

            for(;;)
            { 
                Current = ReadNext();

                if(Current.IsEmpty)
                {
                    if(_fileNames.MoveNext())
                    {
                        OpenBinaryReader(_fileNames.Current);
                        continue;
                    }

                    _done = true;
                    return false;
                }

                // This stops all remaining files, which gives complete results only when records
                // are in time order.
                if(Current.DateTime > _endDateTime)
                {
                    _done = true;
                    return false;
                }

                if(Current.DateTime < _beginDateTime)
                {
                    continue;
                }

                if(_type != MondoRecord.UnknownType && _type != Current.Type)
                {
                    continue;
                }

                if(_idsHash != null && !_idsHash.Contains(Current.Id))
                {
                    continue;
                }

                break;
            }

            return true;
        }

        public void Reset()
        {
            _fileNames.Reset();
            // File.Exists returns false for null, so an empty file list leaves no reader and the
            // first MoveNext ends at once.
            OpenBinaryReader(_fileNames.MoveNext() ? _fileNames.Current : null);
            Seek(_beginDateTime);
            Current = MondoRecord.Empty;
            _done = false;
        }

        private long Records()
        {
            return _binaryReader != null ? MondoBufferBase.Records(_binaryReader.BaseStream.Length) : 0;
        }

        private MondoRecord Read(long recordNumber)
        {
            if(!Seek(recordNumber))
            {
                return MondoRecord.Empty;
            }

            return ReadNext();
        }

        private bool Seek(long recordNumber)
        {
            if(_binaryReader == null)
            {
                return false;
            }

            // The stream Seek is skipped when the reader is already positioned. No reader, or a
            // Seek that lands elsewhere, gives false, which Read turns into an Empty record.
            var offset = MondoBufferBase.Offset(recordNumber);

            if(_binaryReader.BaseStream.Position != offset)
            {
                if(offset != _binaryReader.BaseStream.Seek(offset, SeekOrigin.Begin))
                {
                    return false;
                }
            }

            return true;
        }

        private void Seek(DateTime dateTime)
        {
            if(Records() < 10)
            {
                Seek(0);
                return;
            }

            var seekContext = new SeekContext
            {
                First =
                {
                    Record = 0
                },
                Last =
                {
                    Record = Records() - 1
                }
            };

            seekContext.First.DateTime = GetDate(seekContext.First.Record);
            seekContext.Last.DateTime = GetDate(seekContext.Last.Record);

            // The guess sits at the target's fraction of the time between First and Last: First at
            // record 0 and 0 s, Last at record 1000 and 1000 s, with a target of 250 s, give
            // percent 0.25 and guess 250. The guess is clamped strictly between First and Last so
            // each step narrows the interval.
            for(; seekContext.First.Record < seekContext.Last.Record && seekContext.First.DateTime < seekContext.Last.DateTime;
                seekContext = UpdateSeekContext(dateTime, seekContext))
            {
                var percent = 0.0;

                if(seekContext.FirstToLastSeconds > 0)
                {
                    percent = seekContext.FirstToTargetSeconds(dateTime)/seekContext.FirstToLastSeconds;
                }

                if(percent < 0)
                {
                    percent = 0;
                }

                if(percent > 1)
                {
                    percent = 1;
                }

                seekContext.Guess.Record = seekContext.First.Record + (long) (seekContext.FirstToLastRecords*percent);

                // Once First and Last are adjacent, the guess is First, or Last when percent is 1.
                if(seekContext.First.Record + 1 == seekContext.Last.Record)
                {
                    break;
                }

                if(seekContext.Guess.Record <= seekContext.First.Record)
                {
                    seekContext.Guess.Record = seekContext.First.Record + 1;
                }

                if(seekContext.Guess.Record >= seekContext.Last.Record)
                {
                    seekContext.Guess.Record = seekContext.Last.Record - 1;
                }
            }

            // If the loop never ran, Guess.Record is still 0. Landing early only means MoveNext
            // skips some earlier records.
            Seek(seekContext.Guess.Record);
        }

        private SeekContext UpdateSeekContext(DateTime targetTime, SeekContext seekContext)
        {
            seekContext.Guess.DateTime = GetCorrectedDateTime(seekContext);

            // First advances only when the target is at or after the guess time, which keeps First
            // from passing the target, since MoveNext cannot go back to earlier records.
            if(targetTime >= seekContext.Guess.DateTime)
            {
                seekContext.First = seekContext.Guess;
            }
            else
            {
                seekContext.Last = seekContext.Guess;
            }

            return seekContext;
        }

        /// <summary>
        /// Reads five dates centred on the guess (guess − 2 through guess + 2), passes them through
        /// TimeZoneFixer, and returns the element at index (5 − 1) / 2 = 2.
        /// </summary>
        private DateTime GetCorrectedDateTime(SeekContext seekContext)
        {
            var dateTimes = GetDates(seekContext.Guess.Record - 2, 5).ToList();
            TimeZoneFixer.AdjustForTimeZoneBug(dateTimes);
            return dateTimes[(dateTimes.Count - 1)/2];
        }

        private DateTime GetDate(long record)
        {
            var mondoRecord = Read(record);
            return mondoRecord.HasData ? mondoRecord.DateTime : default(DateTime);
        }

        private IEnumerable<DateTime> GetDates(long record, int count)
        {
            for(var i = 0; i < count; ++i)
            {
                yield return GetDate(record + i);
            }
        }

        private MondoRecord ReadNext()
        {
            try
            {
                var mondoRecord = default(MondoRecord);
                // Any exception, or a false result from Read, becomes Empty, which MoveNext treats
                // as the end of this file.
                return _binaryReader != null && mondoRecord.Read(_binaryReader) ? mondoRecord : MondoRecord.Empty;
            }
            catch(Exception)
            {
                return MondoRecord.Empty;
            }
        }

        private void OpenBinaryReader(string fileName)
        {
            if(_binaryReader != null)
            {
                _binaryReader.Dispose();
                _binaryReader = null;
            }

            // A missing file leaves no reader, so MoveNext moves on to the next name.
            // FileShare.ReadWrite lets a writer keep the file open while it is being read.
            if(!File.Exists(fileName))
            {
                return;
            }

            var fileStream = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            _binaryReader = new BinaryReader(fileStream, Encoding.Unicode);

            // A file holding no whole record is closed at once and treated like a missing file.
            if(Records() <= 0)
            {
                _binaryReader.Dispose();
                _binaryReader = null;
                return;
            }

            Seek(0);
        }

        public struct SeekContext
        {
            public SeekLocation First;
            public SeekLocation Guess;

            public SeekLocation Last;

            public double FirstToLastSeconds => FirstToTargetSeconds(Last.DateTime);

            public long FirstToLastRecords => Last.Record - First.Record;

            public double FirstToTargetSeconds(DateTime target)
            {
                return (target - First.DateTime).TotalSeconds;
            }
        }

        public struct SeekLocation
        {
            public DateTime DateTime;
            public long Record;
        }
    }
}
