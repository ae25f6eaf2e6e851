using System;
using ExcelAiAddin.Vsto.UI;
using Microsoft.Office.Tools;
using Excel = Microsoft.Office.Interop.Excel;

namespace ExcelAiAddIn.Vsto
{
    /// <summary>
    /// The add-in's start: when Excel starts it, the task pane is created on Excel's application
    /// and added as a custom task pane, shown as the setting PiaShowPaneOnStartup says.
    /// </summary>
    public sealed class ThisAddIn : AddInBase
    {
        public ThisAddIn(Excel.Application application)
            : base(application)
        {
        }

        public CustomTaskPane TaskPane { get; private set; }

        protected override void Initialize()
        {
            Startup += ThisAddIn_Startup;
            Shutdown += ThisAddIn_Shutdown;
        }

        private void ThisAddIn_Startup(object sender, EventArgs e)
        {
            var pane = new PiaGeneratedClassInMemoryCompileTestTaskPaneControl(Application);
            TaskPane = CustomTaskPanes.Add(pane, "Excel AI 万能助手");
            TaskPane.Width = 460;
            TaskPane.Visible = pane.ShowPaneOnStartup;
        }

        private void ThisAddIn_Shutdown(object sender, EventArgs e)
        {
            TaskPane?.Control.Dispose();
        }
    }
}
