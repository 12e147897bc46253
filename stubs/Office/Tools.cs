// Stand-in for the task-pane runtime (Microsoft.Office.Tools): panes that an add-in adds are kept
// with their dock position, height and visibility for the host window to show.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;
using Microsoft.Office.Core;

namespace Microsoft.Office.Tools
{
    public class CustomTaskPane
    {
        readonly CustomTaskPaneCollection owner;
        MsoCTPDockPosition dock;
        int height;
        bool visible;

        internal CustomTaskPane(CustomTaskPaneCollection owner, UserControl control, string title)
        {
            this.owner = owner;
            Control = control;
            Title = title;
            height = control.Height;
        }

        public UserControl Control { get; private set; }
        public string Title { get; private set; }
        public MsoCTPDockPosition DockPosition
        {
            get { return dock; }
            set { dock = value; owner.OnChanged(); }
        }

        public int Height
        {
            get { return height; }
            // Any height is accepted here whatever the dock position, while the VSTO pane throws
            // when Height is set while docked left or right.
            set { height = value; owner.OnChanged(); }
        }

        public bool Visible
        {
            get { return visible; }
            set { visible = value; owner.OnChanged(); }
        }
    }

    public class CustomTaskPaneCollection : IEnumerable<CustomTaskPane>
    {
        readonly List<CustomTaskPane> panes = new List<CustomTaskPane>();

        /// <summary>Raised when a pane is added or removed (the host window shows them again).</summary>
        public event EventHandler Changed;

        public int Count
        {
            get { return panes.Count; }
        }

        public CustomTaskPane this[int index]
        {
            get { return panes[index]; }
        }

        public CustomTaskPane Add(UserControl control, string title)
        {
            CustomTaskPane pane = new CustomTaskPane(this, control, title);
            panes.Add(pane);
            OnChanged();
            return pane;
        }

        public bool Remove(CustomTaskPane pane)
        {
            bool removed = panes.Remove(pane);
            OnChanged();
            return removed;
        }

        internal void OnChanged()
        {
            if (Changed != null)
                Changed(this, EventArgs.Empty);
        }

        public IEnumerator<CustomTaskPane> GetEnumerator()
        {
            return panes.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }
}
