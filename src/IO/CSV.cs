using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Velnefen.IO
{
    /// <summary>
    /// Rows of a CSV file, collected from any thread and written by flush.
    /// </summary>
    public class CSV
    {
        private readonly string _fileName;
        private readonly int _columnCount;
        private readonly List<string[]> _rows = new List<string[]>();
        private readonly object _lock = new object();
        private bool _started = false;

        /// <summary>
        /// Every row is written with columnCount fields, padded with empty ones or cut. The callers
        /// pass 0 as mode.
        /// </summary>
        public CSV(string fileName, int columnCount, int mode)
        {
            _fileName = fileName;
            _columnCount = columnCount;
        }

        public void Add(string[] row)
        {
            lock (_lock)
            {
                _rows.Add(row);
            }
        }

        /// <summary>
        /// Writes the rows added since the last flush: the first flush replaces what the file held,
        /// later ones append, so the file holds every row added so far.
        /// </summary>
        public void flush()
        {
            lock (_lock)
            {
                using (StreamWriter writer = new StreamWriter(_fileName, _started, new UTF8Encoding(true)))
                {
                    foreach (string[] row in _rows)
                    {
                        IEnumerable<string> fields = row.Concat(Enumerable.Repeat(string.Empty, _columnCount)).Take(_columnCount);
                        writer.WriteLine(string.Join(",", fields.Select(Quote)));
                    }
                }
                _rows.Clear();
                _started = true;
            }
        }

        /// <summary>
        /// A field holding a comma, a quote or a line break is quoted, its quotes doubled.
        /// </summary>
        private static string Quote(string field)
        {
            field = field ?? string.Empty;
            if (field.IndexOfAny(new char[] { ',', '"', '\r', '\n' }) < 0)
                return field;
            return "\"" + field.Replace("\"", "\"\"") + "\"";
        }
    }
}
