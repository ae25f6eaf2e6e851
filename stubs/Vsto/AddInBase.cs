// Stand-in for the Office add-in runtime's add-in base (what a ThisAddIn class derives from): it holds
// the host's Excel Application and the add-in's task panes, and raises Startup and Shutdown when the host
// program starts and stops the add-in, as Excel would.
using System;

namespace Microsoft.Office.Tools
{
    public abstract class AddInBase
    {
        protected AddInBase(Microsoft.Office.Interop.Excel.Application application)
        {
            Application = application ?? throw new ArgumentNullException(nameof(application));
        }

        public event EventHandler Startup;

        public event EventHandler Shutdown;

        public Microsoft.Office.Interop.Excel.Application Application { get; }

        public CustomTaskPaneCollection CustomTaskPanes { get; } = new CustomTaskPaneCollection();

        /// <summary>Called by the host: runs Initialize (where the add-in wires its events), then raises Startup.</summary>
        public void InitializeAndStart()
        {
            Initialize();
            Startup?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>Called by the host when it closes: raises Shutdown.</summary>
        public void Stop()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        protected virtual void Initialize()
        {
        }
    }
}
