using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Core.Import;
using ExcelAiAddin.Vsto.Services;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAiAddin.Vsto.UI;

public sealed partial class PiaGeneratedClassInMemoryCompileTestTaskPaneControl : UserControl
{
    // The page's piaFileMaxCount.
    private const int PiaFileAttachmentMaxCount = 5;

    // The one log entry that the running import's progress updates in place.
    private string _piaLocalImportLogKey = string.Empty;

    // Cancelled by CancelActivePiaOperation while an import runs.
    private CancellationTokenSource? _piaLocalImportCancellation;

    /// <summary>
    /// The C# twin of the page's isPiaLocalImportPromptText: an import verb together with a file
    /// or workbook target, e.g. "把附件导入到当前工作簿".
    /// </summary>
    private static bool LooksLikePiaLocalFileImportPrompt(string? prompt)
    {
        string text = (prompt ?? string.Empty).Trim().ToLowerInvariant();
        if (text.Length == 0)
        {
            return false;
        }

        bool hasAction = new[] { "导入", "导出到", "写入", "写到", "复制到", "放到", "加载", "读取文件到", "插入到", "import", "load", "insert" }
            .Any(token => text.IndexOf(token, StringComparison.Ordinal) >= 0);
        bool hasTarget = new[] { "文件", "附件", "当前excel", "当前 excel", "当前工作簿", "工作簿", "工作表", "新表", "表格", "excel", "workbook", "worksheet", "sheet" }
            .Any(token => text.IndexOf(token, StringComparison.Ordinal) >= 0);
        return hasAction && hasTarget;
    }

    private static bool IsPiaLocalImportableAttachment(ChatFileAttachment? attachment)
    {
        return attachment != null && PiaLocalFileImportReader.ResolveKind(attachment.FileName, attachment.MimeType).Length > 0;
    }

    private static bool ShouldRouteToPiaLocalFileImport(string? prompt, IReadOnlyList<ChatFileAttachment>? fileAttachments)
    {
        return LooksLikePiaLocalFileImportPrompt(prompt) && (fileAttachments ?? Array.Empty<ChatFileAttachment>()).Any(IsPiaLocalImportableAttachment);
    }

    /// <summary>
    /// Reads the page's fileAttachments. A file over the configured size limit is dropped unless
    /// the request is a local import of an importable file, as the page's localOnly marks it.
    /// </summary>
    private IReadOnlyList<ChatFileAttachment> ParsePiaFileAttachments(JObject message, bool localFileImportPrompt)
    {
        var result = new List<ChatFileAttachment>();
        if (!(message?["fileAttachments"] is JArray items))
        {
            return result;
        }

        long maxBytes = _settings.PiaFileAttachmentMaxBytes;
        foreach (JObject item in items.OfType<JObject>())
        {
            var attachment = new ChatFileAttachment
            {
                Id = item.Value<string>("id") ?? string.Empty,
                FileName = item.Value<string>("fileName") ?? string.Empty,
                MimeType = item.Value<string>("mimeType") ?? string.Empty,
                Kind = item.Value<string>("kind") ?? string.Empty,
                Base64Data = item.Value<string>("dataBase64") ?? string.Empty,
                ExtractedText = item.Value<string>("extractedText") ?? string.Empty,
                SizeBytes = item.Value<long?>("sizeBytes") ?? 0,
                Source = item.Value<string>("source") ?? string.Empty,
                Sha256 = item.Value<string>("sha256") ?? string.Empty
            };
            if (string.IsNullOrWhiteSpace(attachment.Base64Data) && string.IsNullOrWhiteSpace(attachment.ExtractedText))
            {
                continue;
            }

            // The decoded size: every 4 base64 characters carry 3 bytes.
            long size = Math.Max(attachment.SizeBytes, (attachment.Base64Data.Length / 4L) * 3L);
            if (size > maxBytes && !(localFileImportPrompt && IsPiaLocalImportableAttachment(attachment)))
            {
                AddLog("warning", "附件超过大小上限，已忽略。", attachment.FileName + "（" + size.ToString("N0", CultureInfo.InvariantCulture) + " 字节）");
                continue;
            }

            if (result.Count >= PiaFileAttachmentMaxCount)
            {
                AddLog("warning", "附件数量超过上限，多余附件已忽略。", attachment.FileName);
                continue;
            }

            result.Add(attachment);
        }

        return result;
    }

