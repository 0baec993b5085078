// Stand-in for ObjectListView's BrightIdeasSoftware.OLVListItem: a ListViewItem that remembers the
// model object it shows.
using System.Windows.Forms;

namespace BrightIdeasSoftware
{
    public class OLVListItem : ListViewItem
    {
        public OLVListItem(object rowObject)
        {
            RowObject = rowObject;
        }

        public object RowObject { get; private set; }

        /// <summary>The depth in the tree (0 for a root).</summary>
        public int Depth { get; internal set; }
    }

    /// <summary>Stand-in for ObjectListView's TreeListView.TreeBranchCollapsingEventArgs.</summary>
    public class TreeBranchCollapsingEventArgs : System.ComponentModel.CancelEventArgs
    {
        public TreeBranchCollapsingEventArgs(object model, OLVListItem item)
        {
            Model = model;
            Item = item;
        }

        public object Model { get; private set; }
        public OLVListItem Item { get; private set; }
    }

    /// <summary>Stand-in for ObjectListView's TreeListView.TreeRenderer (its look settings).</summary>
    public class TreeRenderer
    {
        public bool IsShowLines { get; set; }
    }
}
