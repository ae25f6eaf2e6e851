/*
 * Checks that attachments sent with a generate request asking for an import are written into the
 * active workbook as new sheets. Each test builds payloads with File, packing Office Open XML
 * parts with Zip where needed, and posts them through Import, which waits for the imported status.
 * The test then reads cells back on the Excel thread through h.Invoke. The formats covered are
 * CSV, XML, docx, xlsx and xls. A request whose only attachment is a PDF must go to the model path
 * instead and add no sheet.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAiAddin.Tests.Addin
{
    public sealed class LocalImportTests
    {
        /// <summary>
        /// The same prompt is used for every test, so only the attachments decide whether the
        /// import path or the model path runs.
        /// </summary>
        private const string ImportPrompt = "把附件导入到当前工作簿";

        [Fact]
        public void CsvWithChineseHeaderLandsInANewSheetCellForCell()
        {
            // The quoted field contains a comma, so a plain split would give four cells; the
            // expected table below special-cases that one line to the three cells the CSV parser
            // must produce.
            string csv = "姓名,城市,数量\r\n张三,\"北京,朝阳\",3\r\n李四,上海,12\r\n";
            using (var h = AddinHarness.Start())
            {
                // The sheet is looked up by the file name without its extension.
                Import(h, File("销售明细.csv", "text/csv", Encoding.UTF8.GetBytes(csv)));
                // RemoveEmptyEntries drops the empty piece after the final line break, leaving
                // three rows: the header and two data rows.
                string[][] expected = csv.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)
                    .Select(line => line == "张三,\"北京,朝阳\",3" ? new[] { "张三", "北京,朝阳", "3" } : line.Split(','))
                    .ToArray();
                h.Invoke(() =>
                {
                    var sheet = (Excel.Worksheet)h.Excel.ActiveWorkbook.Worksheets["销售明细"];
                    for (int r = 0; r < expected.Length; r++)
                    {
                        for (int c = 0; c < expected[r].Length; c++)
                        {
                            // Text rather than Value2 is compared, so numeric cells are checked as
                            // they are displayed; for example, 12 must show as the string 12.
                            Assert.Equal(expected[r][c], (string)((Excel.Range)sheet.Cells[r + 1, c + 1]).Text);
                        }
                    }

                    // Three rows by three columns and nothing more: no extra column from the
                    // quoted comma and no extra row from the trailing newline.
                    Assert.Equal("$A$1:$C$3", sheet.UsedRange.Address);
                });
            }
        }

        [Fact]
        public void XmlLandsAsThePlannersTablesWithConvertedNumbersAndDates()
        {
            // The two order elements become two rows on an order sheet, while the repeated line
            // elements under the first order become a separate line sheet linked back to their
            // parent row.
            string xml = "<orders><order><id>A01</id><amount>12.5</amount><orderDate>2024-03-01</orderDate><line><sku>007</sku><quantity>3</quantity></line><line><sku>008</sku><quantity>4</quantity></line></order>" +
                "<order><id>A02</id><amount>7</amount><orderDate>2024-03-02</orderDate></order></orders>";
            using (var h = AddinHarness.Start())
            {
                Import(h, File("orders.xml", "application/xml", Encoding.UTF8.GetBytes(xml)));
                h.Invoke(() =>
                {
                    var order = (Excel.Worksheet)h.Excel.ActiveWorkbook.Worksheets["order"];
                    // Finds a column by its header text in row 1, scanning the first 12 columns,
                    // because the importer's column order is not asserted; First throws if the
                    // header is missing.
                    Func<Excel.Worksheet, string, int, Excel.Range> cell = (sheet, column, row) =>
                        (Excel.Range)sheet.Cells[row, Enumerable.Range(1, 12).First(c => (string)((Excel.Range)sheet.Cells[1, c]).Value2 == column)];
                    Assert.Equal("A01", cell(order, "id", 2).Value2);
                    // amount comes back as a double, so it was converted to a number, while id
                    // stays text.
                    Assert.Equal(12.5, cell(order, "amount", 2).Value2);
                    // Dates are stored as OLE Automation serials with a yyyy-mm-dd display format;
                    // row 3 holds the second order.
                    Assert.Equal(new DateTime(2024, 3, 2).ToOADate(), cell(order, "orderDate", 3).Value2);
                    Assert.Equal("yyyy-mm-dd", cell(order, "orderDate", 3).NumberFormat);
                    var line = (Excel.Worksheet)h.Excel.ActiveWorkbook.Worksheets["line"];
                    // sku keeps its leading zeros, so such values stay text rather than being
                    // turned into 7.
                    Assert.Equal("007", cell(line, "sku", 2).Value2);
                    Assert.Equal(4d, cell(line, "quantity", 3).Value2);
                    // Both line rows belong to the first order, whose parent id is order_1; row 3
                    // holds the second line.
                    Assert.Equal("order_1", cell(line, "_xml_parent_row_id", 3).Value2);
                });
            }
        }

        [Fact]
        public void DocxTableXlsxAndXlsSheetsLandAsTheirSectionsWithDates()
        {
            // A minimal Word package with only word/document.xml: a paragraph before a table, and
            // a table cell whose text is split across two runs that must be joined into one cell
            // value.
            byte[] docx = Zip(
                "word/document.xml",
                "<w:document xmlns:w='http://schemas.openxmlformats.org/wordprocessingml/2006/main'><w:body><w:p><w:r><w:t>前言</w:t></w:r></w:p>" +
                "<w:tbl><w:tr><w:tc><w:p><w:r><w:t>产品</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>价格</w:t></w:r></w:p></w:tc></w:tr>" +
                "<w:tr><w:tc><w:p><w:r><w:t>苹</w:t></w:r><w:r><w:t>果</w:t></w:r></w:p></w:tc><w:tc><w:p><w:r><w:t>5</w:t></w:r></w:p></w:tc></w:tr></w:tbl></w:body></w:document>");
            // The SpreadsheetML main and relationship namespaces, shared by every xlsx part below.
            const string ns = "xmlns='http://schemas.openxmlformats.org/spreadsheetml/2006/main' xmlns:r='http://schemas.openxmlformats.org/officeDocument/2006/relationships'";
            // The workbook lists two sheets through relationships. sheet1 mixes shared-string,
            // inline-string and numeric cells. sheet2 starts at row 3, and a custom number format
            // is applied to D3 through style index 1.
            byte[] xlsx = Zip(
                "xl/workbook.xml", "<workbook " + ns + "><sheets><sheet name='一月' sheetId='1' r:id='rId1'/><sheet name='二月' sheetId='2' r:id='rId2'/></sheets></workbook>",
                "xl/_rels/workbook.xml.rels", "<Relationships xmlns='http://schemas.openxmlformats.org/package/2006/relationships'><Relationship Id='rId1' Target='worksheets/sheet1.xml'/><Relationship Id='rId2' Target='worksheets/sheet2.xml'/></Relationships>",
                "xl/sharedStrings.xml", "<sst " + ns + "><si><t>客户</t></si><si><t>金额</t></si></sst>",
                "xl/worksheets/sheet1.xml", "<worksheet " + ns + "><sheetData><row r='1'><c r='A1' t='s'><v>0</v></c><c r='B1' t='s'><v>1</v></c></row><row r='2'><c r='A2' t='inlineStr'><is><t>甲</t></is></c><c r='B2'><v>100.5</v></c></row></sheetData></worksheet>",
                "xl/styles.xml", "<styleSheet " + ns + "><numFmts><numFmt numFmtId='164' formatCode='yyyy&quot;年&quot;m&quot;月&quot;d&quot;日&quot;'/></numFmts><cellXfs><xf numFmtId='0'/><xf numFmtId='164'/></cellXfs></styleSheet>",
                "xl/worksheets/sheet2.xml", "<worksheet " + ns + "><sheetData><row r='3'><c r='C3'><v>42</v></c><c r='D3' s='1'><v>45352</v></c></row></sheetData></worksheet>");
            // Made by xlwt: 北区 holds 客户/金额/日期 with 甲,100.5,2024-03-01 and 乙,7,2024-03-02; 南区 holds 42 in C3.
            byte[] xls = System.IO.File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Addin", "regions.xls"));
            using (var h = AddinHarness.Start())
            {
                // All three files go in one request. Sheets must be added in attachment order: the
                // docx as one sheet named after the file, and each xlsx or xls sheet under its own
                // name.
                Import(h, File("报告.docx", "application/vnd.openxmlformats-officedocument.wordprocessingml.document", docx),
                    File("台账.xlsx", "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet", xlsx), File("区域.xls", "application/vnd.ms-excel", xls));
                h.Invoke(() =>
                {
                    Excel.Sheets sheets = h.Excel.ActiveWorkbook.Worksheets;
                    // Sheet1 is the workbook's existing sheet and stays first.
                    Assert.Equal(new[] { "Sheet1", "报告", "一月", "二月", "北区", "南区" }, sheets.Cast<Excel.Worksheet>().Select(x => x.Name));
                    var word = (Excel.Worksheet)sheets["报告"];
                    Assert.Equal("价格", ((Excel.Range)word.Cells[1, 2]).Value2);
                    Assert.Equal("苹果", ((Excel.Range)word.Cells[2, 1]).Value2);
                    var january = (Excel.Worksheet)sheets["一月"];
                    Assert.Equal("金额", ((Excel.Range)january.Cells[1, 2]).Value2);
                    Assert.Equal("甲", ((Excel.Range)january.Cells[2, 1]).Value2);
                    Assert.Equal(100.5, ((Excel.Range)january.Cells[2, 2]).Value2);
                    // Cell positions from the package are kept, so C3 lands at row 3, column 3
                    // rather than at A1.
                    Assert.Equal(42d, ((Excel.Range)((Excel.Worksheet)sheets["二月"]).Cells[3, 3]).Value2);
                    // The styled serial is checked through Text, so it must display in the dashed
                    // year-month-day form rather than the package's own format.
                    Assert.Equal("2024-03-01", ((Excel.Range)((Excel.Worksheet)sheets["二月"]).Cells[3, 4]).Text);
                    var north = (Excel.Worksheet)sheets["北区"];
                    Assert.Equal("金额", ((Excel.Range)north.Cells[1, 2]).Value2);
                    Assert.Equal(100.5, ((Excel.Range)north.Cells[2, 2]).Value2);
                    Assert.Equal("2024-03-02", ((Excel.Range)north.Cells[3, 3]).Text);
                    Assert.Equal(42d, ((Excel.Range)((Excel.Worksheet)sheets["南区"]).Cells[3, 3]).Value2);
                });
            }
        }

        [Fact]
        public void RequestWithoutImportableAttachmentsGoesOnToTheModelPath()
        {
            using (var h = AddinHarness.Start())
            {
                h.Post(new { type = "generate", prompt = ImportPrompt, fileAttachments = new[] { File("说明.pdf", "application/pdf", Encoding.ASCII.GetBytes("%PDF-1.4")) } });
                // Signed out, the model path stops at the gateway login check.
                JObject state = h.WaitForState(s => s["logs"].Any(x => ((string)x["message"]).Contains("登录")));
                // No log mentions importing and the workbook still has only its first sheet, so
                // the PDF started no import.
                Assert.DoesNotContain(state["logs"], x => ((string)x["message"]).Contains("导入"));
                Assert.Equal(1, h.Invoke(() => h.Excel.ActiveWorkbook.Worksheets.Count));
            }
        }

        /// <summary>
        /// Posts the attachments and waits until statusText starts with the imported prefix, using
        /// an ordinal comparison. It then requires the last log carrying the imported message to be
        /// at success level.
        /// </summary>
        private static void Import(AddinHarness h, params object[] files)
        {
            h.Post(new { type = "generate", prompt = ImportPrompt, fileAttachments = files });
            JObject state = h.WaitForState(s => ((string)s["statusText"]).StartsWith("已导入", StringComparison.Ordinal));
            Assert.Equal("success", (string)state["logs"].Last(x => (string)x["message"] == "附件已导入到工作表。")["level"]);
        }

        private static object File(string fileName, string mimeType, byte[] data)
        {
            // The shape of one fileAttachments entry: the content as Base64 plus its byte count.
            return new { fileName, mimeType, dataBase64 = Convert.ToBase64String(data), sizeBytes = data.Length };
        }

        /// <summary>
        /// Takes alternating entry names and contents, so the array must have an even length or the
        /// last pair reads past its end.
        /// </summary>
        private static byte[] Zip(params string[] nameAndContent)
        {
            using (var stream = new MemoryStream())
            {
                // The archive must be disposed before ToArray, because the zip's central directory
                // is written on dispose; reading the stream inside this block would give an
                // incomplete file.
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
                {
                    for (int i = 0; i < nameAndContent.Length; i += 2)
                    {
                        // UTF-8 without a byte order mark, so each XML part begins directly with
                        // its markup.
                        using (var writer = new StreamWriter(archive.CreateEntry(nameAndContent[i]).Open(), new UTF8Encoding(false)))
                        {
                            writer.Write(nameAndContent[i + 1]);
                        }
                    }
                }

                return stream.ToArray();
            }
        }
    }
}