    private static IReadOnlyList<ChatFileAttachment> ClonePiaFileAttachments(IEnumerable<ChatFileAttachment>? attachments)
    {
        return (attachments ?? Enumerable.Empty<ChatFileAttachment>())
            .Where(x => x != null)
            .Select(x => new ChatFileAttachment
            {
                Id = x.Id,
                FileName = x.FileName,
                MimeType = x.MimeType,
                Kind = x.Kind,
                Base64Data = x.Base64Data,
                ExtractedText = x.ExtractedText,
                SizeBytes = x.SizeBytes,
                Source = x.Source,
                Sha256 = x.Sha256
            })
            .ToList();
    }

    /// <summary>
    /// Copies without the content (data and extracted text), for log entries sent to the page.
    /// </summary>
    private static IEnumerable<ChatFileAttachment> ClonePiaFileAttachmentMetadata(IEnumerable<ChatFileAttachment>? attachments)
    {
        return ClonePiaFileAttachments(attachments).Select(x =>
        {
            x.Base64Data = string.Empty;
            x.ExtractedText = string.Empty;
            return x;
        });
    }

    private static string FormatPiaFileAttachmentLog(IEnumerable<ChatFileAttachment>? attachments)
    {
        return FormatPiaImageAttachmentLog(attachments?.Where(x => x != null).Select(x =>
            new ChatImageAttachment { FileName = x.FileName, MimeType = x.MimeType, SizeBytes = x.SizeBytes, Sha256 = x.Sha256 }));
    }

    /// <summary>
    /// Writes each importable attachment into new worksheets of the active workbook, without a
    /// model call: CSV/TXT as text rows, XML as the planner's typed tables, each Word table and
    /// each workbook sheet as its own sheet. A file that fails is logged and the rest go on.
    /// </summary>
    private async Task RunPiaLocalFileImportAsync(IReadOnlyList<ChatFileAttachment> fileAttachments)
    {
        List<ChatFileAttachment> files = ClonePiaFileAttachments(fileAttachments).Where(IsPiaLocalImportableAttachment).ToList();
        var cancellation = new CancellationTokenSource();
        _piaLocalImportCancellation = cancellation;
        _piaLocalImportLogKey = "pia-local-import-" + Guid.NewGuid().ToString("N");
        SetBusy(true, "正在导入附件。");
        UpsertLog(_piaLocalImportLogKey, "info", "正在导入附件。", FormatPiaFileAttachmentLog(files));

        Excel.Workbook workbook = _excelApplication.ActiveWorkbook ?? _excelApplication.Workbooks.Add();
        bool screenUpdating = _excelApplication.ScreenUpdating;
        var results = new List<string>();
        int failedFiles = 0;
        string finalStatus;
        try
        {
            _excelApplication.ScreenUpdating = false;
            for (int fileIndex = 1; fileIndex <= files.Count; fileIndex++)
            {
                ChatFileAttachment file = files[fileIndex - 1];
                string fileName = string.IsNullOrWhiteSpace(file.FileName) ? "附件" + fileIndex.ToString(CultureInfo.InvariantCulture) : file.FileName;
                try
                {
                    results.AddRange(await ImportPiaLocalFileAsync(workbook, file, fileName, fileIndex, files.Count, cancellation.Token).ConfigureAwait(true));
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    failedFiles++;
                    AddLog("error", "附件导入失败。", fileName + ": " + ex.Message);
                }
            }

            finalStatus = "已导入 " + (files.Count - failedFiles).ToString(CultureInfo.InvariantCulture) + "/" +
                files.Count.ToString(CultureInfo.InvariantCulture) + " 个附件，新增 " +
                results.Count.ToString(CultureInfo.InvariantCulture) + " 个工作表。";
            UpsertLog(_piaLocalImportLogKey, failedFiles == 0 ? "success" : (failedFiles < files.Count ? "warning" : "error"),
                failedFiles == files.Count ? "附件导入失败。" : "附件已导入到工作表。",
                finalStatus + Environment.NewLine + string.Join(Environment.NewLine, results));
        }
        catch (OperationCanceledException)
        {
            finalStatus = "附件导入已取消。";
            UpsertLog(_piaLocalImportLogKey, "warning", finalStatus, "已写入的工作表保留：" + Environment.NewLine + string.Join(Environment.NewLine, results));
        }
        finally
        {
            _excelApplication.ScreenUpdating = screenUpdating;
            if (ReferenceEquals(_piaLocalImportCancellation, cancellation))
            {
                _piaLocalImportCancellation = null;
            }

            cancellation.Dispose();
        }

        SetBusy(false, finalStatus);
    }

