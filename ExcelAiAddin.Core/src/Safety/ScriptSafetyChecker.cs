/*
 * Scans a generated script with case-insensitive regular expressions and returns a new risk
 * assessment listing what matched. An empty script is Critical and stops there. Otherwise each
 * banned import or call, each delete or clear word and each save call adds a trigger and requires
 * confirmation.
 */
using ExcelAiAddin.Contracts;
using System.Text.RegularExpressions;

namespace ExcelAiAddin.Core.Safety
{
    public sealed class ScriptSafetyChecker : Abstractions.IScriptSafetyChecker
    {
        private static readonly string[] HardBannedPatterns =
        {
            @"\bimport\s+subprocess\b",
            @"\bimport\s+socket\b",
            @"\bos\.system\s*\(",
            @"\bsubprocess\.",
            @"\brequests\.",
            @"\burllib\.",
            @"\bopen\s*\(",
            @"\bPath\s*\(",
            @"\bshutil\.",
            @"\bwin32api\."
        };

        public RiskAssessment Validate(string script)
        {
            var result = new RiskAssessment();
            if (string.IsNullOrWhiteSpace(script))
            {
                result.Level = OperationalRiskLevel.Critical;
                result.RequiresConfirmation = true;
                result.Triggers.Add("Script is empty.");
                return result;
            }

            // Every pattern is tested, so one script can add several triggers; a match sets the
            // level to Danger directly rather than through Max.
            foreach (var pattern in HardBannedPatterns)
            {
                if (Regex.IsMatch(script, pattern, RegexOptions.IgnoreCase))
                {
                    result.Level = OperationalRiskLevel.Danger;
                    result.RequiresConfirmation = true;
                    result.Triggers.Add("Blocked pattern matched: " + pattern);
                }
            }

            // Matches whole words ignoring case, so Delete and DROP match but deleted does not.
            if (Regex.IsMatch(script, @"\bdelete\b|\bdrop\b|\bclearcontents\b", RegexOptions.IgnoreCase))
            {
                result.Level = Max(result.Level, OperationalRiskLevel.Critical);
                result.RequiresConfirmation = true;
                result.Triggers.Add("Potential delete/clear operation detected.");
            }

            // Matches save followed by an opening parenthesis, as in wb.save( or Save (.
            if (Regex.IsMatch(script, @"\bsave\s*\(", RegexOptions.IgnoreCase))
            {
                result.Level = Max(result.Level, OperationalRiskLevel.Confirm);
                result.RequiresConfirmation = true;
                result.Triggers.Add("Workbook save operation detected.");
            }

            return result;
        }

        private static OperationalRiskLevel Max(OperationalRiskLevel a, OperationalRiskLevel b)
        {
            return a >= b ? a : b;
        }
    }
}
