using System.Collections.Generic;
using ExcelAiAddin.Contracts.Intent;

namespace ExcelAiAddin.Contracts.Planning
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
}
