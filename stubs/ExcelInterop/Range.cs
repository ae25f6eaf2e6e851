// Stand-in for the Excel interop types Range, Font and Interior: a rectangle of cells on an
// in-memory Worksheet. As in the real interop, the indexer and most values are typed object, and
// the Value2 of a block is a 1-based object[,].
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;

namespace Microsoft.Office.Interop.Excel
{
    internal enum RangeKind
    {
        Cells,
        Rows,
        Columns
    }

    public sealed class Range : IEnumerable
    {
        internal readonly Worksheet Sheet;
        internal readonly int R1, C1, R2, C2;
        internal readonly RangeKind Kind;

        internal Range(Worksheet sheet, int r1, int c1, int r2, int c2, RangeKind kind = RangeKind.Cells)
        {
            if (Math.Min(r1, r2) < 1 || Math.Max(r1, r2) > Worksheet.MaxRows || Math.Min(c1, c2) < 1 || Math.Max(c1, c2) > Worksheet.MaxColumns)
            {
                throw Application.Error("The range lies outside the sheet.");
            }

            Sheet = sheet;
            R1 = Math.Min(r1, r2);
            R2 = Math.Max(r1, r2);
            C1 = Math.Min(c1, c2);
            C2 = Math.Max(c1, c2);
            Kind = kind;
        }

        public int Row => R1;

        public int Column => C1;

        /// <summary>Cells in the range; for Rows or Columns, the number of rows or columns.</summary>
        public int Count
        {
            // A count beyond int.MaxValue is clamped here, where Excel raises an overflow error
            // for such a range.
            get
            {
                long rows = R2 - R1 + 1, columns = C2 - C1 + 1;
                long count = Kind == RangeKind.Rows ? rows : Kind == RangeKind.Columns ? columns : rows * columns;
                return (int)Math.Min(count, int.MaxValue);
            }
        }

        public Range Cells => new Range(Sheet, R1, C1, R2, C2);

        public Range Rows => new Range(Sheet, R1, C1, R2, C2, RangeKind.Rows);

        public Range Columns => new Range(Sheet, R1, C1, R2, C2, RangeKind.Columns);

        /// <summary>The cell at 1-based row and column offsets from the range's top-left cell.</summary>
        public object this[object RowIndex, object ColumnIndex]
        {
            get
            {
                int row = R1 + ToIndex(RowIndex) - 1, column = C1 + ToIndex(ColumnIndex) - 1;
                return new Range(Sheet, row, column, row, column);
            }

            set { ((Range)this[RowIndex, ColumnIndex]).Value2 = value; }
        }

        public object Value2
        {
            get { return Read((r, c) => Sheet.GetValue(r, c)); }
            set { Write(value); }
        }

        // As Value2, but a number in a date-formatted cell reads as a DateTime.
        public object Value
        {
            // Value can only be read here; in Excel it can also be set, as Value2 can.
            get
            {
                return Read((r, c) =>
                {
                    object value = Sheet.GetValue(r, c);
                    return value is double number && Worksheet.IsDateFormat(Sheet.NumberFormatOf(r, c)) ? DateTime.FromOADate(number) : value;
                });
            }
        }

        // The top-left cell's display text.
        public object Text => Sheet.GetText(R1, C1);

        public object NumberFormat
        {
            // Only the top-left cell's format is read here; Excel gives null when the cells of the
            // range differ in format.
            get { return GetFormat("NumberFormat"); }
            set { SetFormat("NumberFormat", Convert.ToString(value, CultureInfo.InvariantCulture)); }
        }

        public Font Font => new Font(this);

        public Interior Interior => new Interior(this);

        public string Address => get_Address();

        /// <summary>
        /// ReferenceStyle, External and RelativeTo are ignored here; Excel gives an R1C1 address
        /// for R1C1 style and a workbook and sheet prefix when External is true.
        /// </summary>
        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, object ReferenceStyle = null, object External = null, object RelativeTo = null)
        {
            string rowMark = Application.IsMissing(RowAbsolute) || Convert.ToBoolean(RowAbsolute) ? "$" : string.Empty;
            string columnMark = Application.IsMissing(ColumnAbsolute) || Convert.ToBoolean(ColumnAbsolute) ? "$" : string.Empty;
            if (C1 == 1 && C2 == Worksheet.MaxColumns)
            {
                return rowMark + R1 + ":" + rowMark + R2;
            }

            if (R1 == 1 && R2 == Worksheet.MaxRows)
            {
                return columnMark + Worksheet.ColumnLetters(C1) + ":" + columnMark + Worksheet.ColumnLetters(C2);
            }

            string first = columnMark + Worksheet.ColumnLetters(C1) + rowMark + R1;
            return R1 == R2 && C1 == C2 ? first : first + ":" + columnMark + Worksheet.ColumnLetters(C2) + rowMark + R2;
        }

