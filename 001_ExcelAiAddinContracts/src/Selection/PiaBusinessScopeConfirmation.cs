using System.Collections.Generic;

namespace ExcelAiAddin.Contracts.Selection
{
    /// <summary>
    /// A statistics scope the user must confirm, or narrow by choosing a filter, before the class
    /// is generated. The page shows it only while RequiresConfirmation is true.
    /// </summary>
    public sealed class PiaBusinessScopeConfirmation
    {
        public string Id { get; set; }
        public bool RequiresConfirmation { get; set; }
        public string Prompt { get; set; }
        public List<string> FilterOptions { get; set; } = new List<string>();
    }
}