    /// <summary>
    /// Imports one file and returns a result line for each sheet it added.
    /// </summary>
    private async Task<List<string>> ImportPiaLocalFileAsync(
        Excel.Workbook workbook,
        ChatFileAttachment file,
        string fileName,
        int fileIndex,
        int fileCount,
        CancellationToken cancellationToken)
    {
        string kind = PiaLocalFileImportReader.ResolveKind(file.FileName, file.MimeType);
        string baseName = Path.GetFileNameWithoutExtension(fileName);
        byte[] bytes = string.IsNullOrWhiteSpace(file.Base64Data)
            ? System.Text.Encoding.UTF8.GetBytes(file.ExtractedText ?? string.Empty)
            : Convert.FromBase64String(file.Base64Data);
        var lines = new List<string>();
        Func<Excel.Worksheet, long, string> line = (sheet, rows) =>
            fileName + " → 工作表「" + sheet.Name + "」：" + rows.ToString("N0", CultureInfo.InvariantCulture) + " 行";

        if (kind == "csv" || kind == "txt")
        {
            List<string[]> rows = PiaLocalFileImportReader.ReadTextRows(PiaLocalFileImportReader.DecodeText(bytes), kind == "csv");
            Excel.Worksheet sheet = AddPiaLocalImportWorksheet(workbook, baseName);
            lines.Add(line(sheet, await WritePiaLocalRowsToWorksheetAsync(sheet, rows, fileIndex, fileCount, fileName, "文本", 1, 1, cancellationToken).ConfigureAwait(true)));
        }
        else if (kind == "xml")
        {
            XmlImportPlan plan = PiaLocalFileImportReader.ReadXml(bytes, fileName);
            foreach (string warning in plan.Warnings)
            {
                AddLog("info", "XML 导入提示。", fileName + ": " + warning);
            }

            for (int i = 0; i < plan.Tables.Count; i++)
            {
                Excel.Worksheet sheet = AddPiaLocalImportWorksheet(workbook, plan.Tables[i].Name);
                lines.Add(line(sheet, await WritePiaLocalXmlImportTableToWorksheetAsync(sheet, plan.Tables[i], fileIndex, fileCount, fileName, i + 1, plan.Tables.Count, cancellationToken).ConfigureAwait(true)));
            }
        }
        else if (kind == "docx")
        {
            List<PiaLocalImportSection> sections = PiaLocalFileImportReader.ReadDocxTables(bytes);
            if (sections.Count == 0)
            {
                throw new InvalidDataException("Word 文件中没有表格，无法按表导入。");
            }

            for (int i = 0; i < sections.Count; i++)
            {
                Excel.Worksheet sheet = AddPiaLocalImportWorksheet(workbook, sections.Count == 1 ? baseName : baseName + "_" + sections[i].Name);
                lines.Add(line(sheet, await WritePiaLocalRowsToWorksheetAsync(sheet, sections[i].Rows, fileIndex, fileCount, fileName, "Word " + sections[i].Name, i + 1, sections.Count, cancellationToken).ConfigureAwait(true)));
            }
        }
        else if (kind == "xlsx" || kind == "xls")
        {
            List<PiaLocalImportValueBlock> blocks = kind == "xls" ? ReadPiaWorkbookSheetsThroughExcel(bytes) : PiaLocalFileImportReader.ReadWorkbookSheets(bytes);
            for (int i = 0; i < blocks.Count; i++)
            {
                Excel.Worksheet sheet = AddPiaLocalImportWorksheet(workbook, blocks[i].Name);
                ApplyPiaLocalDateFormats(sheet, blocks[i].Values);
                lines.Add(line(sheet, await WritePiaLocalValuesToWorksheetAsync(sheet, blocks[i].Values, blocks[i].RowCount, blocks[i].ColumnCount, fileIndex, fileCount, fileName, i + 1, blocks.Count, cancellationToken).ConfigureAwait(true)));
            }
        }
        else
        {
            // The binary .doc format needs Word, which an Excel add-in has not.
            throw new NotSupportedException("暂不支持直接导入旧版 ." + kind + " 文件，请在 Office 中另存为 ." + kind + "x 后再导入。");
        }

        return lines;
    }

