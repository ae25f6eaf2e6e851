using System.Net.Http;
using ExcelAiAddin.Contracts;

namespace ExcelAiAddin.Core.Providers
{
    /// <summary>
    /// Adds the credentials to a chat-completions request once its body is final: a bearer key for
    /// a direct provider, the signature headers for the gateway.
    /// </summary>
    public interface IChatCompletionRequestAuthorizer
    {
        void Apply(HttpRequestMessage message, string endpoint, string payloadJson, ChatTaskRequest request);
    }
}
