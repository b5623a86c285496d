/*
 * Serves a Mondo buffer that is backed by one fixed file. Every write and every read, whatever its
 * time or range, resolves to the path given at construction. The write thread is off unless
 * requested, so by default only Append writes.
 */
using System;
using System.Collections.Generic;
using Ixviro.Cornerstone.Common;

namespace Ixviro.Mondo
{
    public class FileBasedMondoBuffer : MondoBufferBase
    {
        private readonly string _filePath;
        private DateRange _dateRange;

        public FileBasedMondoBuffer(string filePath, Action<Exception> exceptionCallback, bool useWriteThread = false) : base(useWriteThread, exceptionCallback)
        {
            _filePath = filePath;
        }

        public override DateRange DateRange
        {
            get
            {
                // The range is computed once, by reading only the first and last record of the
                // file rather than scanning every record, and is then cached. Later appends do not
                // widen the cached range.
                if (null == _dateRange)
                {
                    var mondoBufferEnumerator = (MondoBufferEnumerator) GetEnumerable();
                    _dateRange = mondoBufferEnumerator.DateRange;
                    mondoBufferEnumerator.Dispose();
                }
                return _dateRange;
            }
        }

        public override IEnumerable<MondoRecord> GetEnumerable()
        {
            VerifyNotDisposed();
            return new MondoBufferEnumerator(new List<string> { _filePath });
        }

        protected override string FilePath(DateTime dateTime, bool isRealTimeEvent)
        {
            return _filePath;
        }

        protected override IEnumerable<string> FileNames(DateTime beginDateTime, DateTime endDateTime)
        {
            return new List<string> {_filePath};
        }
    }
}
