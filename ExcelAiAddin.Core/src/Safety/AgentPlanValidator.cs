/*
 * Checks an AI-generated agent action plan, given as JSON, against a fixed set of actions and the
 * current workbook context. It reports validity, a risk level, whether confirmation is needed,
 * reasons, missing context and which workbooks to back up. The public Validate parses first, and a
 * parse failure stops there as invalid and Critical. Otherwise the plan-level checks run, then
 * each step is checked in order; every check raises the risk level through Max and never lowers
 * it. At the end, any level of Critical or above is forced to require confirmation.
 */
using ExcelAiAddin.Contracts;
using ExcelAiAddin.Contracts.Planning;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;

namespace ExcelAiAddin.Core.Safety
{
    public sealed class AgentPlanValidator
    {
        /// <summary>
        /// Action names are matched ignoring case; any name outside this set makes the step, and so
        /// the plan, invalid.
        /// </summary>
        private static readonly HashSet<string> SupportedActions =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                "Discover",
                "ReadRange",
                "CopyRange",
                "WriteRange",
                "Format",
                "Save",
                "AskUser",
                "Join",
                "Transform",
                "RunPythonAnalysis"
            };

        public PlanValidationResult Validate(string planJson, WorkbookContext context)
        {
            // The result starts valid; later checks can only clear IsValid and never set it back.
            var result = new PlanValidationResult { IsValid = true };
            AgentActionPlan plan;
            string parseError;
            if (!TryParse(planJson, out plan, out parseError))
            {
                result.IsValid = false;
                result.RiskLevel = OperationalRiskLevel.Critical;
                result.RequiresConfirmation = true;
                result.Reasons.Add("Agent 计划 JSON 无效: " + parseError);
                return result;
            }

            Validate(plan, context, result);
            // Checks that raise the level to Critical without setting confirmation, such as an
            // empty plan or a missing target range, still end up requiring confirmation here.
            result.RequiresConfirmation = result.RequiresConfirmation || result.RiskLevel >= OperationalRiskLevel.Critical;
            return result;
        }

        /// <summary>
        /// Static, so it needs no validator instance; returns false with a readable message for
        /// blank text, a JSON null literal or any deserialization exception.
        /// </summary>
        public static bool TryParse(string planJson, out AgentActionPlan plan, out string error)
        {
            plan = null;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(planJson))
            {
                error = "计划内容为空";
                return false;
            }

