/*
 * Merges checks on generated content and the workbook context into a baseline risk assessment and
 * returns that same object, or a new one when the baseline is null. Content that looks like agent
 * plan JSON is run through the plan validator, and its level, confirmation flag, reasons and
 * missing context are added. After that, an unsaved workbook or very long content raises the level
 * to Critical.
 */
using ExcelAiAddin.Contracts;
using System;

namespace ExcelAiAddin.Core.Safety
{
    public sealed class RiskScorer
    {
        private readonly AgentPlanValidator _agentPlanValidator = new AgentPlanValidator();

        public RiskAssessment Score(string script, WorkbookContext context, RiskAssessment baseline)
        {
            var result = baseline ?? new RiskAssessment();

            // With no context, returns at once as Critical and skips the plan, path and length
            // checks.
            if (context == null)
            {
                result.Level = OperationalRiskLevel.Critical;
                result.RequiresConfirmation = true;
                result.Triggers.Add("缺少工作簿上下文信息。");
                return result;
            }

            if (LooksLikeAgentPlan(script))
            {
                var planValidation = _agentPlanValidator.Validate(script, context);
                result.Level = Max(result.Level, planValidation.RiskLevel);
                result.RequiresConfirmation = result.RequiresConfirmation || planValidation.RequiresConfirmation;
                foreach (var reason in planValidation.Reasons)
                {
                    result.Triggers.Add(reason);
                }

                foreach (var missing in planValidation.MissingContext)
                {
                    result.Triggers.Add("缺少上下文: " + missing);
                }

                // An invalid plan is forced to Critical with confirmation, whatever level the
                // validator reported.
                if (!planValidation.IsValid)
                {
                    result.Level = Max(result.Level, OperationalRiskLevel.Critical);
                    result.RequiresConfirmation = true;
                }
            }

            // An empty workbook path is treated as an unsaved workbook.
            if (string.IsNullOrWhiteSpace(context.WorkbookPath))
            {
                result.Level = Max(result.Level, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                result.Triggers.Add("工作簿尚未保存，无法进行可靠备份与回滚。");
            }

            // Length is counted in characters, and the check applies to scripts and plans alike.
            if (!string.IsNullOrWhiteSpace(script) && script.Length > 8000)
            {
                result.Level = Max(result.Level, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                result.Triggers.Add("脚本长度异常，可能包含大范围批量操作。");
            }

            return result;
        }

        /// <summary>
        /// A text test, not a parse: after leading whitespace the text must start with '{' and
        /// contain the quoted key Steps, PlanVersion or Intent with exact case, so {"Steps":[]}
        /// matches.
        /// </summary>
        private static bool LooksLikeAgentPlan(string content)
        {
            if (string.IsNullOrWhiteSpace(content))
            {
                return false;
            }

            var trimmed = content.TrimStart();
            return trimmed.StartsWith("{", StringComparison.Ordinal) &&
                   (trimmed.Contains("\"Steps\"") ||
                    trimmed.Contains("\"PlanVersion\"") ||
                    trimmed.Contains("\"Intent\""));
        }

        private static OperationalRiskLevel Max(OperationalRiskLevel a, OperationalRiskLevel b)
        {
            return a >= b ? a : b;
        }
    }
}
