// Working replacement for DragonNet's tree-grid (outside code that can't be had), written from its callers and
// owner-drawn on a Control: rows are the visible nodes below the hidden RootObject, each cell laid out by the
// elements that its Data hands to a sink.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

[assembly: InternalsVisibleTo("ResultProcessingTool.Tests")]

namespace DragonNet
{
    public class WndPropertyPanel : Control
    {
        private const int HeaderHeight = 20, RowHeight = 18, Indent = 16, ElementWidth = 18;

        private readonly List<Column> mColumns = new List<Column>();
        private readonly List<Data> mRows = new List<Data>();
        private List<Data> mSelected = new List<Data>();
        private readonly VScrollBar mScrollBar = new VScrollBar { Dock = DockStyle.Right, Visible = false };
        private readonly ToolTip mToolTip = new ToolTip();
        private Data mRoot, mFocus, mAnchor, mPressed;
        private int mFocusColumn, mGeneration, mUpdateCount;
        private bool mRowsDirty = true, mCommitting;
        private Point mPressedAt;
        private string mToolTipText;
        private Editor mEditor;

        public event PrepareContextMenuEventHandler PrepareContextMenu;
        public event ExpandStateChangeEventHandler ExpandStateChanging;
        public event ExpandStateChangeEventHandler ExpandStateChanged;
        public event SelectionChangeEventHandler SelectedRowChanging;
        public event ItemDragEventHandler ItemDrag;

        public WndPropertyPanel()
        {
            SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.Selectable, true);
            SelectedRows = new SelectedIndicesCollection(this);
            Columns = new ColumnCollection(this);
            Controls.Add(mScrollBar);
            mScrollBar.ValueChanged += (sender, e) => Invalidate();
        }

        public ColumnCollection Columns { get; }
        public SelectedIndicesCollection SelectedRows { get; }
        public bool GridLines { get; set; }
        public bool MultiSelect { get; set; }
        public bool UseNewDataImplementation { get; set; }
        public bool AutomaticStateHandling { get; set; }

        public Point ScrollPosition
        {
            get { return new Point(0, mScrollBar.Value); }
            set { mScrollBar.Value = Math.Max(0, Math.Min(value.Y, mScrollBar.Maximum - mScrollBar.LargeChange + 1)); }
        }

        /// <summary>
        /// The hidden root; its children are the top rows. When AutomaticStateHandling is on, expansion and
        /// selection carry over to the new root's matching nodes.
        /// </summary>
        public Data RootObject
        {
            get { return mRoot; }
            set
            {
                Data oldRoot = mRoot;
                mRoot = value;
                if (value != null)
                {
                    value.Panel = this;
                    value.ParentData = null;
                    value.Expanded = true;
                }
                if (value != null && oldRoot != null && AutomaticStateHandling)
                {
                    CarryState(oldRoot, value);
                }
                else
                {
                    mSelected.Clear();
                    mFocus = mAnchor = null;
                }
                Changed();
            }
        }

        public bool FocusedInputWindowIsEditing => mEditor != null;

        public int FocusCellRow
        {
            get { return mFocus == null ? -1 : mFocus.GetRow(); }
            set { mFocus = mAnchor = GetRowData(value); Invalidate(); }
        }

        public Data FirstSelectedItem
        {
            get { return SelectedRows.Count() > 0 ? GetRowData(SelectedRows.First()) : null; }
        }

        public void BeginUpdate()
        {
            mUpdateCount++;
        }

        public void EndUpdate()
        {
            if (mUpdateCount > 0 && --mUpdateCount == 0)
            {
                Changed();
            }
        }

        /// <summary>
        /// Returns the data of a visible row, null for -1; throws for a row that doesn't exist.
        /// </summary>
        public Data GetRowData(int row)
        {
            EnsureRows();
            if (row == -1)
            {
                return null;
            }
            if (row < 0 || row >= mRows.Count)
            {
                throw new ArgumentOutOfRangeException(nameof(row));
            }
            return mRows[row];
        }

