namespace ExcelAiAddin.Contracts.Models
{
    /// <summary>
    /// One model the pane offers: a model name of a configured provider, keyed "provider|model".
    /// </summary>
    public sealed class PiaModelOption
    {
        public string Key { get; set; }
        public string ProviderName { get; set; }
        public string ModelName { get; set; }
        public string DisplayName { get; set; }
        public bool IsSelectable { get; set; }
    }
}
