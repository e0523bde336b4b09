/*
 * Shows a resizable, topmost form that holds a read-only, virtual-mode grid over a sorted view
 * collection of the parent box's items. The grid pulls each cell through CellValueNeeded, which
 * follows a dotted property path on the item. Clicks on column headers build a sort string for the
 * collection and keep the row selection across the reorder. After activation, selecting a row,
 * clicking it, or pressing Return or Escape writes a selection back into the parent box. Losing
 * activation or focus hides the form, and any change to the collection refills the parent's Items.
 * The collection is subscribed to ClientXmlHandler in the constructor and unsubscribed in Dispose,
 * and WndProc lets resizing start only near the corner the parent chose.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using ClientServerCommon;
using ClientServerCommon.DatabaseObjects;
using Brilerex.Common;
using Jalrodor.Common.BindingListViewCollection;

namespace CustomControls {
    /// <summary>
    /// Generic popup form for a JalrodorComboBox; T is the concrete MaBase type of the items. It is
    /// built through reflection by JalrodorComboBox.CreatePopup, so constructor parameters and
    /// public member names must keep matching the strings used there.
    /// </summary>
    [Browsable(false)]
    internal class JalrodorComboBoxPopup<T> : Form where T: MaBase {
        private IContainer components;
        private DataGridView dataGridView;

        /// <summary>
        /// Holds the items in view order; a grid row index is used directly as an index into this
        /// collection.
        /// </summary>
        private CachedBindingListViewCollection<T> _collection;
        /// <summary>
        /// Maps a column's DataPropertyName to its sort direction; the dictionary's order of
        /// enumeration gives the order of keys in the sort string.
        /// </summary>
        private Dictionary<string, ListSortDirection> _sortColumns;
        private Type _Type;

        Dictionary<string, Type> _gridColumnNames;
        JalrodorComboBox _parentComboBox;

        /// <summary>
        /// False until the first Activated event, so the selection made while building the grid is
        /// not written into the parent box.
        /// </summary>
        bool _activated = false;

        /// <summary>
        /// Row index saved on activation and restored by Escape; -1 when the box had no selected
        /// item or the collection does not hold it.
        /// </summary>
        int _oldSelectionIndex;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing) {
            // Unsubscribes the collection whether or not disposing is true.
            ClientXmlHandler.Instance.Unsubscribe(_collection);

            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code
        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent() {
            this.dataGridView = new System.Windows.Forms.DataGridView();
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).BeginInit();
            this.SuspendLayout();
            // 
            // dataGridView
            // 
            this.dataGridView.AllowUserToAddRows = false;
            this.dataGridView.AllowUserToDeleteRows = false;
            this.dataGridView.AllowUserToResizeRows = false;
            this.dataGridView.AutoSizeColumnsMode = System.Windows.Forms.DataGridViewAutoSizeColumnsMode.Fill;
            this.dataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.dataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.dataGridView.Location = new System.Drawing.Point(0, 0);
            this.dataGridView.MultiSelect = false;
            this.dataGridView.Name = "dataGridView";
            this.dataGridView.ReadOnly = true;
            this.dataGridView.RowHeadersVisible = false;
            this.dataGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.dataGridView.Size = new System.Drawing.Size(436, 323);
            this.dataGridView.TabIndex = 1;
            this.dataGridView.VirtualMode = true;
            this.dataGridView.PreviewKeyDown += new System.Windows.Forms.PreviewKeyDownEventHandler(this.dataGridView_PreviewKeyDown);
            this.dataGridView.ColumnHeaderMouseClick += new System.Windows.Forms.DataGridViewCellMouseEventHandler(this.dataGridView_ColumnHeaderMouseClick);
            this.dataGridView.CellValueNeeded += new System.Windows.Forms.DataGridViewCellValueEventHandler(this.dataGridView_CellValueNeeded);
            this.dataGridView.MouseClick += new System.Windows.Forms.MouseEventHandler(this.dataGridView_MouseClick);
            this.dataGridView.SelectionChanged += new System.EventHandler(this.dataGridView_SelectionChanged);
            // 
            // OPPComboBoxPopup
            // 
            this.ClientSize = new System.Drawing.Size(436, 323);
            this.ControlBox = false;
            this.Controls.Add(this.dataGridView);
            this.DoubleBuffered = true;
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.SizableToolWindow;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(300, 300);
            this.Name = "OPPComboBoxPopup";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Show;
            this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
            this.TopMost = true;
            this.Deactivate += new System.EventHandler(this.CloseEvent);
            this.Shown += new System.EventHandler(this.JalrodorComboBoxPopup_Shown);
            this.Activated += new System.EventHandler(this.JalrodorComboBoxPopup_Activated);
            this.Leave += new System.EventHandler(this.CloseEvent);
            ((System.ComponentModel.ISupportInitialize)(this.dataGridView)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion

        /// <summary>
        /// Parameterless constructor for the designer; it leaves _parentComboBox unset.
        /// </summary>
        [DesignOnly(true)]
        public JalrodorComboBoxPopup() {
            _collection = new CachedBindingListViewCollection<T>(true);
            _sortColumns = new Dictionary<string, ListSortDirection>();
            _gridColumnNames = new Dictionary<string, Type>();

            InitializeComponent();

            ClientXmlHandler.Instance.Subscribe(_collection);

            _collection.ListChanged += 
                new ListChangedEventHandler(_collection_ListChanged);
        }

        /// <summary>
        /// Rebuilds the parent's Items from the collection, in the collection's current order.
        /// </summary>
        void _collection_ListChanged(object sender, ListChangedEventArgs e) {
            _parentComboBox.Items.Clear();
            foreach (T t in _collection) {
                _parentComboBox.Items.Add(t);
            }
        }

        /// <summary>
        /// Used by JalrodorComboBox.CreatePopup through Activator.CreateInstance(type, box, list).
        /// Every element of collection must be a T, or the cast throws InvalidCastException.
        /// </summary>
        public JalrodorComboBoxPopup(JalrodorComboBox parentComboBox, List<MaBase> collection) {
            _collection = new CachedBindingListViewCollection<T>(true);
            _sortColumns = new Dictionary<string, ListSortDirection>();
            _gridColumnNames = new Dictionary<string, Type>();

            InitializeComponent();

            // Columns come only from CreateColumns, never from the items' own properties.
            dataGridView.AutoGenerateColumns = false;

            foreach (MaBase mb in collection) {
                // Every element must be a T; a null element is cast to a null T and then added.
                _collection.List.Add((T)mb);
            }
            _collection.UpdateView();

            _Type = typeof(T);
            _parentComboBox = parentComboBox;

            ClientXmlHandler.Instance.Subscribe(_collection);

            _collection.ListChanged += 
                new ListChangedEventHandler(_collection_ListChanged);

            dataGridView.Columns.AddRange(CreateColumns());
            // The rows are sorted by the collection, never by the grid itself.
            foreach (DataGridViewColumn column in dataGridView.Columns) {
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
            }
            // In virtual mode this only sets how many rows exist; CellValueNeeded fetches the
            // values.
            dataGridView.RowCount = _collection.Count;
            dataGridView.AutoResizeColumns();

            if (parentComboBox.SelectedIndex < -1) {
                dataGridView.Rows[0].Selected = true;
            }
            else {
                dataGridView.ClearSelection();
            }
        }

        /// <summary>
        /// Builds six columns, the first two hidden. Each DataPropertyName is a dotted property
        /// path read by CellValueNeeded; it is also the column Name, so Columns[key] in the sorting
        /// code finds the column, and it is the key in the sort string.
        /// </summary>
        private DataGridViewColumn[] CreateColumns() {
            DataGridViewColumn[] columns = new DataGridViewColumn[6];
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.DataPropertyName = "Object";
                col.Name = col.DataPropertyName;
                col.HeaderText = "ColoredArticleObject";
                col.Visible = false;
                columns[0] = col;
            }
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.DataPropertyName = "GoodsType";
                col.Name = col.DataPropertyName;
                col.HeaderText = "Type";
                col.Visible = false;
                columns[1] = col;
            }
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.DataPropertyName = "Article.Name";
                col.Name = col.DataPropertyName;
                col.HeaderText = 
                    LocalizationManager.Instance().
                        GetString("Common_MaColoredArticle_ArticleName");
                columns[2] = col;
            }
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.DataPropertyName = "Code";
                col.Name = col.DataPropertyName;
                col.HeaderText =
                    LocalizationManager.Instance().
                        GetString("Common_MaColoredArticle_ArticleNumber");
                columns[3] = col;
            }
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.DataPropertyName = "Color.Name";
                col.Name = col.DataPropertyName;
                col.HeaderText =
                    LocalizationManager.Instance().
                        GetString("Common_MaColoredArticle_Color");
                columns[4] = col;
            }
            {
                DataGridViewTextBoxColumn col = new DataGridViewTextBoxColumn();
                col.DataPropertyName = "Article.GoodsType.Name";
                col.Name = col.DataPropertyName;
                col.HeaderText =
                    LocalizationManager.Instance().
                        GetString("Common_MaColoredArticle_GoodsType");
                columns[5] = col;
            }
            return columns;
        }

        /// <summary>
        /// Example: "Article.GoodsType.Name" reads item.Article, then its GoodsType, then its Name.
        /// A null value partway along the path, or a property that does not exist, throws.
        /// </summary>
        private void dataGridView_CellValueNeeded(object sender, DataGridViewCellValueEventArgs e) {
            if (e.RowIndex >= 0 && e.RowIndex < _collection.Count) {
                string toGet = dataGridView.Columns[e.ColumnIndex].DataPropertyName;
                string[] propNames = toGet.Split('.');
                object result = _collection[e.RowIndex];
                for (int i = 0; i < propNames.Length; i++) {
                    result = result.GetType().GetProperty(propNames[i]).GetValue(result, null);
                }
                e.Value = result;
            }
        }

        /// <summary>
        /// Handles both Deactivate and Leave; it only hides the form, so the same instance is shown
        /// again on the next drop-down.
        /// </summary>
        private void CloseEvent(object sender, EventArgs e) {
            this.Hide();

            _parentComboBox.Focus();

            _parentComboBox.Refresh();
        }

        /// <summary>
        /// A left click on a row hides the popup; the item is committed here only when the clicked
        /// row is already the selected row.
        /// </summary>
        private void dataGridView_MouseClick(object sender, MouseEventArgs e) {
            if (e.Button != MouseButtons.Left) return;

            DataGridView.HitTestInfo hitInfo = dataGridView.HitTest(e.X, e.Y);
            if (hitInfo.RowIndex > -1) {
                if (hitInfo.RowIndex == dataGridView.SelectedRows[0].Index) {
                    _parentComboBox.SelectedItem = _collection[hitInfo.RowIndex];
                }
                this.Hide();
            }
        }

        /// <summary>
        /// Before the first activation, grid selection changes are not passed on to the box.
        /// </summary>
        private void dataGridView_SelectionChanged(object sender, EventArgs e) {
            if (_activated) {
                if (dataGridView.SelectedRows.Count > 0) {
                    _parentComboBox.SelectedItem = _collection[dataGridView.SelectedRows[0].Index];
                }
            }
        }

        /// <summary>
        /// Looks up the box's item in the collection's current order, since sorting may have moved
        /// it away from the box's own index.
        /// </summary>
        private void JalrodorComboBoxPopup_Activated(object sender, EventArgs e) {
            _activated = true;
            if (_parentComboBox.SelectedItem != null) {
                _oldSelectionIndex = _collection.IndexOf(_parentComboBox.SelectedItem);
            }
            else {
                _oldSelectionIndex = -1;
            }

            // With no item selected in the box, the first row is selected and scrolled into view,
            // if there is one.
            if (_parentComboBox.SelectedIndex > -1) {
                dataGridView.Rows[_oldSelectionIndex].Selected = true;
                dataGridView.FirstDisplayedScrollingRowIndex = _oldSelectionIndex;
            }
            else if (dataGridView.Rows.Count > 0) {
                dataGridView.Rows[0].Selected = true;
                dataGridView.FirstDisplayedScrollingRowIndex = 0;
            }
            dataGridView.Refresh();
        }

        /// <summary>
        /// Return commits the highlighted row by index, if there is one; Escape restores the index
        /// saved on activation. Both hide the popup and return focus to the box.
        /// </summary>
        private void dataGridView_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
            if (e.KeyCode == Keys.Return) {
                this.Hide();
                if (dataGridView.SelectedRows.Count > 0)
                    _parentComboBox.SelectedIndex = dataGridView.SelectedRows[0].Index;

                _parentComboBox.Focus();

                _parentComboBox.Refresh();
            }
            else if (e.KeyCode == Keys.Escape) {
                this.Hide();
                _parentComboBox.SelectedIndex = _oldSelectionIndex;

                _parentComboBox.Focus();

                _parentComboBox.Refresh();
            }

        }

        /// <summary>
        /// Rows are sorted by the collection, not by the grid. Without Ctrl, clicking a column
        /// other than the only sorted one drops every other sort. Each click on a column goes from
        /// none to Ascending, then Descending, then none again. Example: click Code for "Code ASC",
        /// Ctrl+click Color.Name for "Code ASC, Color.Name ASC", then click Code twice more for
        /// "Color.Name ASC".
        /// </summary>
        private void dataGridView_ColumnHeaderMouseClick(object sender, DataGridViewCellMouseEventArgs e) {
            if (e.Button == MouseButtons.Right) {
                return;
            }

            if (e.Button == MouseButtons.Left) {
                this.Cursor = Cursors.WaitCursor;
                if (Control.ModifierKeys != Keys.Control) { // we're not appending
                    if (_sortColumns.Count > 1 || ( _sortColumns.Count == 1 && !_sortColumns.ContainsKey(dataGridView.Columns[e.ColumnIndex].DataPropertyName))) { // need to clear some columns
                        _sortColumns.Clear();
                        foreach (DataGridViewColumn column in dataGridView.Columns) {
                            column.HeaderCell.SortGlyphDirection = SortOrder.None;
                        }
                    }
                }
                string keyToAdd = dataGridView.Columns[e.ColumnIndex].DataPropertyName;

                if (_sortColumns.ContainsKey(keyToAdd)) {
                    if (_sortColumns[keyToAdd] == ListSortDirection.Ascending) {
                        _sortColumns[keyToAdd] = ListSortDirection.Descending;
                    }
                    else {
                        _sortColumns.Remove(keyToAdd);
                        dataGridView.Columns[keyToAdd].HeaderCell.SortGlyphDirection = SortOrder.None;
                    }
                }
                else {
                    _sortColumns.Add(keyToAdd, ListSortDirection.Ascending);
                }

                UpdateSortingState();
                dataGridView.Refresh();
                this.Cursor = Cursors.Default;
            }
        }

        /// <summary>
        /// Return is left to PreviewKeyDown alone, so the grid does not move on to the next row.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            return keyData == Keys.Return || base.ProcessCmdKey(ref msg, keyData);
        }

        /// <summary>
        /// Selects the box's row by the box's index and scrolls it to the top.
        /// </summary>
        private void JalrodorComboBoxPopup_Shown(object sender, EventArgs e) {
            if (_parentComboBox.SelectedIndex > -1) {
                dataGridView.Rows[_parentComboBox.SelectedIndex].Selected = true;
                dataGridView.FirstDisplayedScrollingRowIndex = _parentComboBox.SelectedIndex;
            }
        }

        /// <summary>
        /// Only non-client hit tests are filtered; every other message goes to the base form
        /// unchanged.
        /// </summary>
        protected override void WndProc(ref Message m) {
            const int WM_NCHITTEST = 0x0084;

            if (m.Msg == WM_NCHITTEST) {
                // The point constructor takes the screen x from the low 16 bits of LParam and the
                // screen y from the high 16 bits.
                Point pt = new Point(m.LParam.ToInt32()); 

                // The base form answers the hit test only within 10 pixels of the free corner.
                // Anywhere else the result is left as it is, so no resizing or dragging starts
                // there. Example: a form at x 100 with a client width of 436 has its right edge at
                // 536, so a point at x 530 is 6 pixels away and passes.
                if (_parentComboBox.ResizePointLocation == (JalrodorComboBox.ResizePoint.Lower | JalrodorComboBox.ResizePoint.Right)) {
                    if (this.Location.X + this.ClientRectangle.Right - pt.X < 10) {
                        if (this.Location.Y + this.ClientRectangle.Bottom - pt.Y < 10) {
                            base.WndProc(ref m);
                        }
                    }
                }
                else if (_parentComboBox.ResizePointLocation == (JalrodorComboBox.ResizePoint.Upper | JalrodorComboBox.ResizePoint.Left)) {
                    if (pt.X - this.Location.X < 10) {
                        if (pt.Y - this.Location.Y < 10) {
                            base.WndProc(ref m);
                        }
                    }
                }
                else if (_parentComboBox.ResizePointLocation == (JalrodorComboBox.ResizePoint.Left | JalrodorComboBox.ResizePoint.Lower)) {
                    if (pt.X - this.Location.X < 10) {
                        if (this.Location.Y + this.ClientRectangle.Height - pt.Y < 10) {
                            base.WndProc(ref m);
                        }
                    }
                }
                else if (_parentComboBox.ResizePointLocation == (JalrodorComboBox.ResizePoint.Upper | JalrodorComboBox.ResizePoint.Right)) {
                    if (pt.X - this.Location.X - this.ClientRectangle.Width < 10 && pt.X - this.Location.X - this.ClientRectangle.Width > 0) {
                        if (pt.Y - this.Location.Y < 10) {
                            base.WndProc(ref m);
                        }
                    }
                }
            }
            else {
                base.WndProc(ref m);
            }
        }

        /// <summary>
        /// Builds a sort string such as "Code ASC, Color.Name DESC" and sets each header's sort
        /// glyph to match.
        /// </summary>
        private void UpdateSortingState() {
            System.Text.StringBuilder sort = new System.Text.StringBuilder();
            foreach (KeyValuePair<string, ListSortDirection> kv in _sortColumns) {
                if (sort.Length > 0) {
                    sort.Append(", ");
                }
                sort.Append(kv.Key);
                sort.Append(" ");
                if (kv.Value == ListSortDirection.Ascending) {
                    sort.Append("ASC");
                    dataGridView.Columns[kv.Key].HeaderCell.SortGlyphDirection = SortOrder.Ascending;
                }
                else {
                    sort.Append("DESC");
                    dataGridView.Columns[kv.Key].HeaderCell.SortGlyphDirection = SortOrder.Descending;
                }
            }
            //store current selected indices
            foreach (DataGridViewRow row in dataGridView.Rows) {
                // Each row's selection flag is stored in the collection before Sort is set, read
                // back by row index afterwards, then cleared.
                _collection.SetItemSelection(row.Index, row.Selected);
            }

            _collection.Sort = sort.ToString();

            //restore selection
            foreach (DataGridViewRow row in dataGridView.Rows) {
                row.Selected = _collection.IsSelected(row.Index);
                _collection.SetItemSelection(row.Index, false);
            }
        }

        /// <summary>
        /// Called by the box through reflection by this name; it does nothing when no row is
        /// selected or the last row is selected.
        /// </summary>
        public void SelectNextItem() {
            if (dataGridView.SelectedRows.Count > 0 && dataGridView.SelectedRows[0].Index < dataGridView.RowCount - 1) {
                int newIndex = dataGridView.SelectedRows[0].Index + 1;
                dataGridView.ClearSelection();
                dataGridView.Rows[newIndex].Selected = true;
            }
        }

        /// <summary>
        /// Mirror of SelectNextItem; it stops at row 0.
        /// </summary>
        public void SelectPreviousItem() {
            if (dataGridView.SelectedRows.Count > 0 && dataGridView.SelectedRows[0].Index > 0) {
                int newIndex = dataGridView.SelectedRows[0].Index - 1;
                dataGridView.ClearSelection();
                dataGridView.Rows[newIndex].Selected = true;
            }
        }

        /// <summary>
        /// Reached from the box through NonPublic reflection, so its name must stay Clear.
        /// </summary>
        void Clear() {
            // The rows go first, as the grid may move its selection while they are removed.
            dataGridView.RowCount = 0;
            _collection.Clear();
        }

        /// <summary>
        /// Read by the box through reflection by this property name, to reach the grid for
        /// selection.
        /// </summary>
        public DataGridView DataGridViewObject {
            get { return dataGridView; }
        }
    }
}
