/*
 * Names one worksheet column and its data type, both as plain strings.
 */
namespace ExcelAiAddin.Contracts
{
    public sealed class WorksheetHeaderInfo
    {
        public string WorksheetColumnName { get; set; }
        public string WorksheetColumnDataType { get; set; }
    }
}
