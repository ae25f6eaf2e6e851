// Stand-in for the Excel interop types Application, Workbooks and Window, as the add-in and its
// generated classes use them. Everything lives in memory; see Workbook.cs, Worksheet.cs
// and Range.cs for the rest.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Microsoft.Office.Interop.Excel
{
    public sealed class Application
    {
        public Application()
        {
            Workbooks = new Workbooks(this);
        }

        public Workbooks Workbooks { get; }

        public Workbook ActiveWorkbook { get; internal set; }

        public object ActiveSheet => ActiveWorkbook?.ActiveSheet;

        public Sheets Worksheets => ActiveWorkbook?.Worksheets;

        public Window ActiveWindow => ActiveWorkbook?.Window;

        public object Selection => (ActiveWorkbook?.ActiveSheet as Worksheet)?.SelectionRange;

        public bool ScreenUpdating { get; set; } = true;

        internal static bool IsMissing(object value)
        {
            return value == null || value is System.Reflection.Missing;
        }

        // Picks by 1-based position or by name (case-insensitive).
        internal static T Pick<T>(List<T> items, object index, Func<T, string> name) where T : class
        {
            T found = index is string text
                ? items.Find(x => string.Equals(name(x), text, StringComparison.OrdinalIgnoreCase))
                : Convert.ToInt32(index) >= 1 && Convert.ToInt32(index) <= items.Count ? items[Convert.ToInt32(index) - 1] : null;
            return found ?? throw Error("Invalid index: " + index);
        }

        internal static COMException Error(string message)
        {
            // 0x800A03EC is the generic error the real interop raises for bad arguments.
            return new COMException(message, unchecked((int)0x800A03EC));
        }
    }

    public sealed class Workbooks
    {
        private readonly Application _application;
        internal readonly List<Workbook> Items = new List<Workbook>();
        private int _counter;

        internal Workbooks(Application application)
        {
            _application = application;
        }

        public Workbook Add(object Template = null)
        {
            _counter++;
            Workbook workbook = new Workbook(_application, "Book" + _counter, string.Empty);
            workbook.Worksheets.AddSheet(workbook.Worksheets.NextName(), 0);
            return Register(workbook);
        }

        /// <summary>
        /// Opens a CSV file as a workbook with one sheet named after the file, as the real
        /// application does; numeric fields become numbers. The host uses this to load data.
        /// An .xls file gets its own sheets (see Xls.cs).
        /// </summary>
        public Workbook Open(string Filename)
        {
            string fullPath = System.IO.Path.GetFullPath(Filename);
            Workbook workbook = new Workbook(_application, System.IO.Path.GetFileName(fullPath), System.IO.Path.GetDirectoryName(fullPath));
            if (string.Equals(System.IO.Path.GetExtension(fullPath), ".xls", StringComparison.OrdinalIgnoreCase))
            {
                Xls.Read(workbook, fullPath);
                return Register(workbook);
            }

            string sheetName = System.IO.Path.GetFileNameWithoutExtension(fullPath);
            Worksheet sheet = workbook.Worksheets.AddSheet(sheetName.Length > 31 ? sheetName.Substring(0, 31) : sheetName, 0);
            List<List<string>> rows = Csv.Parse(System.IO.File.ReadAllText(fullPath));
            for (int r = 0; r < rows.Count; r++)
            {
                for (int c = 0; c < rows[r].Count; c++)
                {
                    sheet.SetInput(r + 1, c + 1, rows[r][c]);
                }
            }

            workbook.Saved = true;
            return Register(workbook);
        }

        private Workbook Register(Workbook workbook)
        {
            Items.Add(workbook);
            _application.ActiveWorkbook = workbook;
            return workbook;
        }
    }

    /// <summary>
    /// The window of a workbook. Left and Top are its screen position in points; Width and Height
    /// its size in points. ScrollRow and ScrollColumn are the first visible row and column.
    /// </summary>
    public sealed class Window
    {
        private readonly Workbook _workbook;

        internal Window(Workbook workbook)
        {
            _workbook = workbook;
        }

        public int ScrollRow { get; set; } = 1;

        public int ScrollColumn { get; set; } = 1;

        public double Left { get; set; }

        public double Top { get; set; }

        public double Width { get; set; } = 720d;

        public double Height { get; set; } = 450d;

        public Range VisibleRange
        {
            get
            {
                Worksheet sheet = _workbook.ActiveSheet as Worksheet;
                if (sheet == null)
                {
                    return null;
                }

                // Partly visible rows and columns count as visible.
                int rows = (int)Math.Ceiling(Height / Worksheet.RowHeightPoints);
                int columns = (int)Math.Ceiling(Width / Worksheet.ColumnWidthPoints);
                return new Range(sheet, ScrollRow, ScrollColumn, Math.Min(Worksheet.MaxRows, ScrollRow + rows - 1), Math.Min(Worksheet.MaxColumns, ScrollColumn + columns - 1));
            }
        }

        // Sheet points (as in Range.Left) to screen pixels at 96 dpi.
        public int PointsToScreenPixelsX(int Points)
        {
            return (int)Math.Round((Left + Points - ((ScrollColumn - 1) * Worksheet.ColumnWidthPoints)) * 96d / 72d);
        }

        public int PointsToScreenPixelsY(int Points)
        {
            return (int)Math.Round((Top + Points - ((ScrollRow - 1) * Worksheet.RowHeightPoints)) * 96d / 72d);
        }
    }
}