        public int GetRowFromPoint(Point point)
        {
            EnsureRows();
            int row = point.Y < HeaderHeight ? -1 : mScrollBar.Value + (point.Y - HeaderHeight) / RowHeight;
            return row < mRows.Count ? row : -1;
        }

        public void SetFocusCell(int row, int columnId)
        {
            mFocus = mAnchor = GetRowData(row);
            mFocusColumn = Math.Max(0, mColumns.FindIndex(column => column.Id == columnId));
            MakeSelectedItemVisible();
        }

        public void MakeSelectedItemVisible()
        {
            int row = mFocus != null ? mFocus.GetRow() : SelectedRows.DefaultIfEmpty(-1).First();
            int visibleRows = Math.Max(1, (ClientSize.Height - HeaderHeight) / RowHeight);
            if (row >= 0 && row < mScrollBar.Value)
            {
                ScrollPosition = new Point(0, row);
            }
            else if (row >= mScrollBar.Value + visibleRows)
            {
                ScrollPosition = new Point(0, row - visibleRows + 1);
            }
            Invalidate();
        }

        public void ResizeColumnsToFillControl(int columnId)
        {
            Column fill = mColumns.FirstOrDefault(column => column.Id == columnId);
            if (fill != null)
            {
                int others = mColumns.Where(column => column != fill).Sum(column => column.Width);
                fill.Width = Math.Max(20, CellsWidth - others);
                Invalidate();
            }
        }

        public void StopEditing()
        {
            if (mEditor == null || mCommitting)
            {
                return;
            }
            mCommitting = true;
            try
            {
                if (mEditor.Control is TextBox textBox)
                {
                    mEditor.Data.SetStringValue(ValueArgs(mEditor.ColumnId, TIWElementArgs.FirstText, ValueContext.InPlaceEditor), textBox.Text);
                }
            }
            finally
            {
                mCommitting = false;
                DestroyInputWindows();
            }
        }

        public void DestroyInputWindows()
        {
            if (mEditor != null && !mCommitting)
            {
                Control control = mEditor.Control;
                mEditor = null;
                Controls.Remove(control);
                control.Dispose();
                Focus();
                Invalidate();
            }
        }

        public void RecreateInputWindow(int columnId)
        {
            if (mEditor != null && mEditor.ColumnId == columnId)
            {
                Data data = mEditor.Data;
                DestroyInputWindows();
                BeginEdit(data, mColumns.FindIndex(column => column.Id == columnId));
            }
            Invalidate();
        }

        /// <summary>
        /// A node's row is that of the node now at its index path below the root, so a node of a replaced tree,
        /// or one whose data has gone, stands for what now holds its place; -1 when that is not visible.
        /// </summary>
        internal int RowOf(Data data)
        {
            List<int> path = new List<int>();
            for (Data node = data; node.ParentData != null; node = node.ParentData)
            {
                path.Add(node.Index);
            }
            Data current = mRoot;
            for (int i = path.Count - 1; i >= 0 && current != null; i--)
            {
                current = current == mRoot || current.Expanded ? current.GetChild(path[i]) : null;
            }
            EnsureRows();
            return data.Panel == this && path.Count > 0 && current != null && current.RowGeneration == mGeneration ? current.Row : -1;
        }

        internal void StructureChanged()
        {
            mRowsDirty = true;
            Invalidate();
        }

        private bool IsSelected(int row)
        {
            return row >= 0 && mSelected.Any(data => RowOf(data) == row);
        }

        internal void SetExpanded(Data data, bool expanded)
        {
            if (data.Expanded == expanded)
            {
                return;
            }
            ExpandStateChanging?.Invoke(this, new ExpandStateChangeEventArgs(data));
            data.Expanded = expanded;
            data.StateCarried = true;
            Changed();
            mSelected.RemoveAll(selected => RowOf(selected) < 0);
            ExpandStateChanged?.Invoke(this, new ExpandStateChangeEventArgs(data));
        }

