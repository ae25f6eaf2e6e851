// Stand-in for the Office add-in runtime's custom task panes (Microsoft.Office.Tools.CustomTaskPane and
// CustomTaskPaneCollection). A pane only holds its control and state; the host program decides where to
// show the control.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        private bool _visible;

        internal CustomTaskPane(UserControl control, string title)
        {
            Control = control;
            Title = title;
            Width = control.Width;
        }

        public event EventHandler VisibleChanged;

        public UserControl Control { get; }

        public string Title { get; }

        public int Width { get; set; }

        /// <summary>A new pane is hidden; setting a different value raises VisibleChanged.</summary>
        public bool Visible
        {
            get
            {
                return _visible;
            }

            set
            {
                if (_visible != value)
                {
                    _visible = value;
                    VisibleChanged?.Invoke(this, EventArgs.Empty);
                }
            }
        }
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        private readonly List<CustomTaskPane> _panes = new List<CustomTaskPane>();

        public int Count => _panes.Count;

        public CustomTaskPane this[int index] => _panes[index];

        public CustomTaskPane Add(UserControl control, string title)
        {
            var pane = new CustomTaskPane(control ?? throw new ArgumentNullException(nameof(control)), title ?? string.Empty);
            _panes.Add(pane);
            return pane;
        }

        public bool Remove(CustomTaskPane customTaskPane)
        {
            return _panes.Remove(customTaskPane);
        }

        public IEnumerator<CustomTaskPane> GetEnumerator()
        {
            return _panes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