        // Geometry in points.
        public object Left => (C1 - 1) * Worksheet.ColumnWidthPoints;

        public object Top => (R1 - 1) * Worksheet.RowHeightPoints;

        public object Width => (C2 - C1 + 1) * Worksheet.ColumnWidthPoints;

        public object Height => (R2 - R1 + 1) * Worksheet.RowHeightPoints;

        public IEnumerator GetEnumerator()
        {
            if (Kind == RangeKind.Rows)
            {
                for (int r = R1; r <= R2; r++)
                {
                    yield return new Range(Sheet, r, C1, r, C2, RangeKind.Rows);
                }
            }
            else if (Kind == RangeKind.Columns)
            {
                for (int c = C1; c <= C2; c++)
                {
                    yield return new Range(Sheet, R1, c, R2, c, RangeKind.Columns);
                }
            }
            else
            {
                for (int r = R1; r <= R2; r++)
                {
                    for (int c = C1; c <= C2; c++)
                    {
                        yield return new Range(Sheet, r, c, r, c);
                    }
                }
            }
        }

        // Formats read from the top-left cell and are set on the whole range.
        internal object GetFormat(string key) => Sheet.GetFormat(R1, C1, key);

        internal void SetFormat(string key, object value) => Sheet.SetFormat(R1, C1, R2, C2, key, value);

        private object Read(Func<int, int, object> cellValue)
        {
            if (R1 == R2 && C1 == C2)
            {
                return cellValue(R1, C1);
            }

            object[,] block = (object[,])Array.CreateInstance(typeof(object), new[] { R2 - R1 + 1, C2 - C1 + 1 }, new[] { 1, 1 });
            for (int r = R1; r <= R2; r++)
            {
                for (int c = C1; c <= C2; c++)
                {
                    block[r - R1 + 1, c - C1 + 1] = cellValue(r, c);
                }
            }

            return block;
        }

        // A 2-D array (any lower bounds) fills the range from its top-left; a 1-D array is one
        // row; cells beyond the array are emptied. Any other value goes into every cell.
        private void Write(object value)
        {
            Array array = value as Array;
            for (int r = R1; r <= R2; r++)
            {
                for (int c = C1; c <= C2; c++)
                {
                    object cell = value;
                    if (array != null && array.Rank == 2)
                    {
                        int i = array.GetLowerBound(0) + (r - R1), j = array.GetLowerBound(1) + (c - C1);
                        // Cells beyond a smaller 2-D array are emptied here, where Excel fills
                        // them with #N/A.
                        cell = i <= array.GetUpperBound(0) && j <= array.GetUpperBound(1) ? array.GetValue(i, j) : null;
                    }
                    else if (array != null && array.Rank == 1)
                    {
                        int j = array.GetLowerBound(0) + (c - C1);
                        // A 1-D array fills only the first row here; Excel repeats it in every row
                        // of the range.
                        cell = r == R1 && j <= array.GetUpperBound(0) ? array.GetValue(j) : null;
                    }

                    Sheet.SetInput(r, c, cell);
                }
            }
        }

        // A number, or column letters such as "C".
        private static int ToIndex(object index)
        {
            return index is string letters && letters.Length > 0 && char.IsLetter(letters[0])
                ? Worksheet.ColumnNumber(letters)
                : Convert.ToInt32(index, CultureInfo.InvariantCulture);
        }
    }

    public sealed class Font
    {
        private readonly Range _range;

        internal Font(Range range) => _range = range;

        // An OLE colour (0x00BBGGRR).
        public object Color
        {
            get { return _range.GetFormat("Font.Color"); }
            set { _range.SetFormat("Font.Color", Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
        }

        public object Size
        {
            get { return _range.GetFormat("Font.Size"); }
            set { _range.SetFormat("Font.Size", Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
        }
    }

    public sealed class Interior
    {
        private readonly Range _range;

        internal Interior(Range range) => _range = range;

        // An OLE colour (0x00BBGGRR); white when the cell has no fill.
        public object Color
        {
            get { return _range.GetFormat("Interior.Color"); }
            set { _range.SetFormat("Interior.Color", Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
        }
    }
}