    /// <summary>
    /// Opens an .xls through the host Excel from a temporary copy and reads each sheet from A1 to
    /// the end of its used range; Value gives the cells in a date format as DateTime.
    /// </summary>
    private List<PiaLocalImportValueBlock> ReadPiaWorkbookSheetsThroughExcel(byte[] bytes)
    {
        string path = Path.Combine(Path.GetTempPath(), "pia-import-" + Guid.NewGuid().ToString("N") + ".xls");
        File.WriteAllBytes(path, bytes);
        Excel.Workbook? source = null;
        try
        {
            source = _excelApplication.Workbooks.Open(path);
            var blocks = new List<PiaLocalImportValueBlock>();
            foreach (Excel.Worksheet sheet in source.Worksheets)
            {
                Excel.Range used = sheet.UsedRange;
                var values = new object[used.Row + used.Rows.Count - 1, used.Column + used.Columns.Count - 1];
                object value = sheet.Range[sheet.Cells[1, 1], sheet.Cells[values.GetLength(0), values.GetLength(1)]].Value;
                for (int r = 0; r < values.GetLength(0); r++)
                {
                    for (int c = 0; c < values.GetLength(1); c++)
                    {
                        values[r, c] = value is object[,] block ? block[r + 1, c + 1] : value;
                    }
                }

                blocks.Add(new PiaLocalImportValueBlock { Name = sheet.Name, Values = values });
            }

            return blocks;
        }
        finally
        {
            source?.Close(false);
            File.Delete(path);
        }
    }

    /// <summary>
    /// Gives the cells that hold a DateTime a date format before they are written, as the XML
    /// path does for its Date and DateTime columns: one range per run of them down a column.
    /// </summary>
    private static void ApplyPiaLocalDateFormats(Excel.Worksheet targetSheet, object[,] values)
    {
        for (int c = 0; c < values.GetLength(1); c++)
        {
            for (int r = 0; r < values.GetLength(0); r++)
            {
                if (!(values[r, c] is DateTime date))
                {
                    continue;
                }

                string type = date.TimeOfDay == TimeSpan.Zero ? "Date" : "DateTime";
                int last = r;
                while (last + 1 < values.GetLength(0) && values[last + 1, c] is DateTime next && (next.TimeOfDay == TimeSpan.Zero) == (type == "Date"))
                {
                    last++;
                }

                targetSheet.Range[targetSheet.Cells[r + 1, c + 1], targetSheet.Cells[last + 1, c + 1]].NumberFormat = XmlTabularImportPlanner.GetDefaultExcelNumberFormat(type);
                r = last;
            }
        }
    }

    /// <summary>
    /// Adds a sheet after the last one, named after desiredName made valid for Excel (31
    /// characters, no : \ / ? * [ ]) and unique in the workbook by a "_2", "_3"... suffix.
    /// </summary>
    private static Excel.Worksheet AddPiaLocalImportWorksheet(Excel.Workbook workbook, string desiredName)
    {
        var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        Excel.Worksheet? last = null;
        foreach (Excel.Worksheet existing in workbook.Worksheets)
        {
            usedNames.Add(existing.Name);
            last = existing;
        }

        string cleanName = new string((desiredName ?? string.Empty).Select(ch => ":\\/?*[]".IndexOf(ch) >= 0 || char.IsControl(ch) ? '_' : ch).ToArray()).Trim().Trim('\'');
        if (cleanName.Length == 0)
        {
            cleanName = "导入";
        }

        string name = cleanName.Length > 31 ? cleanName.Substring(0, 31) : cleanName;
        for (int suffix = 2; usedNames.Contains(name); suffix++)
        {
            string suffixText = "_" + suffix.ToString(CultureInfo.InvariantCulture);
            name = cleanName.Substring(0, Math.Min(cleanName.Length, 31 - suffixText.Length)) + suffixText;
        }

        var sheet = (Excel.Worksheet)(last == null ? workbook.Worksheets.Add() : workbook.Worksheets.Add(After: last));
        sheet.Name = name;
        return sheet;
    }

