using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Ixviro.Mondo.Tests
{
    public abstract class MondoTestBase : IDisposable
    {
        /// <summary>
        /// A fixed UTC start keeps file names and ranges predictable.
        /// </summary>
        protected static readonly DateTime T0 = new DateTime(2026, 1, 1, 10, 0, 0, DateTimeKind.Utc);
        protected readonly string _folder;
        protected readonly string _filePath;

        protected MondoTestBase()
        {
            // The folder name is unique, so tests do not share files.
            _folder = Directory.CreateTempSubdirectory("mondo").FullName;
            _filePath = Path.Combine(_folder, "buffer.log");
        }

        /// <summary>
        /// Deletes the files and leaves the folders: a folder buffer's watcher may still list them.
        /// </summary>
        public void Dispose()
        {
            // AllDirectories also reaches the export and folder subfolders that some tests create.
            foreach(var file in Directory.GetFiles(_folder, "*", SearchOption.AllDirectories))
            {
                File.Delete(file);
            }
        }

        protected static MondoRecord Record(byte type, ulong id, double value, DateTime dateTime)
        {
            // Other is left at 0, and Version is set when the record is written.
            return new MondoRecord { Type = type, Id = id, Value = value, DateTime = dateTime };
        }

        /// <summary>
        /// Records of type 1 a minute apart from T0, valued 0, 1, 2, ... with ids 1, 2, 1, 2, ...
        /// </summary>
        protected static List<MondoRecord> Minutes(int count)
        {
            return Enumerable.Range(0, count).Select(i => Record(1, (ulong)(i % 2 + 1), i, T0.AddMinutes(i))).ToList();
        }
    }
}
