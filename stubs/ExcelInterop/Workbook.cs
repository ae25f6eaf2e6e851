// Stand-in for the Excel interop types Workbook and Sheets (the Worksheets collection), held in
// memory. Saving a copy writes a text file: a .csv target gets the active sheet as CSV (as the real
// application does), any other target gets every sheet as a "[name]" line followed by its CSV.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace Microsoft.Office.Interop.Excel
{
    public sealed class Workbook
    {
        internal Workbook(Application application, string name, string path)
        {
            Application = application;
            Name = name;
            Path = path ?? string.Empty;
            Worksheets = new Sheets(this);
            Window = new Window(this);
        }

        public Application Application { get; }

        public string Name { get; }

        public string Path { get; }

        public string FullName => Path.Length == 0 ? Name : System.IO.Path.Combine(Path, Name);

        public Sheets Worksheets { get; }

        public object ActiveSheet { get; internal set; }

        public bool Saved { get; set; } = true;

        internal Window Window { get; }

        public void SaveCopyAs(object Filename)
        {
            WriteTo(System.IO.Path.GetFullPath(Convert.ToString(Filename)));
        }

        // Closes without saving, as the add-in asks (Close(false)).
        public void Close(object SaveChanges = null)
        {
            Workbooks books = Application.Workbooks;
            books.Items.Remove(this);
            if (Application.ActiveWorkbook == this)
            {
                Application.ActiveWorkbook = books.Items.Count == 0 ? null : books.Items[books.Items.Count - 1];
            }
        }

        private void WriteTo(string fullPath)
        {
            StringBuilder builder = new StringBuilder();
            if (string.Equals(System.IO.Path.GetExtension(fullPath), ".csv", StringComparison.OrdinalIgnoreCase))
            {
                Csv.Write(builder, (Worksheet)ActiveSheet);
            }
            else
            {
                foreach (Worksheet sheet in Worksheets.Items)
                {
                    builder.Append('[').Append(sheet.Name).Append("]\r\n");
                    Csv.Write(builder, sheet);
                }
            }

            System.IO.File.WriteAllText(fullPath, builder.ToString(), new UTF8Encoding(false));
        }
    }

    public sealed class Sheets : IEnumerable
    {
        private readonly Workbook _workbook;
        internal readonly List<Worksheet> Items = new List<Worksheet>();
        private int _counter;

        internal Sheets(Workbook workbook)
        {
            _workbook = workbook;
        }

        public int Count => Items.Count;

        /// <summary>A 1-based position or a sheet name (case-insensitive).</summary>
        public object this[object Index]
        {
            get { return Application.Pick(Items, Index, x => x.Name); }
        }

        /// <summary>
        /// Adds Count new sheets before Before, after After, or else before the active sheet;
        /// the last one added becomes active and is returned.
        /// </summary>
        public object Add(object Before = null, object After = null, object Count = null, object Type = null)
        {
            int position;
            if (!Application.IsMissing(Before))
            {
                position = Items.IndexOf((Worksheet)Before);
            }
            else if (!Application.IsMissing(After))
            {
                position = Items.IndexOf((Worksheet)After) + 1;
            }
            else
            {
                position = Math.Max(0, Items.IndexOf(_workbook.ActiveSheet as Worksheet));
            }

            int count = Application.IsMissing(Count) ? 1 : Math.Max(1, Convert.ToInt32(Count));
            Worksheet added = null;
            for (int i = 0; i < count; i++)
            {
                added = AddSheet(NextName(), position + i);
            }

            return added;
        }

        public IEnumerator GetEnumerator()
        {
            return Items.ToArray().GetEnumerator();
        }

        internal Worksheet Find(string name)
        {
            return Items.Find(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal string NextName()
        {
            string name;
            do
            {
                _counter++;
                name = "Sheet" + _counter;
            }
            while (Find(name) != null);
            return name;
        }

        internal Worksheet AddSheet(string name, int position)
        {
            Worksheet sheet = new Worksheet(_workbook, name);
            Items.Insert(Math.Max(0, Math.Min(position, Items.Count)), sheet);
            _workbook.ActiveSheet = sheet;
            _workbook.Saved = false;
            return sheet;
        }
    }

    internal static class Csv
    {
        // One field, quoted ("a ""b""") or plain, and what ends it: a comma, a line break or the end.
        private static readonly Regex Field = new Regex("\\G(?:\"((?:[^\"]|\"\")*)\"|([^,\"\\r\\n]*))(,|\\r?\\n|\\r|$)");

        public static List<List<string>> Parse(string text)
        {
            List<List<string>> rows = new List<List<string>>();
            List<string> row = new List<string>();
            for (Match match = Field.Match(text.TrimStart('\uFEFF')); match.Success && match.Length > 0; match = match.NextMatch())
            {
                row.Add(match.Groups[1].Success ? match.Groups[1].Value.Replace("\"\"", "\"") : match.Groups[2].Value);
                if (match.Groups[3].Value != ",")
                {
                    rows.Add(row);
                    row = new List<string>();
                }
            }

            if (row.Count > 0)
            {
                // The text ended right after a comma: one more, empty field.
                row.Add(string.Empty);
                rows.Add(row);
            }

            return rows;
        }

        // Writes the sheet from A1 to the end of its used range, each cell as its display text.
        public static void Write(StringBuilder builder, Worksheet sheet)
        {
            Range used = sheet.UsedRange;
            for (int r = 1; r <= used.R2; r++)
            {
                for (int c = 1; c <= used.C2; c++)
                {
                    string text = sheet.GetText(r, c);
                    if (text.IndexOfAny(new[] { ',', '"', '\r', '\n' }) >= 0)
                    {
                        text = "\"" + text.Replace("\"", "\"\"") + "\"";
                    }

                    builder.Append(c > 1 ? "," : string.Empty).Append(text);
                }

                builder.Append("\r\n");
            }
        }
    }
}
