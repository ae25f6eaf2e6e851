namespace ExcelAiAddin.Contracts
{
    /// <summary>
    /// One configured model provider; Model may hold several model names separated by commas.
    /// </summary>
    public sealed class ProviderDefinition
    {
        public string ProviderName { get; set; }
        public string ProviderType { get; set; }
        public string BaseUrl { get; set; }
        public string ApiKey { get; set; }
        public string Model { get; set; }
        public bool Enabled { get; set; }
        public bool Selectable { get; set; }
    }

    /// <summary>
    /// The provider and the single model that one request is sent to.
    /// </summary>
    public sealed class AIModelConfig
    {
        public string ProviderName { get; set; }
        public string ProviderType { get; set; }
        public string BaseUrl { get; set; }
        public string ApiKey { get; set; }
        public string Model { get; set; }
    }

    public sealed class TencentSpeechProviderSettings
    {
        public bool Enabled { get; set; }
        public string AppId { get; set; }
        public string SecretId { get; set; }
        public string SecretKey { get; set; }
        public string WebSocketUrl { get; set; }
    }
}
