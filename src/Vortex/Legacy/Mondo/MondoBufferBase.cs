/*
 * Writes fixed-size binary records into files that a subclass chooses through FilePath, and reads
 * them back through the files listed by FileNames and MondoBufferEnumerator. The mode is fixed at
 * construction. With the write thread, RecordEvent and Flush queue items for a foreground thread
 * that writes them, flushes, then wakes any waiting callers, and Append does nothing. Without it,
 * only Append writes, on the caller's thread. Both modes share one open BinaryWriter, which is
 * replaced whenever a record maps to a different file.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Ixviro.Cornerstone.Common;
using Ixviro.Cornerstone.Common.DateTimeHelpers;

namespace Ixviro.Mondo
{
    public abstract class MondoBufferBase : IMondoBuffer
    {
        protected const string _extension = ".log";
        private readonly MondoHeader _mondoHeader = new MondoHeader();
        /// <summary>
        /// Producers enqueue an item and then Set the event. The thread drains everything queued on
        /// each wake, so several Sets before one wake still get every item written.
        /// </summary>
        private readonly ConcurrentQueue<MondoRecordQueueItem> _writeThreadQueue = new ConcurrentQueue<MondoRecordQueueItem>();
        private readonly AutoResetEvent _writeThreadEvent = new AutoResetEvent(false);
        private readonly bool _useWriteThread;
        private readonly TrackedThread _writeThread;

        private bool _abort;
        private bool _alreadyDisposed;
        private BinaryWriter _binaryWriter;
        private Action<Exception> _exceptionCallback;
        private string _fileName;

        protected MondoBufferBase(bool useWriteThread, Action<Exception> exceptionCallback)
        {
            _useWriteThread = useWriteThread;
            _exceptionCallback = exceptionCallback;

            if(_useWriteThread)
            {
                _writeThread = new TrackedThread(WriteThread);
                _writeThread.Thread.Name = "MondoBuffer Writer";
                // As a foreground thread, it keeps the process alive until Dispose sets _abort and
                // joins it.
                _writeThread.Thread.IsBackground = false;
                _writeThread.Thread.Start();
            }
        }

        public Action<Exception> ExceptionCallback { get { return _exceptionCallback; } private set { _exceptionCallback = value; } }

        ~MondoBufferBase()
        {
            Dispose(false);
        }

        public bool FinalizerRequiredForDisposal { get; set; }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Runs only once. Setting _abort and then the event wakes the writer thread so its loop
        /// can end, and Join waits for it before the event and the writer are closed. Exceptions
        /// during shutdown are swallowed.
        /// </summary>
        protected virtual void Dispose(bool isDisposing)
        {
            if(_alreadyDisposed)
            {
                return;
            }

            _alreadyDisposed = true;

            try
            {
                if(_useWriteThread)
                {
                    _abort = true;
                    _writeThreadEvent.Set();
                    _writeThread.Thread.Join();
                    _writeThreadEvent.Close();
                }

                _binaryWriter?.Close();
            }
            catch(Exception)
            {
            }
        }

        protected void VerifyNotDisposed()
        {
            if(_alreadyDisposed)
            {
                throw new ObjectDisposedException("MondoBuffer");
            }
        }

        public void RecordEvent(byte type, ulong id, double value, uint other)
        {
            // Queued recording exists only in write-thread mode; otherwise the call is silently
            // ignored.
            if(!_useWriteThread)
            {
                return;
            }

            VerifyNotDisposed();

            // The record is stamped with the UTC time of this call, not the time the thread writes
            // it.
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

        public void RecordEvent(MondoRecord mondoRecord, bool wait = false)
        {
            if(!_useWriteThread)
            {
                return;
            }

            VerifyNotDisposed();

            // The item is marked real-time, so a folder buffer using the computer clock files it
            // by the clock at write time.
            var mondoRecordQueueItem = new MondoRecordQueueItem(mondoRecord, wait, true);

            _writeThreadQueue.Enqueue(mondoRecordQueueItem);
            _writeThreadEvent.Set();

            // With wait set, the caller blocks until the writer has written and flushed this
            // record and everything queued before it.
            if(wait)
            {
                mondoRecordQueueItem.WrittenEvent.WaitOne();
            }
        }

        public void Append(IEnumerable<MondoRecord> source)
        {
            // Append works only without the write thread. It writes each record to the file chosen
            // by the record's own DateTime and flushes once at the end.
            if(_useWriteThread)
            {
                return;
            }

            foreach(var mondoRecord in source)
            {
                var mondoRecordQueueItem = new MondoRecordQueueItem(mondoRecord, false, false);
                WriteMondoRecord(mondoRecordQueueItem);
            }

            _binaryWriter?.Flush();
        }

        public void Flush()
        {
            if(!_useWriteThread)
            {
                return;
            }

            VerifyNotDisposed();

            // Queues an empty marker. WriteMondoRecord skips it, but because it carries wait, it
            // is signalled only after everything dequeued before it in that pass has been written
            // and flushed.
            var mondoRecordQueueItem = new MondoRecordQueueItem(MondoRecord.Empty, true, true);

            _writeThreadQueue.Enqueue(mondoRecordQueueItem);
            _writeThreadEvent.Set();

            mondoRecordQueueItem.WrittenEvent.WaitOne();
        }

        /// <summary>
        /// The default range scans every record in every file.
        /// </summary>
        public virtual DateRange DateRange
        {
            get
            {
                var dateRange = new DateRange();

                foreach(var mondoRecord in GetEnumerable())
                {
                    dateRange.AddValue(mondoRecord.DateTime);
                }

                return dateRange;
            }
        }
        
        public DateRange ComputeAxis(int interval)
        {
            var dateRange = DateRange;
            var result = new DateRange();

            if(dateRange.HasValue)
            {
                result.AddValue(dateRange.MinValue);
                result.AddValue(dateRange.MaxValue);
            }

            result.ComputeAxis(interval);

            return result;
        }

        public virtual IEnumerable<MondoRecord> GetEnumerable()
        {
            VerifyNotDisposed();
            return new MondoBufferEnumerator(FileNames(DateTime.MinValue, DateTime.MaxValue));
        }

        public IEnumerable<MondoRecord> GetEnumerable(DateTime beginDateTime, DateTime endDateTime)
        {
            VerifyNotDisposed();
            return new MondoBufferEnumerator(FileNames(beginDateTime, endDateTime), beginDateTime, endDateTime);
        }

        public IEnumerable<MondoRecord> GetEnumerable(DateTime beginDateTime, DateTime endDateTime, byte type, IEnumerable<ulong> ids)
        {
            VerifyNotDisposed();
            return new MondoBufferEnumerator(FileNames(beginDateTime, endDateTime), beginDateTime, endDateTime, type, ids);
        }

        public MondoStreams ExtractMondoStreams(DateTime beginDateTime, DateTime endDateTime, byte type, IEnumerable<ulong> ids, IEnumerable<byte> specialTypes)
        {
            return ExtractMondoStreams(beginDateTime, endDateTime, type, ids, specialTypes, TimeSpan.Zero, CancellationToken.None);
        }

        public MondoStreams ExtractMondoStreams(DateTime beginDateTime, DateTime endDateTime, byte type, IEnumerable<ulong> ids, IEnumerable<byte> specialTypes, CancellationToken cancellationToken)
        {
            return ExtractMondoStreams(beginDateTime, endDateTime, type, ids, specialTypes, TimeSpan.Zero, cancellationToken);
        }

        public MondoStreams ExtractMondoStreams(DateTime beginDateTime, DateTime endDateTime, byte type, IEnumerable<ulong> ids, IEnumerable<byte> specialTypes, TimeSpan resolution, CancellationToken cancellationToken)
        {
            VerifyNotDisposed();

            var result = new MondoStreams(ids)
            {
                BeginDateTime = beginDateTime,
                EndDateTime = endDateTime
            };

            var lastDateTime = DateTime.MinValue;

            foreach(var mondoRecord in GetEnumerable(beginDateTime, endDateTime, type, ids))
            {
                cancellationToken.ThrowIfCancellationRequested();

                var dateTime = mondoRecord.DateTime;
                // Spacing is measured from the last kept record, across all ids together. With a
                // resolution of one second, records at 0.0, 0.4 and 1.1 s keep 0.0 and 1.1 and
                // drop 0.4. With Zero, every record at or after the last kept one passes.
                var delta = dateTime - lastDateTime;

                if(delta < resolution)
                {
                    continue;
                }
                else
                {
                    lastDateTime = dateTime;
                    result.Append(mondoRecord, specialTypes);
                }
            }

            return result;
        }

        public List<MondoRecord> ExtractMondoRecords(DateTime beginDateTime, DateTime endDateTime, byte type, IEnumerable<ulong> ids)
        {
            VerifyNotDisposed();
            return GetEnumerable(beginDateTime, endDateTime, type, ids).ToList();
        }

        public Dictionary<ulong, List<MondoRecord>> ExtractWithLeadAndLag(DateTime start, DateTime end, byte type, IEnumerable<ulong> ids)
        {
            VerifyNotDisposed();

            var result = new Dictionary<ulong, List<MondoRecord>>();
            // Lead and lag are each as long as the window itself: a start of 10:00 and an end of
            // 10:05 read records from 09:55 to 10:10.
            var duration = end - start;

            // A reversed window returns an empty dictionary. Past this point, every requested id
            // gets a list, even if none of its records are found.
            if(duration.TotalSeconds < 0)
            {
                return result;
            }

            var idsHash = new HashSet<ulong>(ids);
            foreach(var id in idsHash)
            {
                result[id] = new List<MondoRecord>();
            }

            var foundIds = new HashSet<ulong>();

            DateTime extendedEnd;
            DateTime extendedStart;

            // Extending close to DateTime.MinValue or MaxValue throws, and the empty lists are
            // then returned.
            try
            {
                extendedStart = start - duration;
                extendedEnd = end + duration;
            }
            catch(ArgumentOutOfRangeException)
            {
                return result;
            }

            foreach(var mondoRecord in GetEnumerable(extendedStart, extendedEnd, type, idsHash))
            {
                // Each earlier record overwrites slot 0, so with records in time order only the
                // latest record before start remains as that id's lead.
                if(mondoRecord.DateTime < start)
                {
                    if(result[mondoRecord.Id].Count == 0)
                    {
                        result[mondoRecord.Id].Add(mondoRecord);
                    }
                    else
                    {
                        result[mondoRecord.Id][0] = mondoRecord;
                    }
                }
                else if(mondoRecord.DateTime < end)
                {
                    result[mondoRecord.Id].Add(mondoRecord);
                }
                else
                {
                    // After end, only the first record per id is taken as its lag. Once every id
                    // has one, the next record stops the scan instead of reading on to the
                    // extended end.
                    if(foundIds.Count >= idsHash.Count)
                    {
                        break;
                    }

                    if(!foundIds.Contains(mondoRecord.Id))
                    {
                        result[mondoRecord.Id].Add(mondoRecord);
                        foundIds.Add(mondoRecord.Id);
                    }
                }
            }

            return result;
        }

        public bool TryExport(string filePath, DateTime beginDateTime, DateTime endDateTime, IHardwareIdTranslator hardwareIdTranslator)
        {
            VerifyNotDisposed();

            try
            {
                // Writes MondoExport.csv as UTF-8 inside the filePath folder, overwriting any
                // existing file. The header lists the fixed columns and then the translator's
                // names, and each row appends the translator's values for that record's id.
                using(var streamWriter = new StreamWriter(Path.Combine(filePath, "MondoExport.csv"), false, Encoding.UTF8))
                {
                    streamWriter.Write("Version");
                    streamWriter.Write(',');
                    streamWriter.Write("DateTime");
                    streamWriter.Write(',');
                    streamWriter.Write("Type");
                    streamWriter.Write(',');
                    streamWriter.Write("Id");
                    streamWriter.Write(',');
                    streamWriter.Write("Value");
                    streamWriter.Write(',');
                    streamWriter.Write("Other");

                    foreach(var name in hardwareIdTranslator.Names)
                    {
                        streamWriter.Write(',');
                        streamWriter.Write(name);
                    }

                    streamWriter.WriteLine();

                    foreach(var mondoRecord in GetEnumerable(beginDateTime, endDateTime))
                    {
                        // In write-thread mode, Dispose sets _abort, which ends the export at the
                        // next record; the method still returns true.
                        if(_abort)
                        {
                            break;
                        }

                        streamWriter.Write(mondoRecord.Version.ToString());
                        streamWriter.Write(',');
                        // Times are written as local time in the round-trip o format, ids with an
                        // X prefix, and Value in round-trip r format under the invariant culture.
                        streamWriter.Write(mondoRecord.DateTime.ToLocalTime().ToString("o"));
                        streamWriter.Write(',');
                        streamWriter.Write(mondoRecord.Type.ToString());
                        streamWriter.Write(',');
                        streamWriter.Write("X" + mondoRecord.Id.ToString());
                        streamWriter.Write(',');
                        streamWriter.Write(mondoRecord.Value.ToString("r", CultureInfo.InvariantCulture));
                        streamWriter.Write(',');
                        streamWriter.Write(mondoRecord.Other.ToString());

                        foreach(var value in hardwareIdTranslator.GetValues(mondoRecord.Id))
                        {
                            streamWriter.Write(',');
                            streamWriter.Write(value);
                        }

                        streamWriter.WriteLine();
                    }
                }
            }
            catch(Exception)
            {
                return false;
            }

            return true;
        }

        protected abstract string FilePath(DateTime dateTime, bool isRealTimeEvent);
        protected abstract IEnumerable<string> FileNames(DateTime beginDateTime, DateTime endDateTime);

        /// <summary>
        /// Counts only whole records after the header: a trailing partial record is not counted,
        /// and a stream shorter than the header gives 0.
        /// </summary>
        public static long Records(long streamLength)
        {
            return Math.Max(0, (streamLength - MondoHeader.HeaderSize) / MondoRecord.RecordSize);
        }

        /// <summary>
        /// The inverse of Records: returns the byte position where a zero-based record starts.
        /// </summary>
        public static long Offset(long record)
        {
            return MondoHeader.HeaderSize + record * MondoRecord.RecordSize;
        }

        /// <summary>
        /// Each wake writes the queued items in order, flushes once, and only then signals the
        /// waiters collected in that pass. An exception ends the thread for good and is passed to
        /// the callback.
        /// </summary>
        private void WriteThread()
        {
            try
            {
                var flushers = new List<AutoResetEvent>();

                while(!_abort)
                {
                    _writeThreadEvent.WaitOne();

                    while(_writeThreadQueue.TryDequeue(out var mondoRecordQueueItem))
                    {
                        WriteMondoRecord(mondoRecordQueueItem);

                        if(mondoRecordQueueItem.Wait)
                        {
                            flushers.Add(mondoRecordQueueItem.WrittenEvent);
                        }
                    }

                    _binaryWriter?.Flush();

                    foreach(var flusher in flushers)
                    {
                        flusher.Set();
                    }

                    flushers.Clear();
                }
            }
            catch(Exception exception)
            {
                _exceptionCallback.Invoke(exception);
            }
        }

        private void WriteMondoRecord(MondoRecordQueueItem mondoRecordQueueItem)
        {
            var mondoRecord = mondoRecordQueueItem.MondoRecord;

            // Empty records are Flush markers and write nothing.
            if(mondoRecord.IsEmpty)
            {
                return;
            }

            var fileName = FilePath(mondoRecord.DateTime, mondoRecordQueueItem.IsRealTimeEvent);
            var binaryWriter = GetBinaryWriter(fileName);

            mondoRecord.Write(binaryWriter);
        }

        /// <summary>
        /// Keeps one writer open for the most recent file and closes it when a record maps to
        /// another file, so records whose times alternate between files reopen files each time.
        /// </summary>
        private BinaryWriter GetBinaryWriter(string fileName)
        {
            if(_binaryWriter != null && _fileName != fileName)
            {
                _binaryWriter.Close();
                _binaryWriter = null;
            }

            if(_binaryWriter == null)
            {
                FileStream fileStream;

                try
                {
                    fileStream = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                }
                catch
                {
                    // If the file cannot be opened, an a is inserted before the extension
                    // (name.log becomes namea.log). A second failure is passed to the callback and
                    // returns null.
                    var index = fileName.LastIndexOf('.');
                    fileName = index == -1 ? fileName + "a" : fileName.Insert(index, "a");

                    try
                    {
                        fileStream = File.Open(fileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                    }
                    catch(Exception exception)
                    {
                        _exceptionCallback.Invoke(exception);
                        return null;
                    }
                }

                _binaryWriter = new BinaryWriter(fileStream, Encoding.Unicode);
                _fileName = fileName;

                if(fileStream.Length == 0)
                {
                    _mondoHeader.Write(_binaryWriter);
                }

                // Writing resumes after the last whole record. With a length of HeaderSize plus 2
                // records plus 5 bytes, Records gives 2 and the stream moves to Offset(2), so the
                // 5 partial bytes are overwritten.
                var record = Records(fileStream.Length);
                fileStream.Seek(Offset(record), SeekOrigin.Begin);
            }

            return _binaryWriter;
        }
    }
}