    /// <summary>
    /// Shows the import's progress in the status and its one log entry, then yields so the UI
    /// thread can paint and take a cancel click between chunks.
    /// </summary>
    private async Task UpsertPiaLocalImportProgressAsync(string status, string detail, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        SetStatus(status);
        UpsertLog(_piaLocalImportLogKey, "info", status, detail);
        await Task.Yield();
        cancellationToken.ThrowIfCancellationRequested();
    }

    private static Dictionary<string, XmlImportColumnSchema> BuildPiaXmlSchemaByColumn(XmlImportTable table, List<string> columns)
    {
        var schemaByColumn = new Dictionary<string, XmlImportColumnSchema>(StringComparer.OrdinalIgnoreCase);
        foreach (string column in columns)
        {
            XmlImportColumnSchema? schema = table.ColumnSchemas?.FirstOrDefault(x => x != null && string.Equals(x.ColumnName, column, StringComparison.OrdinalIgnoreCase));
            if (schema != null)
            {
                schemaByColumn[column] = schema;
            }
        }

        return schemaByColumn;
    }

    /// <summary>
    /// Sets each typed column's number format over rows 1..rowCount, so text columns ("@") keep
    /// leading zeros and dates show as dates.
    /// </summary>
    private static void ApplyPiaXmlWorksheetColumnFormats(
        Excel.Worksheet targetSheet,
        Dictionary<string, XmlImportColumnSchema> schemaByColumn,
        List<string> columns,
        int rowCount)
    {
        for (int columnIndex = 0; columnIndex < columns.Count; columnIndex++)
        {
            if (!schemaByColumn.TryGetValue(columns[columnIndex], out XmlImportColumnSchema? schema) || schema == null)
            {
                continue;
            }

            string format = schema.ShouldKeepAsText
                ? "@"
                : (string.IsNullOrWhiteSpace(schema.ExcelNumberFormat) ? XmlTabularImportPlanner.GetDefaultExcelNumberFormat(schema.FinalType) : schema.ExcelNumberFormat);
            Excel.Range top = (Excel.Range)targetSheet.Cells[1, columnIndex + 1];
            Excel.Range bottom = (Excel.Range)targetSheet.Cells[Math.Max(1, rowCount), columnIndex + 1];
            targetSheet.Range[top, bottom].NumberFormat = format;
        }
    }

    /// <summary>
    /// Turns an XML text value into the cell value its column type asks for: numbers as double,
    /// dates as DateTime, booleans as bool. Text columns, a missing schema and values that do
    /// not parse stay text; a missing value is an empty cell.
    /// </summary>
    private static object ConvertPiaXmlCellValue(string? rawValue, XmlImportColumnSchema? schema)
    {
        string value = (rawValue ?? string.Empty).Trim();
        if (value.Length == 0 || schema == null || schema.ShouldKeepAsText)
        {
            return rawValue ?? string.Empty;
        }

        switch (XmlTabularImportPlanner.NormalizeColumnType(schema.FinalType))
        {
            case "Integer":
            case "Decimal":
            case "CurrencyAmount":
                return decimal.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out decimal number) ? (object)(double)number : rawValue!;
            case "Date":
            case "DateTime":
                // The wall-clock time as written; an offset is not shifted to local time.
                return DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out DateTimeOffset date) ? (object)date.DateTime : rawValue!;
            case "Boolean":
                string flag = value.ToLowerInvariant();
                return flag == "true" || flag == "yes" ? true : (flag == "false" || flag == "no" ? (object)false : rawValue!);
            default:
                return rawValue!;
        }
    }
}