        private void Changed()
        {
            mRowsDirty = true;
            if (mUpdateCount == 0)
            {
                EnsureRows();
                Invalidate();
            }
        }

        private void EnsureRows()
        {
            if (!mRowsDirty)
            {
                return;
            }
            mRowsDirty = false;
            mGeneration++;
            mRows.Clear();
            if (mRoot != null)
            {
                AddRows(mRoot, 0);
            }
            int visibleRows = Math.Max(1, (ClientSize.Height - HeaderHeight) / RowHeight);
            mScrollBar.Maximum = Math.Max(0, mRows.Count - 1);
            mScrollBar.LargeChange = visibleRows;
            mScrollBar.Visible = mRows.Count > visibleRows;
            if (!mScrollBar.Visible)
            {
                mScrollBar.Value = 0;
            }
        }

        private void AddRows(Data node, int level)
        {
            if (!node.DefaultsApplied)
            {
                node.DefaultsApplied = true;
                foreach (Data child in node.GetChildrenExpandedByDefault().Where(child => !child.StateCarried))
                {
                    child.Expanded = true;
                }
            }
            for (int i = 0; i < node.GetNumChildren(); i++)
            {
                Data child = node.GetChild(i);
                if (child == null)
                {
                    continue;
                }
                child.Row = mRows.Count;
                child.RowGeneration = mGeneration;
                child.Level = level;
                mRows.Add(child);
                if (child.Expanded)
                {
                    AddRows(child, level + 1);
                }
            }
        }

        /// <summary>
        /// Carries expansion, selection and focus from the old tree's nodes to the new tree's matching nodes;
        /// a selected node without a match keeps its place by index.
        /// </summary>
        private void CarryState(Data oldNode, Data newNode)
        {
            foreach (Data oldChild in oldNode.CreatedChildren)
            {
                Data newChild = newNode.GetMatchingChildData(oldChild.Identifier, oldChild.Index);
                if (newChild == null)
                {
                    continue;
                }
                newChild.Expanded = oldChild.Expanded;
                newChild.StateCarried = true;
                mSelected = mSelected.Select(selected => selected == oldChild ? newChild : selected).ToList();
                mFocus = mFocus == oldChild ? newChild : mFocus;
                mAnchor = mAnchor == oldChild ? newChild : mAnchor;
                CarryState(oldChild, newChild);
            }
        }

        private int CellsWidth => ClientSize.Width - (mScrollBar.Visible ? mScrollBar.Width : 0);

        private Rectangle CellBounds(int row, int columnIndex)
        {
            int x = mColumns.Take(columnIndex).Sum(column => column.Width);
            return new Rectangle(x, HeaderHeight + (row - mScrollBar.Value) * RowHeight, mColumns[columnIndex].Width, RowHeight);
        }

        /// <summary>
        /// Lays out a cell: the expander indent in the first column, then images, texts and right-aligned buttons.
        /// </summary>
        private List<KeyValuePair<int, Rectangle>> LayoutCell(Data data, int columnIndex, Rectangle cell)
        {
            List<KeyValuePair<int, Rectangle>> elements = new List<KeyValuePair<int, Rectangle>>();
            TIWMsg msg = new TIWMsg { columnId = mColumns[columnIndex].Id };
            data.MessageItem(ref msg);
            TIWElementArgs layout = msg.Elements;
            if (layout == null)
            {
                return elements;
            }
            int x = cell.X + (columnIndex == 0 ? (data.Level + 1) * Indent : 2);
            for (int i = 0; i < layout.NumImages; i++, x += ElementWidth)
            {
                elements.Add(new KeyValuePair<int, Rectangle>(TIWElementArgs.FirstImage + i, new Rectangle(x, cell.Y, ElementWidth, cell.Height)));
            }
            int buttonsX = cell.Right - layout.NumButtons * ElementWidth;
            for (int i = 0; i < layout.NumButtons; i++)
            {
                elements.Add(new KeyValuePair<int, Rectangle>(TIWElementArgs.FirstButton + i, new Rectangle(buttonsX + i * ElementWidth, cell.Y, ElementWidth, cell.Height)));
            }
            int textWidth = layout.NumTexts == 0 ? 0 : Math.Max(0, buttonsX - x) / layout.NumTexts;
            for (int i = 0; i < layout.NumTexts; i++, x += textWidth)
            {
                elements.Add(new KeyValuePair<int, Rectangle>(TIWElementArgs.FirstText + i, new Rectangle(x, cell.Y, textWidth, cell.Height)));
            }
            return elements;
        }

