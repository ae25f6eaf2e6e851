/*
 * Holds the result of one model test: a success flag, the provider, model and endpoint, the
 * message and detail, and elapsed milliseconds.
 */
namespace ExcelAiAddin.Vsto.UI;

public sealed class ModelTestResult
{
    public bool Success { get; set; }

    public string ProviderName { get; set; }

    public string Model { get; set; }

    public string Endpoint { get; set; }

    public string Message { get; set; }

    public string Detail { get; set; }

    public long ElapsedMs { get; set; }
}
