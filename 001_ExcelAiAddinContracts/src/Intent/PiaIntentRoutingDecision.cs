namespace ExcelAiAddin.Contracts.Intent
{
    /// <summary>
    /// Where a submitted request goes before any class is generated.
    /// </summary>
    public sealed class PiaIntentRoutingDecision
    {
        public string Route { get; set; }
        public string Reason { get; set; }
    }
}
