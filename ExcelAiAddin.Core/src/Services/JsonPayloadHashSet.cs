/*
 * Holds the four hex SHA-256 strings computed for a JSON request; each one stays empty when its
 * source could not be hashed.
 */
namespace ExcelAiAddin.Core.Services
{
    /// <summary>
    /// JSON 请求相关哈希集合
    /// </summary>
    internal sealed class JsonPayloadHashSet
    {
        /// <summary>
        /// Shared instance that JsonPayloadHasher.Compute returns for blank or unparseable input;
        /// all four hashes are empty.
        /// </summary>
        public static JsonPayloadHashSet Empty { get; } = new JsonPayloadHashSet();

        public string PayloadHash { get; set; } = string.Empty;

        public string MessagesHash { get; set; } = string.Empty;

        public string SystemPromptHash { get; set; } = string.Empty;

        public string UserPromptHash { get; set; } = string.Empty;
    }
}
