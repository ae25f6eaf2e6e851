using System.Collections.Generic;

namespace ExcelAiAddin.Contracts.Selection
{
    /// <summary>
    /// A statistics scope the user must confirm, or narrow by choosing a filter, before the class
    /// is generated. The page shows it only while RequiresConfirmation is true, and sends back
    /// ConfirmationId with the filter chosen.
    /// </summary>
    public sealed class PiaBusinessScopeConfirmation
    {
        public string ConfirmationId { get; set; }
        public bool RequiresConfirmation { get; set; }
        public string OriginalPrompt { get; set; }
        public string TaskType { get; set; }
        public List<string> SourceTables { get; set; } = new List<string>();
        public List<string> FilterOptions { get; set; } = new List<string>();
    }
}