        private static TIWValueArgs ValueArgs(int columnId, int elementId, ValueContext context)
        {
            return new TIWValueArgs { columnId = columnId, ControlID = (ElementId)elementId, ValueContext = context };
        }

        private bool IsEnabled(Data data, int columnId, int elementId)
        {
            return data.GetEnabled(new TIWEnabledAttributes { columnId = columnId, ControlID = (ElementId)elementId });
        }

        private Image ElementImage(Data data, int columnId, int elementId)
        {
            TIWImageArgs args = new TIWImageArgs { columnId = columnId, ctlId = (ElementId)elementId };
            data.GetImages(args);
            int index = args.ImageIndices.DefaultIfEmpty(-1).First();
            return args.ImageList != null && index >= 0 && index < args.ImageList.Images.Count ? args.ImageList.Images[index] : null;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            EnsureRows();
            Graphics g = e.Graphics;
            g.Clear(BackColor);
            for (int c = 0, x = 0; c < mColumns.Count; x += mColumns[c].Width, c++)
            {
                Rectangle header = new Rectangle(x, 0, mColumns[c].Width, HeaderHeight);
                ControlPaint.DrawButton(g, header, ButtonState.Flat);
                TextRenderer.DrawText(g, mColumns[c].Text, Font, header, ForeColor, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);
            }
            HashSet<int> selectedRows = new HashSet<int>(SelectedRows);
            for (int row = mScrollBar.Value; row < mRows.Count && CellBounds(row, 0).Y < ClientSize.Height; row++)
            {
                bool selected = selectedRows.Contains(row);
                for (int c = 0; c < mColumns.Count; c++)
                {
                    PaintCell(g, mRows[row], c, CellBounds(row, c), selected);
                }
            }
        }

