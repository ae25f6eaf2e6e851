/*
 * Writes imported attachment data into an Excel worksheet in row chunks, from three source shapes:
 * a two-dimensional value array, an XML table of keyed rows, and a list of string arrays. Each
 * writer copies up to 4000 source rows into a fresh zero-based object[,] block and assigns it to
 * the Value2 of a range of the same size, starting at row 1, column 1. After each chunk it awaits
 * UpsertPiaLocalImportProgressAsync with a file, section and row-count message. Cancellation is
 * checked before each chunk, so a cancelled import keeps the rows already written. Each writer
 * returns the number of worksheet rows it wrote, and 0 for empty input.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using ExcelAiAddin.Core.Import;
using ExcelAiAddin.Vsto.Services;
using Excel = Microsoft.Office.Interop.Excel;
using Microsoft.Office.Tools.Ribbon;

namespace ExcelAiAddin.Vsto.UI
{
    public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl
    {
        /// <summary>
        /// Copies a 2D array to the sheet's top-left corner. rowCount and columnCount only decide
        /// the empty case; the block sizes come from the array's own bounds. Example: bounds
        /// 1..9000 by 1..3 give chunks of 4000, 4000 and 1000 rows, written to sheet rows 1-4000,
        /// 4001-8000 and 8001-9000.
        /// </summary>
        private async Task<long> WritePiaLocalValuesToWorksheetAsync(
            Excel.Worksheet targetSheet,
            object values,
            int rowCount,
            int columnCount,
            int fileIndex,
            int fileCount,
            string fileName,
            int sheetIndex,
            int sheetCount,
            CancellationToken cancellationToken)
        {
            if (rowCount <= 0 || columnCount <= 0)
            {
                return 0;
            }

            // values may be a single scalar rather than an array, in which case the cast gives
            // null.
            var sourceBlock = values as object[,];
            if (sourceBlock == null)
            {
                // A single value rather than a 2D array: write it into the first cell.
                (targetSheet.Cells[1, 1] as Excel.Range).Value2 = values;

                // The scalar path reports a fixed "1/1" row count and counts as one written row.
                await UpsertPiaLocalImportProgressAsync(
                    "正在导入附件。",
                    "文件 " + fileIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "/" + fileCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ": " + fileName + "；工作表 " +
                    sheetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" +
                    sheetCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "；" +
                    "已写入 1/1 行。",
                    cancellationToken).ConfigureAwait(true);

                return 1;
            }

            // The bounds are read rather than assumed to be 0, so both a 1-based array (the shape
            // Excel's Value2 returns) and a 0-based one map onto sheet row 1 and column 1.
            var firstSourceRow = sourceBlock.GetLowerBound(0);
            var lastSourceRow = sourceBlock.GetUpperBound(0);
            var firstSourceColumn = sourceBlock.GetLowerBound(1);
            var lastSourceColumn = sourceBlock.GetUpperBound(1);
            var totalRows = lastSourceRow - firstSourceRow + 1;
            var totalColumns = lastSourceColumn - firstSourceColumn + 1;
            var writtenRows = 0L;
            const int chunkSize = 4000;
            for (var start = 0; start < totalRows; start += chunkSize)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var count = Math.Min(chunkSize, totalRows - start);
                // A new block is built for each chunk because the range assignment needs an array
                // whose shape matches the target range exactly.
                var block = new object[count, totalColumns];
                for (var offset = 0; offset < count; offset++)
                {
                    for (var columnIndex = 0; columnIndex < totalColumns; columnIndex++)
                    {
                        // Source indices are shifted by the array's lower bounds; block indices
                        // stay zero-based.
                        block[offset, columnIndex] = sourceBlock[firstSourceRow + start + offset, firstSourceColumn + columnIndex];
                    }
                }

                var firstRow = start + 1;
                var lastRow = start + count;
                // The range spans count rows by totalColumns columns, the same shape as block, so
                // every cell of the chunk is assigned in one Value2 call.
                Excel.Range topLeft = targetSheet.Cells[firstRow, 1] as Excel.Range;
                Excel.Range bottomRight = targetSheet.Cells[lastRow, totalColumns] as Excel.Range;
                targetSheet.Range[topLeft, bottomRight].Value2 = block;

                writtenRows += count;

                await UpsertPiaLocalImportProgressAsync(
                    "正在导入附件。",
                    "文件 " + fileIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "/" + fileCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ": " + fileName + "；工作表 " +
                    sheetIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" +
                    sheetCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "；" +
                    "已写入 " + writtenRows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "/" +
                    totalRows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " 行。",
                    cancellationToken).ConfigureAwait(true);
            }

            return writtenRows;
        }

        /// <summary>
        /// Writes an XML table as a header row of column names followed by one row per table row,
        /// with cell values converted through a per-column schema.
        /// </summary>
        private async Task<long> WritePiaLocalXmlImportTableToWorksheetAsync(
            Excel.Worksheet targetSheet,
            XmlImportTable table,
            int fileIndex,
            int fileCount,
            string fileName,
            int tableIndex,
            int tableCount,
            CancellationToken cancellationToken)
        {
            if (table == null || table.Rows == null || table.Rows.Count == 0)
            {
                return 0;
            }

            // Blank or whitespace column names are dropped before they can become header cells.
            var columns = (table.Columns ?? new List<string>())
                .Where(column => !string.IsNullOrWhiteSpace(column))
                .ToList();
            if (columns.Count == 0)
            {
                // With no usable declared columns, the columns are the union of all row keys, in
                // first-seen order, deduplicated without regard to case. Example: rows with keys
                // {A, b} and {a, C} give columns A, b, C.
                columns = table.Rows
                    .SelectMany(row => row?.Keys ?? Enumerable.Empty<string>())
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
            }

            if (columns.Count == 0)
            {
                return 0;
            }

            // Column formats are applied before any values are written; the row count passed
            // includes the header row.
            var schemaByColumn = BuildPiaXmlSchemaByColumn(table, columns);
            ApplyPiaXmlWorksheetColumnFormats(targetSheet, schemaByColumn, columns, table.Rows.Count + 1);

            // Because the header is counted, a table with 10 rows reports and returns 11.
            var totalRows = table.Rows.Count + 1; // Include header.
            var writtenRows = 0L;
            // Writing a chunk as one typed object[,] reduces round trips to Excel
            // while still reporting progress after every chunk.
            const int chunkSize = 4000;
            for (var start = 0; start < totalRows; start += chunkSize)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var count = Math.Min(chunkSize, totalRows - start);
                var block = new object[count, columns.Count];
                for (var offset = 0; offset < count; offset++)
                {
                    var rowIndex = start + offset;
                    // Sheet row 1 holds the header, so table row i lands at block row i + 1.
                    if (rowIndex == 0)
                    {
                        for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                        {
                            block[offset, columnIndex] = columns[columnIndex];
                        }
                    }
                    else
                    {
                        var sourceRow = table.Rows[rowIndex - 1];
                        for (var columnIndex = 0; columnIndex < columns.Count; columnIndex++)
                        {
                            // A key that is missing from the row leaves rawValue null, and a
                            // column with no schema entry leaves schema at its default;
                            // ConvertPiaXmlCellValue receives both as they are.
                            sourceRow.TryGetValue(columns[columnIndex], out var rawValue);
                            schemaByColumn.TryGetValue(columns[columnIndex], out var schema);
                            block[offset, columnIndex] = ConvertPiaXmlCellValue(rawValue, schema);
                        }
                    }
                }

                var firstRow = start + 1;
                var lastRow = start + count;
                Excel.Range topLeft = targetSheet.Cells[firstRow, 1] as Excel.Range;
                Excel.Range bottomRight = targetSheet.Cells[lastRow, columns.Count] as Excel.Range;
                targetSheet.Range[topLeft, bottomRight].Value2 = block;

                writtenRows += count;

                await UpsertPiaLocalImportProgressAsync(
                    "正在导入附件。",
                    "文件 " + fileIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "/" + fileCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ": " + fileName + "；XML " + table.Name + " " +
                    tableIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" +
                    tableCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "；" +
                    "已写入 " + writtenRows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "/" +
                    totalRows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " 行。",
                    cancellationToken).ConfigureAwait(true);
            }

            return writtenRows;
        }

        /// <summary>
        /// Writes a list of string arrays as one sheet row each. Rows are padded to the widest row
        /// with empty strings. Example: rows of length 2 and 5 plus a null row give five columns,
        /// and the null row writes five empty strings.
        /// </summary>
        private async Task<long> WritePiaLocalRowsToWorksheetAsync(
            Excel.Worksheet targetSheet,
            IList<string[]> rows,
            int fileIndex,
            int fileCount,
            string fileName,
            string sectionName,
            int sectionIndex,
            int sectionCount,
            CancellationToken cancellationToken)
        {
            if (rows == null || rows.Count == 0)
            {
                return 0;
            }

            // Math.Max keeps at least one column when every row is null or empty, so the target
            // range is never zero columns wide.
            var columnCount = Math.Max(1, rows.Max(row => row == null ? 0 : row.Length));
            var writtenRows = 0L;
            const int chunkSize = 4000;
            for (var start = 0; start < rows.Count; start += chunkSize)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var count = Math.Min(chunkSize, rows.Count - start);
                var block = new object[count, columnCount];
                for (var offset = 0; offset < count; offset++)
                {
                    var row = rows[start + offset] ?? Array.Empty<string>();
                    for (var columnIndex = 0; columnIndex < columnCount; columnIndex++)
                    {
                        // Cells past the end of a shorter row get an empty string, so every block
                        // row is fully filled.
                        block[offset, columnIndex] = columnIndex < row.Length ? row[columnIndex] : string.Empty;
                    }
                }

                var firstRow = start + 1;
                var lastRow = start + count;
                Excel.Range topLeft = targetSheet.Cells[firstRow, 1] as Excel.Range;
                Excel.Range bottomRight = targetSheet.Cells[lastRow, columnCount] as Excel.Range;
                targetSheet.Range[topLeft, bottomRight].Value2 = block;

                writtenRows += count;

                // sectionName is supplied by the caller and labels the kind of section in the
                // progress text.
                await UpsertPiaLocalImportProgressAsync(
                    "正在导入附件。",
                    "文件 " + fileIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    "/" + fileCount.ToString(System.Globalization.CultureInfo.InvariantCulture) +
                    ": " + fileName + "；" + sectionName + " " +
                    sectionIndex.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" +
                    sectionCount.ToString(System.Globalization.CultureInfo.InvariantCulture) + "；" +
                    "已写入 " + writtenRows.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "/" +
                    rows.Count.ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + " 行。",
                    cancellationToken).ConfigureAwait(true);
            }

            return writtenRows;
        }

        /// <summary>
        /// Four int edges stored in Left, Top, Right, Bottom order; C# structs use sequential
        /// layout by default, so the field order is also their order in memory.
        /// </summary>
        private struct NativeRect
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;
        }
    }
}
