// Stand-in for the Excel interop type Worksheet: an in-memory grid of cell values and formats,
// plus A1-style address parsing. Formulas are kept as text and not calculated.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public sealed class Worksheet
    {
        internal const int MaxRows = 1048576;
        internal const int MaxColumns = 16384;
        // Every column is 48 points wide and every row 15 points high.
        internal const double ColumnWidthPoints = 48d;
        internal const double RowHeightPoints = 15d;

        private static readonly Dictionary<string, object> FormatDefaults = new Dictionary<string, object>
        {
            { "NumberFormat", "General" },
            { "Font.Color", 0d },
            { "Font.Size", 11d },
            { "Interior.Color", 16777215d }
        };

        private static readonly Regex CellPattern = new Regex(@"^\$?([A-Za-z]{0,3})\$?([0-9]*)$");

        private readonly Workbook _workbook;
        private readonly Dictionary<long, object> _cells = new Dictionary<long, object>();
        // Format settings in the order they were made; the last one covering a cell wins.
        private readonly List<FormatEntry> _formats = new List<FormatEntry>();
        private string _name;

        internal Worksheet(Workbook workbook, string name)
        {
            _workbook = workbook;
            _name = name;
            SelectionRange = new Range(this, 1, 1, 1, 1);
        }

        internal Range SelectionRange { get; set; }

        public string Name
        {
            get { return _name; }

            set
            {
                Worksheet other = _workbook.Worksheets.Find(value);
                // Only empty and duplicate names are refused here; Excel also refuses names longer
                // than 31 characters or holding any of : \ / ? * [ ].
                if (string.IsNullOrWhiteSpace(value) || (other != null && other != this))
                {
                    throw Application.Error("Sheet name is empty or already in use: " + value);
                }

                _name = value;
                _workbook.Saved = false;
            }
        }

        public Range Cells => new Range(this, 1, 1, MaxRows, MaxColumns);

        /// <summary>The smallest block holding every non-empty cell; A1 on an empty sheet.</summary>
        public Range UsedRange
        {
            get
            {
                // Only cells with values count here; in Excel, cells that carry only formatting
                // also widen the used range.
                if (_cells.Count == 0)
                {
                    return new Range(this, 1, 1, 1, 1);
                }

                int r1 = MaxRows, c1 = MaxColumns, r2 = 1, c2 = 1;
                foreach (long key in _cells.Keys)
                {
                    r1 = Math.Min(r1, (int)(key >> 16));
                    r2 = Math.Max(r2, (int)(key >> 16));
                    c1 = Math.Min(c1, (int)(key & 0xFFFF));
                    c2 = Math.Max(c2, (int)(key & 0xFFFF));
                }

                return new Range(this, r1, c1, r2, c2);
            }
        }

        /// <summary>Range["A1"], Range["A1:C3"], Range["A1", "C3"], Range[cell1, cell2].</summary>
        public RangeIndexer Range => new RangeIndexer(this);

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            Range first = ToRange(Cell1);
            if (Application.IsMissing(Cell2))
            {
                return first;
            }

            Range second = ToRange(Cell2);
            return new Range(this, Math.Min(first.R1, second.R1), Math.Min(first.C1, second.C1), Math.Max(first.R2, second.R2), Math.Max(first.C2, second.C2));
        }

        public sealed class RangeIndexer
        {
            private readonly Worksheet _sheet;

            internal RangeIndexer(Worksheet sheet) => _sheet = sheet;

            public Range this[object Cell1] => _sheet.get_Range(Cell1);

            public Range this[object Cell1, object Cell2] => _sheet.get_Range(Cell1, Cell2);
        }

        private Range ToRange(object cell)
        {
            if (cell is Range range)
            {
                return range;
            }

            if (cell is string address)
            {
                return ParseAddress(address);
            }

            throw Application.Error("A range is given as an address string or a Range.");
        }

        /// <summary>
        /// Parses "A1", "$A$1:$C$3", "A:C" or "1:3". A part without a row spans all rows, one
        /// without a column all columns.
        /// </summary>
        internal Range ParseAddress(string address)
        {
            // A union such as "A1,C3" throws here, while Excel returns a range of several areas.
            string[] parts = (address ?? string.Empty).Split(':');
            if (parts.Length > 2)
            {
                throw Application.Error("Unsupported address: " + address);
            }

            // A lone column or row such as "C" or "5" parses here as that whole column or row;
            // Excel refuses it and wants "C:C" or "5:5".
            ParsePart(parts[0], address, false, out int r1, out int c1);
            ParsePart(parts[parts.Length - 1], address, true, out int r2, out int c2);
            return new Range(this, r1, c1, r2, c2);
        }

        private static void ParsePart(string part, string address, bool isEnd, out int row, out int column)
        {
            Match match = CellPattern.Match(part.Trim());
            if (!match.Success || (match.Groups[1].Length == 0 && match.Groups[2].Length == 0))
            {
                throw Application.Error("Unsupported address: " + address);
            }

            column = match.Groups[1].Length == 0 ? (isEnd ? MaxColumns : 1) : ColumnNumber(match.Groups[1].Value);
            row = match.Groups[2].Length == 0 ? (isEnd ? MaxRows : 1) : int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            if (row < 1 || row > MaxRows || column < 1 || column > MaxColumns)
            {
                throw Application.Error("Address out of the sheet: " + address);
            }
        }

        internal static int ColumnNumber(string letters)
        {
            int number = 0;
            foreach (char ch in letters.ToUpperInvariant())
            {
                number = (number * 26) + (ch - 'A' + 1);
            }

            return number;
        }

        internal static string ColumnLetters(int column)
        {
            string letters = string.Empty;
            for (; column > 0; column = (column - 1) / 26)
            {
                letters = (char)('A' + ((column - 1) % 26)) + letters;
            }

            return letters;
        }

        internal object GetValue(int row, int column) => _cells.TryGetValue(Key(row, column), out object value) ? value : null;

        /// <summary>
        /// Stores a value as typed input: numbers become double, a date its serial number in a
        /// date format, a numeric string a number (unless the cell's format is text "@"), ""
        /// empties the cell, and a formula is kept as text.
        /// </summary>
        internal void SetInput(int row, int column, object input)
        {
            object value = input;
            TypeCode type = input == null ? TypeCode.Empty : Type.GetTypeCode(input.GetType());
            if (input is string text)
            {
                value = text.Length == 0 ? null : text;
                // Only plain numbers in invariant-culture form are converted here; Excel also
                // reads typed dates, percentages and currency such as "10%" as numbers.
                if (NumberFormatOf(row, column) != "@" && double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out double number))
                {
                    value = number;
                }
            }
            else if (input is DateTime date)
            {
                value = date.ToOADate();
                if (NumberFormatOf(row, column) == "General")
                {
                    // The date format is always yyyy/m/d here; Excel takes it from the locale's
                    // short date format.
                    SetFormat(row, column, row, column, "NumberFormat", "yyyy/m/d");
                }
            }
            else if (type >= TypeCode.SByte && type <= TypeCode.Decimal)
            {
                // Every number type, enums included, is stored as double.
                value = Convert.ToDouble(input, CultureInfo.InvariantCulture);
            }
            else if (input != null && type != TypeCode.Boolean)
            {
                value = Convert.ToString(input, CultureInfo.InvariantCulture);
            }

            long key = Key(row, column);
            if (value == null)
            {
                _cells.Remove(key);
            }
            else
            {
                _cells[key] = value;
            }

            _workbook.Saved = false;
        }

        internal object GetFormat(int row, int column, string key)
        {
            for (int i = _formats.Count - 1; i >= 0; i--)
            {
                FormatEntry entry = _formats[i];
                if (entry.Key == key && row >= entry.R1 && row <= entry.R2 && column >= entry.C1 && column <= entry.C2)
                {
                    return entry.Value ?? FormatDefaults[key];
                }
            }

            return FormatDefaults[key];
        }

        // A null value puts the default back.
        internal void SetFormat(int r1, int c1, int r2, int c2, string key, object value)
        {
            _formats.RemoveAll(x => x.Key == key && x.R1 >= r1 && x.R2 <= r2 && x.C1 >= c1 && x.C2 <= c2);
            _formats.Add(new FormatEntry { R1 = r1, C1 = c1, R2 = r2, C2 = c2, Key = key, Value = value });
            _workbook.Saved = false;
        }

        /// <summary>The cell's display text: its value formatted with its NumberFormat.</summary>
        internal string GetText(int row, int column)
        {
            object value = GetValue(row, column);
            if (!(value is double number))
            {
                return value is bool flag ? (flag ? "TRUE" : "FALSE") : Convert.ToString(value, CultureInfo.CurrentCulture);
            }

            string format = NumberFormatOf(row, column);
            try
            {
                if (format.Length == 0 || format == "@" || string.Equals(format, "General", StringComparison.OrdinalIgnoreCase))
                {
                    return number.ToString("G10", CultureInfo.CurrentCulture);
                }

                if (IsDateFormat(format))
                {
                    // Month "m" is "M" in .NET, except as minutes after an hour or before seconds.
                    string netFormat = format.Replace("AM/PM", "tt").Replace('m', 'M').Replace("h:MM", "h:mm").Replace("h:M", "h:m").Replace("MM:s", "mm:s");
                    if (!netFormat.Contains("tt"))
                    {
                        netFormat = netFormat.Replace('h', 'H');
                    }

                    return DateTime.FromOADate(number).ToString(netFormat, CultureInfo.CurrentCulture);
                }

                return number.ToString(format, CultureInfo.CurrentCulture);
            }
            catch (Exception)
            {
                return number.ToString("G10", CultureInfo.CurrentCulture);
            }
        }

        // The NumberFormat without colour and locale tags such as [Red] or [$-804].
        internal string NumberFormatOf(int row, int column)
        {
            string format = Convert.ToString(GetFormat(row, column, "NumberFormat"), CultureInfo.InvariantCulture) ?? string.Empty;
            return Regex.Replace(format, @"\[[^\]]*\]", string.Empty).Trim();
        }

        internal static bool IsDateFormat(string format)
        {
            return format.IndexOfAny(new[] { 'y', 'd', 'h', 's', 'Y', 'D', 'H', 'S' }) >= 0 &&
                format.IndexOfAny(new[] { '0', '#' }) < 0 &&
                !string.Equals(format, "General", StringComparison.OrdinalIgnoreCase);
        }

        private static long Key(int row, int column) => ((long)row << 16) | (uint)column;

        private sealed class FormatEntry
        {
            public int R1, C1, R2, C2;
            public string Key;
            public object Value;
        }
    }
}
