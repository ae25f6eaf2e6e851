using ExcelAiAddin.Contracts;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace ExcelAiAddin.Core.Providers
{
    /// <summary>
    /// Builds the prompts sent to the model: the system prompt that asks for one C# class working
    /// through the Excel interop, and the compact workbook context that goes with each request.
    /// </summary>
    public sealed class ExcelAIPromptBuilder
    {
        /// <summary>
        /// Sample rows sent to the model at most; the rest of the sheet stays on the machine.
        /// </summary>
        private const int MaxContextSampleRows = 5;

        public static string BuildPiaCSharpSystemPrompt()
        {
            return string.Join("\r\n", new[]
            {
                "你是 Excel 自动化助手。请根据用户需求和 Excel 上下文，生成一个完整、可直接编译的 C# 类（.NET Framework 4.8，C# 5 语法）。",
                "要求：",
                "1. 只输出一个 ```csharp 代码块，代码块外可以有一句简短说明。",
                "2. 类名为 PiaGeneratedOperation，public，不放在命名空间中，含 public 无参构造函数。",
                "3. 入口方法为 public void Run(Microsoft.Office.Interop.Excel.Application app)，在这里完成全部操作。",
                "4. 使用 using Excel = Microsoft.Office.Interop.Excel; 通过 app.ActiveWorkbook、app.ActiveSheet、Worksheets、Range、Cells 操作工作簿。",
                "5. Cells[r, c] 与 Range 索引返回 object，必须显式转换为 Excel.Range；Value2 读取多单元格时是下界为 1 的 object[,]。",
                "6. 只引用 System、System.Core、System.Data、System.Drawing、System.Xml、Microsoft.CSharp 与 Excel 互操作程序集；不得访问网络、进程、注册表或工作簿以外的文件。",
                "7. 不要保存、关闭或删除工作簿；结果写入新工作表时先检查同名工作表，存在则复用。",
                "8. 出错时抛出带中文说明的异常。"
            });
        }

        /// <summary>
        /// A small JSON object describing the workbook: its name and path, the active sheet and
        /// selection, the header columns and a few sample rows, and the sheets of the open
        /// workbooks. A null context gives only the task id and prompt length.
        /// </summary>
        public static JObject BuildPiaCompactContext(WorkbookContext context, string userPrompt, string taskId)
        {
            var result = new JObject
            {
                ["taskId"] = taskId ?? string.Empty,
                ["promptLength"] = (userPrompt ?? string.Empty).Length
            };
            if (context == null)
            {
                return result;
            }

            result["workbookName"] = context.WorkbookName ?? string.Empty;
            result["workbookPath"] = context.WorkbookPath ?? string.Empty;
            result["activeSheetName"] = context.ActiveSheetName ?? string.Empty;
            result["selectionAddress"] = context.SelectionAddress ?? string.Empty;
            result["headers"] = new JArray((context.WorksheetHeaders ?? new List<WorksheetHeaderInfo>())
                .Where(x => x != null)
                .Select(x => new JObject
                {
                    ["name"] = x.WorksheetColumnName ?? string.Empty,
                    ["type"] = x.WorksheetColumnDataType ?? string.Empty
                }));
            result["sampleRows"] = JArray.FromObject((context.SampleRows ?? new List<Dictionary<string, string>>())
                .Take(MaxContextSampleRows)
                .ToList());
            result["workbooks"] = new JArray((context.Inventory?.Workbooks ?? new List<WorkbookProfile>())
                .Where(x => x != null)
                .Select(x => new JObject
                {
                    ["name"] = x.Name ?? string.Empty,
                    ["isActive"] = x.IsActive,
                    ["sheets"] = new JArray(x.Sheets.Where(s => s != null).Select(s => s.SheetName ?? string.Empty))
                }));
            return result;
        }

        /// <summary>
        /// The request's own system prompt, else the C# class prompt for source modes.
        /// </summary>
        public string BuildSystemPrompt(ChatTaskRequest request)
        {
            if (!string.IsNullOrWhiteSpace(request?.SystemPrompt))
            {
                return request.SystemPrompt;
            }

            return GenerationModes.IsOfficePiaCSharp(request?.GenerationMode) ? BuildPiaCSharpSystemPrompt() : string.Empty;
        }

        /// <summary>
        /// The user's words, the appendix, then the compact context as JSON when there is one.
        /// </summary>
        public string BuildUserPrompt(ChatTaskRequest request)
        {
            var builder = new StringBuilder();
            builder.Append(request?.UserPrompt ?? string.Empty);
            if (!string.IsNullOrWhiteSpace(request?.PromptAppendix))
            {
                builder.Append("\r\n\r\n").Append(request.PromptAppendix.Trim());
            }

            if (request?.Context != null)
            {
                builder.Append("\r\n\r\nExcel 上下文 JSON：\r\n")
                    .Append(BuildPiaCompactContext(request.Context, request.UserPrompt, request.TaskId).ToString(Formatting.None));
            }

            return builder.ToString();
        }
    }
}