        private void PaintCell(Graphics g, Data data, int columnIndex, Rectangle cell, bool selected)
        {
            int columnId = mColumns[columnIndex].Id;
            Color back = data.GetBackgroundColor(columnId, out bool hatch, out HatchStyle hatchStyle);
            using (Brush brush = selected ? new SolidBrush(SystemColors.Highlight) : hatch ? (Brush)new HatchBrush(hatchStyle, SystemColors.ControlDark, back) : new SolidBrush(back))
            {
                g.FillRectangle(brush, cell);
            }
            if (GridLines)
            {
                g.DrawRectangle(SystemPens.ControlLight, cell.X, cell.Y, cell.Width - 1, cell.Height - 1);
            }
            if (columnIndex == 0 && data.GetNumChildren() > 0)
            {
                Rectangle box = new Rectangle(cell.X + data.Level * Indent + 3, cell.Y + 4, 9, 9);
                g.DrawRectangle(SystemPens.ControlDark, box);
                g.DrawLine(SystemPens.ControlText, box.X + 2, box.Y + 4, box.Right - 2, box.Y + 4);
                if (!data.Expanded)
                {
                    g.DrawLine(SystemPens.ControlText, box.X + 4, box.Y + 2, box.X + 4, box.Bottom - 2);
                }
            }
            TIWTextAttributes textAttributes = new TIWTextAttributes { fStyle = FontStyle.Regular };
            data.GetTextAttributes(textAttributes);
            using (Font font = new Font(Font, textAttributes.fStyle))
            {
                foreach (KeyValuePair<int, Rectangle> element in LayoutCell(data, columnIndex, cell))
                {
                    bool enabled = IsEnabled(data, columnId, element.Key);
                    if (element.Key >= TIWElementArgs.FirstText)
                    {
                        if (mEditor == null || mEditor.Data != data || mEditor.ColumnId != columnId)
                        {
                            string text = data.GetStringValue(ValueArgs(columnId, element.Key, ValueContext.InPlaceEditor));
                            Color color = selected ? SystemColors.HighlightText : enabled ? ForeColor : SystemColors.GrayText;
                            TextRenderer.DrawText(g, text, font, element.Value, color, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
                        }
                        continue;
                    }
                    if (element.Key >= TIWElementArgs.FirstButton)
                    {
                        ControlPaint.DrawButton(g, element.Value, enabled ? ButtonState.Normal : ButtonState.Inactive);
                    }
                    Image image = ElementImage(data, columnId, element.Key);
                    if (image != null)
                    {
                        g.DrawImage(image, element.Value.X + 1, element.Value.Y + 1, 16, 16);
                    }
                }
            }
        }

        private bool HitTest(Point point, out Data data, out int columnIndex, out int elementId)
        {
            data = null;
            columnIndex = -1;
            elementId = 0;
            int row = GetRowFromPoint(point);
            if (row < 0)
            {
                return false;
            }
            data = mRows[row];
            for (int c = 0; c < mColumns.Count; c++)
            {
                Rectangle cell = CellBounds(row, c);
                if (cell.Contains(point))
                {
                    columnIndex = c;
                    elementId = LayoutCell(data, c, cell).Where(element => element.Value.Contains(point)).Select(element => element.Key).FirstOrDefault();
                }
            }
            return columnIndex >= 0;
        }

        protected override bool IsInputKey(Keys keyData)
        {
            return (keyData & Keys.KeyCode) is Keys.Up or Keys.Down or Keys.Left or Keys.Right || base.IsInputKey(keyData);
        }

        protected override void OnResize(EventArgs e)
        {
            Changed();
            base.OnResize(e);
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            ScrollPosition = new Point(0, mScrollBar.Value - e.Delta / 40);
            base.OnMouseWheel(e);
        }

        protected override void OnMouseDown(MouseEventArgs e)
        {
            Focus();
            mPressed = null;
            if (HitTest(e.Location, out Data data, out int columnIndex, out int elementId))
            {
                Rectangle cell = CellBounds(data.Row, columnIndex);
                if (columnIndex == 0 && e.X < cell.X + (data.Level + 1) * Indent && e.X >= cell.X + data.Level * Indent)
                {
                    SetExpanded(data, !data.Expanded);
                }
                else if (e.Button == MouseButtons.Left)
                {
                    ClickCell(data, columnIndex, elementId, ModifierKeys, e);
                    mPressedAt = e.Location;
                }
                else if (e.Button == MouseButtons.Right && !IsSelected(data.Row))
                {
                    SelectByUser(data, Keys.None, SelectionChangeContext.Mouse);
                }
            }
            base.OnMouseDown(e);
        }

        /// <summary>
        /// A left click on a cell: an enabled button gets its event, a click on the focused cell edits it, and
        /// the row is selected (Ctrl toggles, Shift extends).
        /// </summary>
        internal void ClickCell(Data data, int columnIndex, int elementId, Keys modifiers, MouseEventArgs e)
        {
            int columnId = mColumns[columnIndex].Id;
            int row = RowOf(data);
            bool wasFocusedCell = FocusCellRow == row && mFocusColumn == columnIndex && SelectedRows.SequenceEqual(new[] { row });
            if (elementId >= TIWElementArgs.FirstButton && elementId < TIWElementArgs.FirstText)
            {
                if (IsEnabled(data, columnId, elementId))
                {
                    data.InputWindowEvent(new TIWEvent { Event = EventType.ButtonDown, EventData = e, ControlID = (ElementId)elementId, columnId = columnId });
                }
                return;
            }
            if (IsSelected(row) && modifiers == Keys.None && SelectedRows.MultipleRowsSelected)
            {
                mPressed = data;
                return;
            }
            mFocusColumn = columnIndex;
            SelectByUser(data, modifiers, SelectionChangeContext.Mouse);
            if (wasFocusedCell && modifiers == Keys.None)
            {
                BeginEdit(data, columnIndex);
            }
        }

        private void SelectByUser(Data data, Keys modifiers, SelectionChangeContext context)
        {
            DestroyInputWindows();
            int row = data.GetRow();
            if (MultiSelect && modifiers == Keys.Control)
            {
                if (mSelected.RemoveAll(selected => RowOf(selected) == row) == 0)
                {
                    mSelected.Add(data);
                }
            }
            else if (MultiSelect && modifiers == Keys.Shift && mAnchor != null && mAnchor.GetRow() >= 0)
            {
                int anchor = mAnchor.GetRow();
                mSelected.Clear();
                mSelected.AddRange(mRows.Skip(Math.Min(anchor, row)).Take(Math.Abs(anchor - row) + 1));
            }
            else
            {
                mSelected.Clear();
                mSelected.Add(data);
            }
            mFocus = data;
            if (modifiers != Keys.Shift)
            {
                mAnchor = data;
            }
            MakeSelectedItemVisible();
            SelectedRowChanging?.Invoke(this, new SelectionChangedEventArgs(context, modifiers, row));
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && mEditor == null && IsSelected(GetRowFromPoint(mPressedAt))
                && (Math.Abs(e.X - mPressedAt.X) > SystemInformation.DragSize.Width || Math.Abs(e.Y - mPressedAt.Y) > SystemInformation.DragSize.Height))
            {
                mPressed = null;
                mPressedAt = new Point(-1, -1);
                ItemDrag?.Invoke(this, new ItemDragEventArgs(MouseButtons.Left, mSelected.ToList()));
            }
            else if (e.Button == MouseButtons.None)
            {
                string text = ToolTipAt(e.Location);
                if (text != mToolTipText)
                {
                    mToolTipText = text;
                    mToolTip.Hide(this);
                    if (!string.IsNullOrEmpty(text))
                    {
                        mToolTip.Show(text, this, e.X + 12, e.Y + 18, 5000);
                    }
                }
            }
            base.OnMouseMove(e);
        }

