/*
 * Exposes a start action and a flag reporting whether starting is currently possible.
 */
namespace ExcelAiAddin.Vsto.UI.Screensaver
{
    /// <summary>
    /// 启动「表格屏保」的抽象。
    /// </summary>
    public interface ISpreadsheetScreensaverLauncher
    {
        void Start();
        bool CanStart { get; }
    }
}
