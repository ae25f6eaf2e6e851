using System.Collections.Generic;

namespace ExcelAiAddin.Contracts.Intent
{
    /// <summary>
    /// Where a submitted request goes before any class is generated: straight to generation, or
    /// first to a scope confirmation when a statistics request may read several sheets.
    /// </summary>
    public sealed class PiaIntentRoutingDecision
    {
        public const string GenerateRoute = "generate";
        public const string ConfirmScopeRoute = "confirmScope";

        public string Route { get; set; }
        public string Reason { get; set; }
        /// <summary>
        /// The sheets holding data that a confirmed scope names as its sources.
        /// </summary>
        public List<string> SourceTables { get; set; } = new List<string>();
    }
}
