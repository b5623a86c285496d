/*
 * Parses a folder and one or more id=value pairs from the command line, then records each pair as
 * an event in a folder-based buffer and flushes it. A second buffer opened on the same folder then
 * prints every stored record. It finally asks that buffer to export a CSV, naming each id through
 * SensorNames. Any malformed argument prints usage and returns 1 before anything is written.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Ixviro.Mondo;

namespace MondoExample
{
    public static class Program
    {
        /// <summary>
        /// Supplies one export column, "Name", whose value for id 7 is "Sensor 7".
        /// </summary>
        private class SensorNames : IHardwareIdTranslator
        {
            public string[] Names => new[] { "Name" };

            public string[] GetValues(ulong id) => new[] { "Sensor " + id };
        }

        private static int Usage()
        {
            Console.WriteLine("usage: MondoExample <folder> <id>=<value> [<id>=<value> ...]");
            return 1;
        }

        public static int Main(string[] args)
        {
            if(args.Length < 2)
            {
                return Usage();
            }

            var events = new List<(ulong Id, double Value)>();

            // Splitting "3=1=2" gives three parts, which the length check rejects.
            foreach(var pair in args.Skip(1).Select(arg => arg.Split('=')))
            {
                // Invariant culture makes "1.5" parse the same in every locale.
                if(pair.Length != 2 || !ulong.TryParse(pair[0], out var id) ||
                    !double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                {
                    return Usage();
                }

                events.Add((id, value));
            }

            var folder = args[0];

            using(var buffer = new FolderBasedMondoBuffer(folder, Console.Error.WriteLine, FolderBasedMondoBuffer.FileSpan.Hour, TimeSpan.FromDays(1), false))
            {
                foreach(var (id, value) in events)
                {
                    buffer.RecordEvent(1, id, value, 0);
                }

                // The records are flushed before the second buffer is opened on this folder.
                buffer.Flush();
            }

            using(var buffer = new FolderBasedMondoBuffer(folder, Console.Error.WriteLine, FolderBasedMondoBuffer.FileSpan.Hour, TimeSpan.FromDays(1), false))
            {
                foreach(var record in buffer.GetEnumerable())
                {
                    Console.WriteLine($"{record.DateTime:o} type {record.Type} id {record.Id} value {record.Value.ToString(CultureInfo.InvariantCulture)}");
                }

                if(buffer.TryExport(folder, DateTime.MinValue, DateTime.MaxValue, new SensorNames()))
                {
                    // The printed path is built here; TryExport receives only the folder.
                    Console.WriteLine("exported " + Path.Combine(folder, "MondoExport.csv"));
                }
            }

            return 0;
        }
    }
}
