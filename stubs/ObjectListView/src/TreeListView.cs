// Stand-in for ObjectListView's BrightIdeasSoftware.TreeListView (the ObjectListView library is not
// served): a tree of model objects shown in a WinForms ListView (Details view). Roots come from
// SetObjects/Roots, children from ChildrenGetter (for the models CanExpandGetter allows); the rows
// of the expanded branches are listed in tree order, indented by depth. Only the members 002's
// PlayList uses.
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace BrightIdeasSoftware
{
    public class TreeListView : ListView, ISupportInitialize
    {
        public delegate bool CanExpandGetterDelegate(object model);
        public delegate IEnumerable ChildrenGetterDelegate(object model);

        const int IndentWidth = 16;

        List<object> roots = new List<object>();
        HashSet<object> expanded = new HashSet<object>();
        Dictionary<object, List<object>> children = new Dictionary<object, List<object>>();
        Dictionary<object, object> parents = new Dictionary<object, object>();
        Dictionary<object, OLVListItem> items = new Dictionary<object, OLVListItem>();

        public TreeListView()
        {
            AllColumns = new List<OLVColumn>();
            TreeColumnRenderer = new TreeRenderer();
            HighlightBackgroundColor = SystemColors.Highlight;
            HighlightForegroundColor = SystemColors.HighlightText;
            UnfocusedHighlightBackgroundColor = SystemColors.Control;
            UnfocusedHighlightForegroundColor = SystemColors.ControlText;
            RowHeight = -1;
            HeaderMaximumHeight = -1;
        }

        public List<OLVColumn> AllColumns { get; private set; }
        public CanExpandGetterDelegate CanExpandGetter { get; set; }
        public ChildrenGetterDelegate ChildrenGetter { get; set; }
        public TreeRenderer TreeColumnRenderer { get; private set; }

        public Color HighlightBackgroundColor { get; set; }
        public Color HighlightForegroundColor { get; set; }
        public Color UnfocusedHighlightBackgroundColor { get; set; }
        public Color UnfocusedHighlightForegroundColor { get; set; }
        /// <summary>Kept for the designer; WinForms ListView rows take the height of the font/image.</summary>
        public int RowHeight { get; set; }
        /// <summary>Kept for the designer; the header takes the height of its font.</summary>
        public int HeaderMaximumHeight { get; set; }

        /// <summary>Rows are kept as ListView items, so virtual mode is only remembered.</summary>
        public new bool VirtualMode { get; set; }

        public event EventHandler<TreeBranchCollapsingEventArgs> Collapsing;

        void ISupportInitialize.BeginInit() { }
        void ISupportInitialize.EndInit() { }

        public IEnumerable Roots
        {
            get { return roots; }
            set { SetObjects(value); }
        }

        public void SetObjects(IEnumerable collection)
        {
            roots = collection == null ? new List<object>() : collection.Cast<object>().ToList();
            expanded.Clear();
            children.Clear();
            parents.Clear();
            items.Clear();
            Rebuild();
        }

        public OLVColumn GetColumn(int index)
        {
            return (OLVColumn)Columns[index];
        }

        public bool CanExpand(object model)
        {
            return model != null && CanExpandGetter != null && CanExpandGetter(model);
        }

        public IEnumerable GetChildren(object model)
        {
            if (!CanExpand(model) || ChildrenGetter == null)
                return new object[0];
            List<object> list;
            if (!children.TryGetValue(model, out list))
            {
                IEnumerable c = ChildrenGetter(model);
                list = c == null ? new List<object>() : c.Cast<object>().ToList();
                children[model] = list;
                foreach (object child in list)
                    parents[child] = model;
            }
            return list;
        }

        public object GetParent(object model)
        {
            object parent;
            return model != null && parents.TryGetValue(model, out parent) ? parent : null;
        }

        public bool IsExpanded(object model)
        {
            return model != null && expanded.Contains(model);
        }

        public void Expand(object model)
        {
            // Expand raises no event in this stub, unlike ObjectListView, which raises Expanding
            // (cancellable) and Expanded.
            if (!CanExpand(model) || expanded.Contains(model))
                return;
            expanded.Add(model);
            Rebuild();
        }

        public void Collapse(object model)
        {
            if (!IsExpanded(model))
                return;
            TreeBranchCollapsingEventArgs e = new TreeBranchCollapsingEventArgs(model, ModelToItem(model));
            if (Collapsing != null)
                Collapsing(this, e);
            if (e.Cancel)
                return;
            expanded.Remove(model);
            Rebuild();
        }

        public void ToggleExpansion(object model)
        {
            if (IsExpanded(model))
                Collapse(model);
            else
                Expand(model);
        }

        /// <summary>The row showing the model, or null when the model is not shown.</summary>
        public OLVListItem ModelToItem(object model)
        {
            OLVListItem item;
            if (model != null && items.TryGetValue(model, out item) && item.ListView == this)
                return item;
            return null;
        }

        public object SelectedObject
        {
            get
            {
                OLVListItem item = SelectedItem;
                return item == null ? null : item.RowObject;
            }
            set { SelectObject(value); }
        }

        public OLVListItem SelectedItem
        {
            get { return SelectedItems.Count > 0 ? SelectedItems[0] as OLVListItem : null; }
            set
            {
                SelectedItems.Clear();
                if (value != null && value.ListView == this)
                {
                    value.Selected = true;
                    value.Focused = true;
                }
            }
        }

        /// <summary>Selects the row of the model (if shown); every other row is deselected.</summary>
        public void SelectObject(object model)
        {
            SelectedItem = ModelToItem(model);
        }

        void Rebuild()
        {
            List<object> selected = SelectedItems.Cast<OLVListItem>().Select(i => i.RowObject).ToList();
            BeginUpdate();
            Items.Clear();
            foreach (object root in roots)
                AddRow(root, 0);
            foreach (object model in selected)
            {
                OLVListItem item = ModelToItem(model);
                if (item != null)
                    item.Selected = true;
            }
            EndUpdate();
            FillFreeSpace();
        }

        void AddRow(object model, int depth)
        {
            OLVListItem item;
            if (!items.TryGetValue(model, out item))
            {
                item = new OLVListItem(model);
                items[model] = item;
            }
            item.Depth = depth;
            item.SubItems.Clear();
            item.Text = Columns.Count > 0 ? GetColumn(0).GetStringValue(model) : model.ToString();
            for (int i = 1; i < Columns.Count; i++)
                item.SubItems.Add(GetColumn(i).GetStringValue(model));
            object image = Columns.Count > 0 ? GetColumn(0).GetImage(model) : null;
            if (image is int)
                item.ImageIndex = (int)image;
            else if (image is string)
                item.ImageKey = (string)image;
            Items.Add(item);
            if (IsExpanded(model))
            {
                foreach (object child in GetChildren(model))
                    AddRow(child, depth + 1);
            }
        }

        void FillFreeSpace()
        {
            // Each fill column in turn is given all the client width that the other columns leave.
            // ObjectListView instead splits the free space among such columns by their
            // FreeSpaceProportion.
            foreach (OLVColumn col in Columns.OfType<OLVColumn>().Where(c => c.FillsFreeSpace))
            {
                int others = Columns.OfType<ColumnHeader>().Where(c => c != col).Sum(c => c.Width);
                int width = ClientSize.Width - others;
                if (width > 0)
                    col.Width = width;
            }
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            FillFreeSpace();
        }

        protected override void OnDrawColumnHeader(DrawListViewColumnHeaderEventArgs e)
        {
            e.DrawDefault = true;
            base.OnDrawColumnHeader(e);
        }

        protected override void OnDrawItem(DrawListViewItemEventArgs e)
        {
            // the cells are drawn in OnDrawSubItem
            base.OnDrawItem(e);
        }

        /// <summary>Draws a cell: highlight, then in the first column the indent, the +/- of an
        /// expandable row and its image, then the text.</summary>
        protected override void OnDrawSubItem(DrawListViewSubItemEventArgs e)
        {
            base.OnDrawSubItem(e);
            OLVListItem item = e.Item as OLVListItem;
            Rectangle r = e.Bounds;
            Color back = BackColor, fore = ForeColor;
            if (e.Item.Selected && (Focused || !HideSelection))
            {
                back = Focused ? HighlightBackgroundColor : UnfocusedHighlightBackgroundColor;
                fore = Focused ? HighlightForegroundColor : UnfocusedHighlightForegroundColor;
            }
            using (SolidBrush b = new SolidBrush(back))
                e.Graphics.FillRectangle(b, r);
            if (e.ColumnIndex == 0 && item != null)
            {
                int x = r.X + item.Depth * IndentWidth;
                // The +/- is only drawn, and this stub handles no click on it. In ObjectListView,
                // clicking the expand glyph expands or collapses the branch; here only Expand,
                // Collapse and ToggleExpansion change it.
                if (CanExpand(item.RowObject))
                    TextRenderer.DrawText(e.Graphics, IsExpanded(item.RowObject) ? "-" : "+", Font,
                        new Rectangle(x, r.Y, IndentWidth, r.Height), fore, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                x += IndentWidth;
                if (SmallImageList != null && item.ImageIndex >= 0 && item.ImageIndex < SmallImageList.Images.Count)
                {
                    Image img = SmallImageList.Images[item.ImageIndex];
                    e.Graphics.DrawImage(img, x, r.Y + (r.Height - img.Height) / 2);
                    x += img.Width + 2;
                }
                r = new Rectangle(x, r.Y, Math.Max(0, r.Right - x), r.Height);
            }
            TextRenderer.DrawText(e.Graphics, e.SubItem.Text, Font, r, fore,
                TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
        }
    }
}
