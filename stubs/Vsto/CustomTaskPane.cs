// Stand-in for the Office add-in runtime's custom task panes (Microsoft.Office.Tools.CustomTaskPane and
// CustomTaskPaneCollection). A pane only holds its control and state; the host program decides where to
// show the control.
using System;
using System.Collections.Generic;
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
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public CustomTaskPane this[int index] => _panes[index];

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control ?? throw new ArgumentNullException(nameof(control)));
            _panes.Add(pane);
            return pane;
        }
    }
}
