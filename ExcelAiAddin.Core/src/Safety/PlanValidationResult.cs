using System.Collections.Generic;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Core.Safety
{
    /// <summary>
    /// IsValid defaults to false here. The validator sets it true first and clears it only on a
    /// failed check.
    /// </summary>
    public sealed class PlanValidationResult
    {
        public bool IsValid { get; set; }
        public OperationalRiskLevel RiskLevel { get; set; }
        public bool RequiresConfirmation { get; set; }
        public List<string> Reasons { get; set; } = new List<string>();
        public List<string> MissingContext { get; set; } = new List<string>();
        public List<string> BackupTargets { get; set; } = new List<string>();
    }
}
