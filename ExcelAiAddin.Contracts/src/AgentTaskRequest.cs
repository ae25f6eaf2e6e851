/*
 * Describes an agent task: its prompt, the current workbook context, and which workbook paths it
 * may touch. The path list starts empty and unopened-workbook access starts false.
 */
using System.Collections.Generic;

namespace ExcelAiAddin.Contracts
{
    public sealed class AgentTaskRequest
    {
        public string TaskId { get; set; }
        public string UserPrompt { get; set; }
        public WorkbookContext CurrentContext { get; set; }
        public List<string> AllowedWorkbookPaths { get; set; } = new List<string>();
        public bool AllowUnopenedWorkbookAccess { get; set; }
    }
}
