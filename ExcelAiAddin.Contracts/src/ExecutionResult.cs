using System.Collections.Generic;

namespace ExcelAiAddin.Contracts
{
    /// <summary>
    /// Outcome of one execution; Warnings starts empty rather than null.
    /// </summary>
    public sealed class ExecutionResult
    {
        public string TaskId { get; set; }
        public bool Success { get; set; }
        public string Error { get; set; }
        public ExecutionChangeSummary Summary { get; set; }
        public List<string> Warnings { get; set; } = new List<string>();
        public string RollbackId { get; set; }
    }

    public sealed class SheetProfile
    {
        public string SheetName { get; set; }
    }
}
