using System;
using System.Collections.Generic;
using System.IO;

namespace IXROREN.neXt.Data.CSV
{
    public enum EmptyLineBehavior
    {
        /// <summary>
        /// An empty line is read as a row with no columns.
        /// </summary>
        NoColumns
    }

    /// <summary>
    /// Reads delimited rows from a text reader, one row a line. Quotes have no meaning.
    /// </summary>
    public class CsvFileReader : IDisposable
    {
        private readonly TextReader reader;
        private readonly EmptyLineBehavior emptyLineBehavior;

        public CsvFileReader(TextReader reader, EmptyLineBehavior emptyLineBehavior)
        {
            this.reader = reader;
            this.emptyLineBehavior = emptyLineBehavior;
        }

        public char Delimiter { get; set; } = ',';

        /// <summary>
        /// The number of lines read so far by this reader.
        /// </summary>
        public int LineNumber { get; private set; }

        /// <summary>
        /// Refills row with the columns of the next line, trimmed when trimColumns is set. Returns
        /// false at the end of the input.
        /// </summary>
        public bool ReadRow(List<string> row, bool trimColumns)
        {
            var line = reader.ReadLine();
            if (line == null) return false;
            LineNumber++;
            row.Clear();
            if (line.Length == 0 && emptyLineBehavior == EmptyLineBehavior.NoColumns) return true;
            foreach (var column in line.Split(Delimiter))
                row.Add(trimColumns ? column.Trim() : column);
            return true;
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }
}
