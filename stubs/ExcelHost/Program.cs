// Stand-in for Excel as the host program of the add-in: it makes the in-memory Excel application with a
// workbook (a CSV path on the command line fills the first sheet), creates ThisAddIn and starts it as
// Excel would, shows the task pane in a window, posts each line of standard input (a JSON web message)
// to the newest open page (a dialog the pane opened, else the pane) as that page would, prints each
// script run on any page (`script:` for the pane, `dialog script:` for a dialog), and at the end of
// input, once the pane's state shows nothing in progress and the pages are quiet, prints the workbook's
// used cells and exits.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using ExcelAiAddIn.Vsto;
using Microsoft.Web.WebView2.WinForms;
using Newtonsoft.Json.Linq;
using Excel = Microsoft.Office.Interop.Excel;

internal static class Program
{
    private static readonly List<WebView2> _webViews = new List<WebView2>();
    private static readonly Dictionary<WebView2, int> _printed = new Dictionary<WebView2, int>();
    private static DateTime _lastScriptAt = DateTime.Now;

    [STAThread]
    private static int Main(string[] args)
    {
        Application.EnableVisualStyles();
        var excel = new Excel.Application();
        if (args.Length > 0)
        {
            excel.Workbooks.Open(args[0]);
        }
        else
        {
            excel.Workbooks.Add();
        }

        WebView2.InstanceCreated += (sender, e) => _webViews.Add((WebView2)sender);
        var addIn = new ThisAddIn(excel);
        addIn.InitializeAndStart();
        var form = new Form { Text = "Excel", Width = 520, Height = 800 };
        form.Controls.Add(addIn.TaskPane.Control);
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (sender, e) => PrintNewScripts();
        timer.Start();
        form.Shown += (sender, e) => new Thread(() => FeedInput(form, excel)) { IsBackground = true }.Start();
        Application.Run(form);
        addIn.Stop();
        return 0;
    }

    private static void PrintNewScripts()
    {
        foreach (WebView2 view in _webViews)
        {
            IReadOnlyList<string> scripts = view.ExecutedScripts;
            _printed.TryGetValue(view, out int printed);
            for (; printed < scripts.Count; printed++)
            {
                Console.WriteLine((view == _webViews[0] ? "script: " : "dialog script: ") + scripts[printed]);
                _lastScriptAt = DateTime.Now;
            }

            _printed[view] = printed;
        }
    }

    /// <summary>The newest page that is loaded and not closed: an open dialog's, else the pane's.</summary>
    private static WebView2 Target()
    {
        return _webViews.LastOrDefault(x => x.DocumentHtml != null && !x.IsDisposed);
    }

    /// <summary>Whether the pane's latest state has a busy flag set.</summary>
    private static bool PaneBusy()
    {
        const string prefix = "window.receivePiaGeneratedClassInMemoryCompileTestState && window.receivePiaGeneratedClassInMemoryCompileTestState(";
        string script = _webViews[0].ExecutedScripts.LastOrDefault(x => x.StartsWith(prefix, StringComparison.Ordinal));
        JObject state = script == null ? new JObject() : JObject.Parse(script.Substring(prefix.Length, script.Length - prefix.Length - 2));
        return new[] { "isBusy", "modelTestBusy", "gatewayAuthBusy", "support.busy", "gatewayEntitlement.isRefreshing" }.Any(x => (bool?)state.SelectToken(x) == true);
    }

    private static void FeedInput(Form form, Excel.Application excel)
    {
        while (form.IsHandleCreated && (bool)form.Invoke(new Func<bool>(() => Target() == null)))
        {
            Thread.Sleep(50);
        }

        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            if (line.Trim().Length == 0)
            {
                continue;
            }

            string message = line;
            form.Invoke(new Action(() => Target().PostWebMessageFromPage(message)));
            Thread.Sleep(200);
        }

        // The pane's handlers run on; the host waits until the pane's latest state shows nothing in
        // progress and no script has come for two seconds.
        DateTime deadline = DateTime.Now.AddMinutes(5);
        while (DateTime.Now < deadline && ((bool)form.Invoke(new Func<bool>(PaneBusy)) || DateTime.Now - _lastScriptAt < TimeSpan.FromSeconds(2)))
        {
            Thread.Sleep(100);
        }

        form.Invoke(new Action(() =>
        {
            PrintNewScripts();
            foreach (Excel.Worksheet sheet in excel.ActiveWorkbook.Worksheets)
            {
                Console.WriteLine("sheet: " + sheet.Name);
                foreach (Excel.Range cell in sheet.UsedRange.Cells.Cast<Excel.Range>().Where(x => x.Value2 != null))
                {
                    Console.WriteLine("  " + cell.get_Address(false, false) + " = " + cell.Text);
                }
            }

            form.Close();
        }));
    }
}
