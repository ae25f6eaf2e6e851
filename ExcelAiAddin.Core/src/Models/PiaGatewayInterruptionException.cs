using System;

namespace ExcelAiAddin.Core.Models
{
    /// <summary>
    /// A gateway model call that the gateway or its upstream cut off; Detail is the text shown in
    /// the task log, and the original failure is the inner exception.
    /// </summary>
    public sealed class PiaGatewayInterruptionException : Exception
    {
        public PiaGatewayInterruptionException(string message, string detail, Exception innerException)
            : base(message, innerException)
        {
            Detail = detail;
        }

        public string Detail { get; }
    }
}
