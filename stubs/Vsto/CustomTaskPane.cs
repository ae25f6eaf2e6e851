// Stand-in for the Office add-in runtime's custom task panes (Microsoft.Office.Tools.CustomTaskPane and
// CustomTaskPaneCollection). A pane only holds its control and state; the host program decides where to
// show the control.
using System;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        internal CustomTaskPane(UserControl control)
        {
            Control = control;
        }

        public UserControl Control { get; }

        public int Width { get; set; }

        /// <summary>A new pane is hidden.</summary>
        public bool Visible { get; set; }
    }

    public class CustomTaskPaneCollection
    {
        public CustomTaskPane Add(UserControl control, string title)
        {
            return new CustomTaskPane(control ?? throw new ArgumentNullException(nameof(control)));
        }
    }
}