            try
            {
                plan = JsonConvert.DeserializeObject<AgentActionPlan>(planJson);
                if (plan == null)
                {
                    error = "计划对象为空";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Plan-level checks run before the step checks, so their reasons come first; the
        /// empty-steps case returns early, and then no step is checked.
        /// </summary>
        private static void Validate(AgentActionPlan plan, WorkbookContext context, PlanValidationResult result)
        {
            // 收集 AI 侧结构化失败信息，避免计划进入执行弹窗后才发现信息不足。
            var failureMessages = new List<string>();
            if (plan.ClarifyingQuestions != null)
            {
                failureMessages.AddRange(plan.ClarifyingQuestions.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            if (plan.Intent?.ClarifyingQuestions != null)
            {
                failureMessages.AddRange(plan.Intent.ClarifyingQuestions.Where(x => !string.IsNullOrWhiteSpace(x)));
            }
            if (plan.Intent?.MissingInformation != null)
            {
                failureMessages.AddRange(plan.Intent.MissingInformation.Where(x => !string.IsNullOrWhiteSpace(x)));
            }

            if (failureMessages.Count > 0)
            {
                result.IsValid = false;
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                // Duplicates across the three lists are removed, ignoring case.
                result.MissingContext.AddRange(failureMessages.Distinct(StringComparer.OrdinalIgnoreCase));
                result.Reasons.Add("Agent 计划在执行前需要补充关键信息。");
            }

            // Cross-workbook and unopened-workbook plans stay valid but are raised to Critical and
            // require confirmation.
            if (plan.Intent?.CrossWorkbook == true)
            {
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                result.Reasons.Add("跨工作簿操作需要明确确认。");
            }

            if (plan.Intent?.RequiresUnopenedWorkbook == true)
            {
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                result.Reasons.Add("涉及未打开工作簿，需先明确选择文件并确认。");
            }

            // A missing Steps list counts as empty.
            var steps = plan.Steps ?? new List<AgentActionStep>();
            if (steps.Count == 0)
            {
                result.IsValid = false;
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.Reasons.Add("Agent 计划中没有可执行步骤。");
                return;
            }

            foreach (var step in steps)
            {
                ValidateStep(step, context, result);
            }
        }

        private static void ValidateStep(AgentActionStep step, WorkbookContext context, PlanValidationResult result)
        {
            // A null step yields an empty action, which fails the lookup and returns, so the later
            // uses of step only ever see non-null steps.
            var action = step?.Action ?? string.Empty;
            if (!SupportedActions.Contains(action))
            {
                result.IsValid = false;
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.Reasons.Add("不支持的动作: " + action);
                return;
            }

            // AskUser makes the plan invalid, and a non-blank step description is recorded as
            // missing context.
            if (string.Equals(action, "AskUser", StringComparison.OrdinalIgnoreCase))
            {
                result.IsValid = false;
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                result.Reasons.Add("Agent 计划要求先补充信息，暂不可执行。");
                if (!string.IsNullOrWhiteSpace(step.Description))
                {
                    result.MissingContext.Add(step.Description);
                }
                return;
            }

            // These three actions stay valid but are always Critical and require confirmation.
            if (string.Equals(action, "Join", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(action, "Transform", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(action, "RunPythonAnalysis", StringComparison.OrdinalIgnoreCase))
            {
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                result.Reasons.Add(action + " 已进入计划，但首版 PIA 引擎暂不直接执行该动作。");
            }

            // CopyRange, WriteRange and Format need at least Confirm level and add their workbook
            // as a backup target.
            if (IsWriteAction(action))
            {
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Confirm);
                result.RequiresConfirmation = true;
                result.Reasons.Add("写入类动作需要确认: " + action);
                AddBackupTarget(step, context, result);
            }

            // Save is Critical and also adds a backup target, but it is not treated as a write
            // action by the range check below.
            if (string.Equals(action, "Save", StringComparison.OrdinalIgnoreCase))
            {
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                result.Reasons.Add("保存工作簿操作需要确认。");
                AddBackupTarget(step, context, result);
            }

            // The target address takes precedence over the plain address, and the chosen value is
            // not trimmed.
            var range = FirstNonEmpty(step.TargetRangeAddress, step.RangeAddress);
            if (IsWriteAction(action) && string.IsNullOrWhiteSpace(range))
            {
                result.IsValid = false;
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.MissingContext.Add(action + " 缺少目标范围。");
            }

            // Runs for every action, not only writes; A1:XFD1048576 matches by its suffix, while
            // A1:C10 does not.
            if (LooksLikeWholeSheet(range))
            {
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                result.Reasons.Add("计划目标范围过大（整行/整列/整表）: " + range);
            }

            var workbookName = FirstNonEmpty(step.TargetWorkbookName, step.WorkbookName);
            var sheetName = FirstNonEmpty(step.TargetSheetName, step.SheetName);
            // The existence check only runs when both a workbook name and a sheet name are known.
            if (!string.IsNullOrWhiteSpace(workbookName) && !string.IsNullOrWhiteSpace(sheetName) &&
                !WorkbookSheetExists(context, workbookName, sheetName))
            {
                result.IsValid = false;
                result.RiskLevel = Max(result.RiskLevel, OperationalRiskLevel.Critical);
                result.MissingContext.Add("未找到目标工作簿/工作表: " + workbookName + " / " + sheetName);
            }
        }

        private static bool IsWriteAction(string action)
        {
            return string.Equals(action, "CopyRange", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(action, "WriteRange", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(action, "Format", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Matches only A:XFD, 1:1048576, Cells, or an address ending in :XFD1048576, after
        /// trimming and ignoring case.
        /// </summary>
        private static bool LooksLikeWholeSheet(string range)
        {
            if (string.IsNullOrWhiteSpace(range))
            {
                return false;
            }

            var trimmed = range.Trim();
            return string.Equals(trimmed, "A:XFD", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(trimmed, "1:1048576", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(trimmed, "Cells", StringComparison.OrdinalIgnoreCase) ||
                   trimmed.EndsWith(":XFD1048576", StringComparison.OrdinalIgnoreCase);
        }

        private static void AddBackupTarget(AgentActionStep step, WorkbookContext context, PlanValidationResult result)
        {
            // Prefers the step's target path, then the step's path, then the context's workbook
            // path; duplicates are skipped ignoring case, so several writes to one workbook give
            // one backup entry.
            var workbookPath = FirstNonEmpty(step.TargetWorkbookPath, step.WorkbookPath, context?.WorkbookPath);
            if (!string.IsNullOrWhiteSpace(workbookPath) &&
                !result.BackupTargets.Contains(workbookPath, StringComparer.OrdinalIgnoreCase))
            {
                result.BackupTargets.Add(workbookPath);
            }
        }

        private static bool WorkbookSheetExists(WorkbookContext context, string workbookName, string sheetName)
        {
            // Without an inventory the target is assumed to exist, so no error is raised.
            var workbooks = context?.Inventory?.Workbooks;
            if (workbooks == null || workbooks.Count == 0)
            {
                return true;
            }

            foreach (var workbook in workbooks)
            {
                if (!string.Equals(workbook.Name, workbookName, StringComparison.OrdinalIgnoreCase) &&
                    !string.Equals(workbook.FullName, workbookName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // Only the first workbook matching by name or full name is searched, and its sheet
                // list alone decides the result.
                return workbook.Sheets.Any(sheet => string.Equals(sheet.SheetName, sheetName, StringComparison.OrdinalIgnoreCase));
            }

            // The inventory exists but no workbook matched, so the target counts as missing.
            return false;
        }

        private static string FirstNonEmpty(params string[] values)
        {
            // Returns the first non-blank value as it is, without trimming, or empty when every
            // value is blank.
            foreach (var value in values)
            {
                if (!string.IsNullOrWhiteSpace(value))
                {
                    return value;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Compares by the enum's underlying order and returns the higher level.
        /// </summary>
        private static OperationalRiskLevel Max(OperationalRiskLevel a, OperationalRiskLevel b)
        {
            return a >= b ? a : b;
        }
    }
}
