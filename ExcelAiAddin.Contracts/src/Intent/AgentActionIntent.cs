using System.Collections.Generic;

namespace ExcelAiAddin.Contracts.Intent
{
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
}
