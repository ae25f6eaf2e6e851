using System.Collections.Generic;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Core.Safety
{
    /// <summary>
    /// An action plan as the model returns it in JSON; AgentPlanValidator checks it before anything
    /// runs.
    /// </summary>
    public sealed class AgentActionPlan
    {
        public string PlanVersion { get; set; }
        public AgentActionIntent Intent { get; set; }
        public List<string> ClarifyingQuestions { get; set; } = new List<string>();
        public List<AgentActionStep> Steps { get; set; } = new List<AgentActionStep>();
    }

    /// <summary>
    /// What the model understood of the request, and what it still needs to know.
    /// </summary>
    public sealed class AgentActionIntent
    {
        public bool CrossWorkbook { get; set; }
        public bool RequiresUnopenedWorkbook { get; set; }
        public List<string> ClarifyingQuestions { get; set; } = new List<string>();
        public List<string> MissingInformation { get; set; } = new List<string>();
    }

    /// <summary>
    /// One step; the Target* values win over the plain ones where both are set.
    /// </summary>
    public sealed class AgentActionStep
    {
        public string Action { get; set; }
        public string Description { get; set; }
        public string WorkbookName { get; set; }
        public string WorkbookPath { get; set; }
        public string SheetName { get; set; }
        public string RangeAddress { get; set; }
        public string TargetWorkbookName { get; set; }
        public string TargetWorkbookPath { get; set; }
        public string TargetSheetName { get; set; }
        public string TargetRangeAddress { get; set; }
    }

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
