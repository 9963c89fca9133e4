/*
 * Shows a tree inside a DataGridView: every node is a grid row, but it is inserted only while its
 * parent is shown and expanded. Adding a node lists it under its parent, then places its row below
 * the last visible row of the subtree before it. Collapsing or removing a node first takes its
 * shown descendants out of the grid. A hidden root holds the top-level nodes, and the expander box
 * sits in the first text column's left padding, one indent deeper per level.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Renmeza.Controls.TreeGrid
{
    /// <summary>
    ///     A grid whose rows nest: each row is a TreeGridNode that can hold child rows, shown indented under it while it
    ///     is expanded. A +/- box in the first text column expands and collapses a row that has children.
    /// </summary>
    public class TreeGridView : DataGridView
    {
        private const int Indent = 16;
        private readonly TreeGridNode mRoot;

        /// <summary>
        /// Raised after the rows have changed.
        /// </summary>
        public event EventHandler<TreeGridNodeEventArgs> NodeExpanded;
        public event EventHandler<TreeGridNodeEventArgs> NodeCollapsed;

        public TreeGridView()
        {
            mRoot = new TreeGridNode(this, null);
            mRoot.mExpanded = true;
            // Rows change only through the node collections, so the grid's own adding and deleting
            // are turned off.
            AllowUserToAddRows = false;
            AllowUserToDeleteRows = false;
            RowHeadersVisible = false;
            SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        }

        /// <summary>The top-level rows</summary>
        public TreeGridNodeCollection Nodes => mRoot.Nodes;

        /// <summary>
        /// First text box column, or 0 when there is none; recomputed on each use.
        /// </summary>
        private int ExpanderColumn => Columns.Cast<DataGridViewColumn>().FirstOrDefault(C => C is DataGridViewTextBoxColumn)?.Index ?? 0;

        internal void Show(TreeGridNode Node)
        {
            // A node whose parent is collapsed or not shown gets no row yet; it waits until its
            // parent is shown and expanded.
            if (Node.Parent != mRoot && !(Node.Parent.IsSited && Node.Parent.IsExpanded)) return;
            // Below the previous sibling's last visible descendant, else below the parent's row,
            // else at the top; e.g. a first child of the node in row 3 goes to row 4.
            int At = Node.PreviousSibling != null ? Node.PreviousSibling.LastShownRow + 1 : Node.Parent == mRoot ? 0 : Node.Parent.Index + 1;
            Rows.Insert(At, Node);
            // Room for the indent and the box: 16 px at level 0, 32 at level 1.
            Node.Cells[ExpanderColumn].Style.Padding = new Padding(Node.Level * Indent + Indent, 0, 0, 0);
            if (Node.IsExpanded)
                foreach (TreeGridNode Child in Node.Nodes) Show(Child);
        }

        internal void Hide(TreeGridNode Node)
        {
            // Descendants go first; expanded flags are kept, so showing the node again restores
            // its subtree as it was.
            foreach (TreeGridNode Child in Node.Nodes) Hide(Child);
            if (Node.IsSited) Rows.Remove(Node);
        }

        internal void OnExpanded(TreeGridNode Node, bool Expanded)
        {
            (Expanded ? NodeExpanded : NodeCollapsed)?.Invoke(this, new TreeGridNodeEventArgs(Node));
        }

        protected override void OnCellPainting(DataGridViewCellPaintingEventArgs e)
        {
            base.OnCellPainting(e);
            if (e.RowIndex < 0 || e.ColumnIndex != ExpanderColumn || !(Rows[e.RowIndex] is TreeGridNode Node) || !Node.HasChildren) return;
            e.Paint(e.CellBounds, DataGridViewPaintParts.All);
            // For level 1 in a 22-pixel-high cell, the box starts 19 px in and 6 px down.
            Rectangle Box = new Rectangle(e.CellBounds.X + Node.Level * Indent + 3, e.CellBounds.Y + (e.CellBounds.Height - 9) / 2, 8, 8);
            e.Graphics.DrawRectangle(Pens.Gray, Box);
            e.Graphics.DrawLine(Pens.Black, Box.Left + 2, Box.Top + 4, Box.Right - 2, Box.Top + 4);
            if (!Node.IsExpanded) e.Graphics.DrawLine(Pens.Black, Box.Left + 4, Box.Top + 2, Box.Left + 4, Box.Bottom - 2);
            // Keeps the grid from painting the cell again over the box.
            e.Handled = true;
        }

        protected override void OnCellMouseClick(DataGridViewCellMouseEventArgs e)
        {
            base.OnCellMouseClick(e);
            if (e.RowIndex < 0 || e.ColumnIndex != ExpanderColumn || !(Rows[e.RowIndex] is TreeGridNode Node) || !Node.HasChildren) return;
            // Only a click in this level's band toggles: cell X from 16 to 31 at level 1.
            if (e.X >= Node.Level * Indent && e.X < (Node.Level + 1) * Indent)
            {
                if (Node.IsExpanded) Node.Collapse();
                else Node.Expand();
            }
        }
    }

    public class TreeGridNodeEventArgs : EventArgs
    {
        public TreeGridNodeEventArgs(TreeGridNode Node)
        {
            this.Node = Node;
        }

        public TreeGridNode Node { get; }
    }

    /// <summary>
    ///     A row of a TreeGridView, with its child rows
    /// </summary>
    public class TreeGridNode : DataGridViewRow
    {
        internal readonly TreeGridView mGrid;
        internal bool mExpanded;

        internal TreeGridNode(TreeGridView Grid, TreeGridNode Parent)
        {
            mGrid = Grid;
            this.Parent = Parent;
            Nodes = new TreeGridNodeCollection(Grid, this);
            // The hidden root gets no cells, as it never becomes a row.
            if (Parent != null) CreateCells(Grid);
        }

        public TreeGridNodeCollection Nodes { get; }

        protected override DataGridViewCellCollection CreateCellsInstance() => new CellCollection(this);

        /// <summary>
        ///     Cells whose indexer replaces a cell: Mono's DataGridViewCellCollection indexer inserts the new cell
        ///     before the old one instead
        /// </summary>
        private class CellCollection : DataGridViewCellCollection
        {
            private readonly TreeGridNode mNode;

            internal CellCollection(TreeGridNode Node) : base(Node)
            {
                mNode = Node;
            }

            public override void Insert(int Index, DataGridViewCell Cell)
            {
                // Checked before inserting: when each column already has a cell, the old cell
                // pushed to Index + 1 is removed.
                bool Full = Count == mNode.mGrid.Columns.Count;
                base.Insert(Index, Cell);
                if (Full) RemoveAt(Index + 1);
            }
        }

        /// <summary>The node holding this one; top-level rows hang under the grid's hidden root</summary>
        public TreeGridNode Parent { get; }

        public bool HasChildren => Nodes.Count > 0;

        public bool IsExpanded => mExpanded;

        /// <summary>True while the row is shown in the grid</summary>
        public bool IsSited => DataGridView != null;

        /// <summary>
        /// Top-level nodes are level 0.
        /// </summary>
        public int Level => Parent == null || Parent.Parent == null ? 0 : Parent.Level + 1;

        internal TreeGridNode PreviousSibling
        {
            get
            {
                int At = Parent.Nodes.IndexOf(this);
                return At > 0 ? Parent.Nodes[At - 1] : null;
            }
        }

        /// <summary>
        /// The subtree's last visible row: the last shown child's, recursively, else this row.
        /// </summary>
        internal int LastShownRow => IsExpanded && Nodes.Any(N => N.IsSited) ? Nodes.Last(N => N.IsSited).LastShownRow : Index;

        public void Expand()
        {
            // The flag must be set first, since Show inserts only children of an expanded parent.
            if (mExpanded) return;
            mExpanded = true;
            // An unsited node just records the flag; Show brings in its children when the node is
            // shown.
            if (IsSited)
                foreach (TreeGridNode Child in Nodes) mGrid.Show(Child);
            mGrid.OnExpanded(this, true);
        }

        public void Collapse()
        {
            if (!mExpanded) return;
            foreach (TreeGridNode Child in Nodes) mGrid.Hide(Child);
            mExpanded = false;
            mGrid.OnExpanded(this, false);
        }
    }

    /// <summary>
    ///     The child rows of a node
    /// </summary>
    public class TreeGridNodeCollection : IEnumerable<TreeGridNode>
    {
        private readonly TreeGridView mGrid;
        private readonly TreeGridNode mOwner;
        private readonly List<TreeGridNode> mNodes = new List<TreeGridNode>();

        internal TreeGridNodeCollection(TreeGridView Grid, TreeGridNode Owner)
        {
            mGrid = Grid;
            mOwner = Owner;
        }

        public int Count => mNodes.Count;

        public TreeGridNode this[int Index] => mNodes[Index];

        public int IndexOf(TreeGridNode Node) => mNodes.IndexOf(Node);

        /// <summary>Adds a new, empty row at the end</summary>
        public TreeGridNode Add()
        {
            TreeGridNode Node = new TreeGridNode(mGrid, mOwner);
            // Listed before Show so PreviousSibling can find its place.
            mNodes.Add(Node);
            mGrid.Show(Node);
            // Repaints the parent so its expander box appears.
            if (mOwner.IsSited) mGrid.InvalidateRow(mOwner.Index);
            return Node;
        }

        public void Remove(TreeGridNode Node)
        {
            // Leaves the grid, with its shown descendants, while still listed.
            mGrid.Hide(Node);
            mNodes.Remove(Node);
        }

        public void Clear()
        {
            foreach (TreeGridNode Node in mNodes) mGrid.Hide(Node);
            mNodes.Clear();
        }

        public IEnumerator<TreeGridNode> GetEnumerator() => mNodes.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