        /// <summary>
        /// The tooltip of the element under a point: the cell's GetStringValue with Tooltip, for the element's id.
        /// </summary>
        internal string ToolTipAt(Point point)
        {
            if (!HitTest(point, out Data data, out int columnIndex, out int elementId))
            {
                return null;
            }
            return data.GetStringValue(ValueArgs(mColumns[columnIndex].Id, elementId == 0 ? TIWElementArgs.FirstText : elementId, ValueContext.Tooltip));
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left && mPressed != null)
            {
                SelectByUser(mPressed, Keys.None, SelectionChangeContext.Mouse);
                mPressed = null;
            }
            else if (e.Button == MouseButtons.Right)
            {
                ShowContextMenu(e.Location);
            }
            base.OnMouseUp(e);
        }

        internal ContextMenu ShowContextMenu(Point point)
        {
            PrepareContextMenuEventArgs args = new PrepareContextMenuEventArgs();
            PrepareContextMenu?.Invoke(this, args);
            if (args.ContextMenu != null && Visible)
            {
                args.ContextMenu.Show(this, point);
            }
            return args.ContextMenu;
        }

        protected override void OnKeyDown(KeyEventArgs e)
        {
            base.OnKeyDown(e);
            if (!e.Handled && mEditor == null)
            {
                HandleKey(e.KeyData);
            }
        }

        /// <summary>
        /// Arrows move the focus (Shift extends the selection), Left and Right collapse and expand, * expands
        /// all, F2 edits the focused cell and Ctrl+A selects all rows while a visible row has the focus.
        /// </summary>
        internal void HandleKey(Keys keyData)
        {
            Keys key = keyData & Keys.KeyCode;
            Keys modifiers = keyData & Keys.Modifiers;
            int row = FocusCellRow;
            if (key == Keys.A && modifiers == Keys.Control && MultiSelect && row >= 0)
            {
                mSelected.Clear();
                mSelected.AddRange(mRows);
                Invalidate();
                SelectedRowChanging?.Invoke(this, new SelectionChangedEventArgs(SelectionChangeContext.SelectAll, modifiers, row));
            }
            else if ((key == Keys.Up || key == Keys.Down) && mRows.Count > 0)
            {
                int next = Math.Max(0, Math.Min(mRows.Count - 1, row + (key == Keys.Up ? -1 : 1)));
                SelectByUser(mRows[next], modifiers == Keys.Shift ? Keys.Shift : Keys.None, SelectionChangeContext.Keyboard);
            }
            else if (mFocus != null && (key == Keys.Left || key == Keys.Right))
            {
                SetExpanded(mFocus, key == Keys.Right);
            }
            else if (mFocus != null && (key == Keys.Multiply || (key == Keys.D8 && modifiers == Keys.Shift)))
            {
                IDataForExpandAll info = mFocus.DataForExpandAll;
                if (info != null && info.CanExpandAll)
                {
                    ExpandAll(mFocus, info);
                }
            }
            else if (mFocus != null && key == Keys.F2)
            {
                BeginEdit(mFocus, mFocusColumn);
            }
        }

        private void ExpandAll(Data data, IDataForExpandAll info)
        {
            int count = info.NumChildren;
            if (count == 0)
            {
                return;
            }
            SetExpanded(data, true);
            for (int i = 0; i < count; i++)
            {
                Data child = data.GetChild(i);
                IDataForExpandAll childInfo = info.GetChild(i);
                if (child != null && childInfo != null)
                {
                    ExpandAll(child, childInfo);
                }
            }
        }

        /// <summary>
        /// Opens the editor that the cell's CreateInputWindow gives, when the column is editable and the cell
        /// enabled: a text box (Enter commits, Esc cancels) or a combo box (choosing commits).
        /// </summary>
        internal void BeginEdit(Data data, int columnIndex)
        {
            int row = data.GetRow();
            if (row < 0 || columnIndex < 0 || columnIndex >= mColumns.Count || !mColumns[columnIndex].Editable)
            {
                return;
            }
            int columnId = mColumns[columnIndex].Id;
            if (!IsEnabled(data, columnId, TIWElementArgs.FirstText))
            {
                return;
            }
            InputWindow inputWindow = data.CreateInputWindow(new TIWCreate { columnId = columnId });
            Rectangle bounds = LayoutCell(data, columnIndex, CellBounds(row, columnIndex))
                .Where(element => element.Key >= TIWElementArgs.FirstText).Select(element => element.Value).FirstOrDefault();
            Control control;
            if (inputWindow is VariableTextInputWindow textWindow && textWindow.Editable)
            {
                TextBox textBox = new TextBox { Text = data.GetStringValue(ValueArgs(columnId, TIWElementArgs.FirstText, ValueContext.InPlaceEditor)) };
                textBox.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode == Keys.Enter)
                    {
                        StopEditing();
                    }
                    else if (e.KeyCode == Keys.Escape)
                    {
                        DestroyInputWindows();
                    }
                };
                textBox.LostFocus += (sender, e) => StopEditing();
                control = textBox;
            }
            else if (inputWindow is VariableComboBoxInputWindow comboWindow)
            {
                ComboBox comboBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
                comboBox.Items.AddRange(comboWindow.Items);
                string current = data.GetStringValue(ValueArgs(columnId, TIWElementArgs.FirstText, ValueContext.InPlaceEditor));
                comboBox.SelectedItem = comboWindow.Items.FirstOrDefault(item => item.Text == current);
                comboBox.SelectionChangeCommitted += (sender, e) => CommitChoice((ValuePair)comboBox.SelectedItem);
                comboBox.KeyDown += (sender, e) =>
                {
                    if (e.KeyCode == Keys.Escape)
                    {
                        DestroyInputWindows();
                    }
                };
                control = comboBox;
            }
            else
            {
                return;
            }
            DestroyInputWindows();
            mEditor = new Editor { Control = control, Data = data, ColumnId = columnId };
            control.Bounds = bounds;
            Controls.Add(control);
            control.Focus();
            Invalidate();
        }

        internal void CommitChoice(ValuePair choice)
        {
            if (mEditor != null && choice != null)
            {
                Editor editor = mEditor;
                DestroyInputWindows();
                editor.Data.SetObjectValue(ValueArgs(editor.ColumnId, TIWElementArgs.FirstText, ValueContext.InPlaceEditor), choice.Value);
                Invalidate();
            }
        }

        internal Control EditorControl => mEditor?.Control;

        protected override void OnDragEnter(DragEventArgs drgevent)
        {
            base.OnDragEnter(drgevent);
            OnDragOver(drgevent);
        }

        /// <summary>
        /// While dragging over a row, the row's QueryDragEffect decides the effect.
        /// </summary>
        protected override void OnDragOver(DragEventArgs drgevent)
        {
            base.OnDragOver(drgevent);
            int row = GetRowFromPoint(PointToClient(new Point(drgevent.X, drgevent.Y)));
            drgevent.Effect = DragDropEffects.None;
            GetRowData(row)?.QueryDragEffect(drgevent);
        }

        private class Editor
        {
            public Control Control;
            public Data Data;
            public int ColumnId;
        }

        internal class Column
        {
            public string Text;
            public int Width;
            public bool Editable;
            public int Id;
        }

        public class ColumnCollection
        {
            private readonly WndPropertyPanel mPanel;

            internal ColumnCollection(WndPropertyPanel panel)
            {
                mPanel = panel;
            }

            public void Add(string text, int width, bool editable, int columnId)
            {
                mPanel.mColumns.Add(new Column { Text = text, Width = width, Editable = editable, Id = columnId });
                mPanel.Invalidate();
            }
        }

        /// <summary>
        /// Wraps a BeginUpdate/EndUpdate pair in a using block.
        /// </summary>
        public sealed class AutoUpdate : IDisposable
        {
            private readonly WndPropertyPanel mPanel;

            public AutoUpdate(WndPropertyPanel panel)
            {
                mPanel = panel;
                mPanel.BeginUpdate();
            }

            public void Dispose()
            {
                mPanel.EndUpdate();
            }
        }

        /// <summary>
        /// The selected rows, in row order.
        /// </summary>
        public class SelectedIndicesCollection : IEnumerable<int>
        {
            private readonly WndPropertyPanel mPanel;

            internal SelectedIndicesCollection(WndPropertyPanel panel)
            {
                mPanel = panel;
            }

            public bool IsAnyRowSelected => this.Any();
            public bool MultipleRowsSelected => this.Count() > 1;

            public void SetRowHilite(int row, bool hilite, bool redraw)
            {
                Data data = mPanel.GetRowData(row);
                if (data != null)
                {
                    mPanel.mSelected.RemoveAll(selected => mPanel.RowOf(selected) == row);
                    if (hilite)
                    {
                        mPanel.mSelected.Add(data);
                    }
                }
                mPanel.Invalidate();
            }

            public void Clear()
            {
                mPanel.mSelected.Clear();
                mPanel.Invalidate();
            }

            public List<int> Clone()
            {
                return this.ToList();
            }

            public IList<int> CreateOrderedIndexList()
            {
                return this.ToList();
            }

            public IEnumerator<int> GetEnumerator()
            {
                return mPanel.mSelected.Select(mPanel.RowOf).Where(row => row >= 0).Distinct().OrderBy(row => row).ToList().GetEnumerator();
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }
    }
}
