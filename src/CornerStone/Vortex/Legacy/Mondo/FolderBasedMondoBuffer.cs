/*
 * Stores records in a folder of time-named .log files, one per minute, hour or day, and prunes the
 * folder to a fixed count of the newest files. MaintainFolder runs at construction and again from
 * a FileSystemWatcher whenever a file appears. It deletes surplus old files and records the time
 * span that the remaining files cover. FileNames clamps a requested span to that range and lists
 * one path per file period, using the same naming that FilePath gives each record time. The range
 * is swapped under a lock because the watcher callback runs on another thread.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ixviro.Cornerstone.Common;
using Ixviro.Cornerstone.Common.DateTimeHelpers;

namespace Ixviro.Mondo
{
    public class FolderBasedMondoBuffer : MondoBufferBase
    {
        public enum FileSpan
        {
            Minute,
            Hour,
            Day
        }

        private readonly FileSpan _fileSpan;
        private readonly FileSystemWatcher _fileSystemWatcher;
        private readonly string _folderPath;
        private readonly int _maxFiles;
        private readonly bool _useComputerClockForRealTimeEvents;
        private readonly object _folderDateRangeLock = new object();
        private DateRange _folderDateRange;

        /// <summary>
        /// The base write thread is always started. maxTimeSpan is rounded to a whole number of
        /// files: 90 minutes with Hour spans gives 1.5 + 0.5 = 2 files, while 20 minutes gives
        /// 0.83, which truncates to 0.
        /// </summary>
        public FolderBasedMondoBuffer(string folderPath, Action<Exception> exceptionCallback, FileSpan fileSpan, TimeSpan maxTimeSpan, bool useComputerClockForRealTimeEvents) : base(true, exceptionCallback)
        {
            _folderPath = folderPath;
            _fileSpan = fileSpan;
            _useComputerClockForRealTimeEvents = useComputerClockForRealTimeEvents;

            switch(_fileSpan)
            {
                case FileSpan.Minute:
                    _maxFiles = (int)(maxTimeSpan.TotalMinutes + 0.5);
                    break;

                case FileSpan.Hour:
                    _maxFiles = (int)(maxTimeSpan.TotalHours + 0.5);
                    break;

                case FileSpan.Day:
                    _maxFiles = (int)(maxTimeSpan.TotalDays + 0.5);
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            if(!Directory.Exists(_folderPath))
            {
                Directory.CreateDirectory(_folderPath);
            }

            // The watcher is created only after _maxFiles is set and the folder exists, because
            // its Created handler calls MaintainFolder, which needs both.
            _fileSystemWatcher = new FileSystemWatcher(_folderPath);
            _fileSystemWatcher.Created += (o, args) => { MaintainFolder(); };
            _fileSystemWatcher.EnableRaisingEvents = true;

            MaintainFolder();
        }

        protected override void Dispose(bool isDisposing)
        {
            if(isDisposing)
            {
                _fileSystemWatcher.Dispose();
            }

            base.Dispose(isDisposing);
        }

        /// <summary>
        /// Gives the length of a valid file name without its extension, matching the digits that
        /// FilePath writes for each span.
        /// </summary>
        private int BaseFileNameLength
        {
            get
            {
                switch (_fileSpan)
                {
                    case FileSpan.Minute:
                        return 12;

                    case FileSpan.Hour:
                        return 10;

                    case FileSpan.Day:
                        return 8;

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        private TimeSpan FileTimeSpan
        {
            get
            {
                switch (_fileSpan)
                {
                    case FileSpan.Minute:
                        return TimeSpan.FromMinutes(1);

                    case FileSpan.Hour:
                        return TimeSpan.FromHours(1);

                    case FileSpan.Day:
                        return TimeSpan.FromDays(1);

                    default:
                        throw new ArgumentOutOfRangeException();
                }
            }
        }

        /// <summary>
        /// Walks the matching files newest first; because the names are fixed-width date digits,
        /// descending string order is descending time order. The first _maxFiles files are kept and
        /// their start times are added to the range. Each older file is deleted, and delete
        /// failures are ignored. Files with another name length or extension are neither counted
        /// nor deleted.
        /// </summary>
        private void MaintainFolder()
        {
            var folderDateRange = new DateRange();
            var filesCount = 0;

            foreach(var file in Directory.EnumerateFiles(_folderPath).OrderByDescending(file => file))
            {
                var fileName = Path.GetFileNameWithoutExtension(file);

                if(fileName != null && fileName.Length == BaseFileNameLength && Path.GetExtension(file) == _extension)
                {
                    ++filesCount;

                    if(filesCount > _maxFiles)
                    {
                        try
                        {
                            File.Delete(file);
                        }
                        catch(Exception)
                        {
                        }

                        continue;
                    }
                    else
                    {
                        // Pads the name so that its first 12 characters always parse as
                        // yyyyMMddHHmm. An 8-digit day name gains 0000 for hour and minute, and a
                        // 10-digit hour name keeps 00 for minute after the cut.
                        fileName = fileName + "0000";

                        if(!DateTime.TryParseExact(fileName.Substring(0, 12), "yyyyMMddHHmm", CultureInfo.InvariantCulture,
                            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dateTime))
                        {
                            continue;
                        }

                        // Names that fail to parse still count toward _maxFiles but are left out
                        // of the range.
                        folderDateRange.AddValue(dateTime);
                    }
                }
            }

            if(folderDateRange.HasValue)
            {
                // MaxValue is the start of the newest file at this point. Adding two spans moves
                // the bound past the end of that file plus one more period; for example, a newest
                // hour file starting at 14:00 gives a bound of 16:00.
                folderDateRange.MaxValue += FileTimeSpan + FileTimeSpan;
            }

            // The whole range object is replaced in one assignment under the same lock that
            // FileNames takes.
            lock(_folderDateRangeLock)
            {
                _folderDateRange = folderDateRange;
            }
        }

        protected override string FilePath(DateTime dateTime, bool isRealTimeEvent)
        {
            // With the computer-clock option, real-time events are filed by the current clock
            // instead of by the record's own time. FileNames always passes false, so lookups use
            // the given time.
            if(isRealTimeEvent && _useComputerClockForRealTimeEvents)
            {
                dateTime = StableDateTime.UtcNow;
            }

            string dateTimeString;

            switch(_fileSpan)
            {
                case FileSpan.Minute:
                    dateTimeString = dateTime.ToString("yyyyMMddHHmm");
                    break;

                case FileSpan.Hour:
                    dateTimeString = dateTime.ToString("yyyyMMddHH");
                    break;

                case FileSpan.Day:
                    dateTimeString = dateTime.ToString("yyyyMMdd");
                    break;

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return Path.Combine(_folderPath, dateTimeString + _extension);
        }

        /// <summary>
        /// Returns a path for every file period from the period of the begin time through the
        /// period of the end time, whether or not the file exists; the enumerator skips missing
        /// files. The result is empty when the last scan found no valid files.
        /// </summary>
        protected override IEnumerable<string> FileNames(DateTime beginDateTime, DateTime endDateTime)
        {
            var files = new List<string>();

            lock(_folderDateRangeLock)
            {
                if(!_folderDateRange.HasValue)
                {
                    return files;
                }

                // Without this clamp, the MinValue and MaxValue bounds that GetEnumerable passes
                // would produce a path for every period in the calendar.
                if(beginDateTime < _folderDateRange.MinValue)
                {
                    beginDateTime = _folderDateRange.MinValue;
                }

                if(endDateTime > _folderDateRange.MaxValue)
                {
                    endDateTime = _folderDateRange.MaxValue;
                }
            }

            switch(_fileSpan)
            {
                case FileSpan.Minute:
                    {
                        // Both ends are cut down to whole minutes here, and to hours or days in
                        // the other cases. With Minute spans, a range of 10:30:40 to 10:32:05
                        // yields the 10:30, 10:31 and 10:32 files.
                        for(var dateTime = beginDateTime.StripSeconds(); dateTime <= endDateTime.StripSeconds(); dateTime += FileTimeSpan)
                        {
                            files.Add(FilePath(dateTime, false));
                        }

                        break;
                    }

                case FileSpan.Hour:
                    {
                        for(var dateTime = beginDateTime.StripMinutes(); dateTime <= endDateTime.StripMinutes(); dateTime += FileTimeSpan)
                        {
                            files.Add(FilePath(dateTime, false));
                        }

                        break;
                    }

                case FileSpan.Day:
                    {
                        for(var dateTime = beginDateTime.StripHours(); dateTime <= endDateTime.StripHours(); dateTime += FileTimeSpan)
                        {
                            files.Add(FilePath(dateTime, false));
                        }

                        break;
                    }

                default:
                    throw new ArgumentOutOfRangeException();
            }

            return files;
        }
    }
}
