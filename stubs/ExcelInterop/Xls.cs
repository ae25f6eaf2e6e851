// Stand-in for Excel opening a binary .xls (BIFF) workbook: the package ExcelDataReader reads
// each sheet of the file into a sheet of the in-memory workbook, cell by cell.
using System;
using ExcelDataReader;

namespace Microsoft.Office.Interop.Excel
{
    internal static class Xls
    {
        public static void Read(Workbook workbook, string fullPath)
        {
            try
            {
                using (var stream = System.IO.File.OpenRead(fullPath))
                using (IExcelDataReader reader = ExcelReaderFactory.CreateBinaryReader(stream))
                {
                    do
                    {
                        Worksheet sheet = workbook.Worksheets.AddSheet(reader.Name, workbook.Worksheets.Count);
                        for (int row = 1; reader.Read(); row++)
                        {
                            for (int column = 0; column < reader.FieldCount; column++)
                            {
                                // A number in a date format comes as a DateTime, which gets a date format.
                                sheet.SetInput(row, column + 1, reader.GetValue(column));
                            }
                        }
                    }
                    while (reader.NextResult());
                }

                workbook.Saved = true;
            }
            catch (Exception ex)
            {
                throw Application.Error("Excel cannot open the file '" + System.IO.Path.GetFileName(fullPath) + "': the file format is not valid (" + ex.Message + ").");
            }
        }
    }
}
