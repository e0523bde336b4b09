/*
 * Keeps its items in the ordinary Items list but shows them in a separate grid form instead of the
 * native drop-down list, which it shrinks to a height of 1 and closes as soon as it opens.
 * FillWithValues adds the items and records their element type, and CreatePopup then builds the
 * generic popup from that type by reflection. OnDropDown, the mouse wheel and the Up and Down keys
 * reach the popup through reflection by member name, and they first build it if it is missing. The
 * popup writes the chosen row back into SelectedItem or SelectedIndex, and it reads
 * ResizePointLocation to decide which corner may be dragged. AddValue records whether the values
 * fed to it agree.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.ComponentModel;
using ClientServerCommon.DatabaseObjects;

using Jalrodor.Common.JalrodorLogging;

namespace CustomControls {
	/// <summary>
	/// Owner-drawn combo box that replaces the native list with a JalrodorComboBoxPopup grid.
	/// FillWithValues must be called first, because the popup type comes from the object type
	/// passed to it.
	/// </summary>
	public class JalrodorComboBox : ComboBox {
        /// <summary>
        /// NotChanged after the first AddValue, Intermediate once two fed values differ, and
        /// Changed after any selection change.
        /// </summary>
        public enum BoxState { NotChanged, Intermediate, Changed };
        [Flags]
        public enum ResizePoint { NotDefined = 0, Upper = 1, Left = 2, Lower = 4, Right = 8 }
        /// <summary>
        /// Lower and Right until the first drop-down works out which corner of the popup is free;
        /// the popup's WndProc compares it against four corner pairs.
        /// </summary>
        ResizePoint _resizePoint = ResizePoint.Lower | ResizePoint.Right;

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;
        BoxState _state;
        /// <summary>
        /// The first value given to AddValue, which every later value is compared with.
        /// </summary>
        MaBase _commonValue = null;

        /// <summary>
        /// Set by FillWithValues; until then CreatePopup throws ArgumentNullException before its
        /// try block, so dropping down, scrolling or pressing a key also throws.
        /// </summary>
        Type _objectType;
        Form _comboPopup;
        DataGridView _dataGridView;

		public JalrodorComboBox() {
			InitializeComponent();
		}

        [Browsable(false)]
        public ResizePoint ResizePointLocation { get { return _resizePoint; } }

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing ) {
			if( disposing ) {
				if( components != null )
					components.Dispose();
			}
			base.Dispose( disposing );
		}

        /// <summary>
        /// Example: AddValue(a) selects a and sets NotChanged, AddValue(a) keeps a selected, and
        /// AddValue(b) clears the selection to -1 and sets Intermediate; every call after that
        /// returns here without doing anything.
        /// </summary>
        public void AddValue(MaBase value) {
            if (BoxState.Intermediate == _state) return;

            if (null == _commonValue) {
                _commonValue = value;
                this.SelectedItem = value;
                // The state is assigned after the selection, so it overrides the Changed that
                // OnSelectedValueChanged sets when the selection moves.
                _state = BoxState.NotChanged;
            }
            else {
                if (_commonValue.Equals(value)) {
                    this.SelectedItem = value;
                }
                else {
                    this.SelectedIndex = -1;
                    _state = BoxState.Intermediate;
                }
            }
        }

        /// <summary>
        /// Any selection change marks the box as Changed.
        /// </summary>
        protected override void OnSelectedValueChanged(EventArgs e) {
            _state = BoxState.Changed;
            base.OnSelectedValueChanged(e);
        }

        /// <summary>
        /// Places the popup below the box, or above it when it would run past the primary screen's
        /// bottom edge, and records the free corner in _resizePoint.
        /// </summary>
        protected override void OnDropDown(EventArgs e) {
            if (_comboPopup == null)
                CreatePopup();
            if (_comboPopup == null) return;

            _resizePoint = ResizePoint.NotDefined;

            // Location is in parent coordinates, so the parent converts both corners to screen
            // coordinates.
            Point point = 
                this.Parent.PointToScreen(new Point(this.Location.X, this.Location.Y + this.Height));
            
            Point lowerRight = 
                this.Parent.PointToScreen(new Point(this.Location.X + _comboPopup.Width,this.Location.Y + _comboPopup.Height + this.Height));
            

            // Example: with a screen 1920 wide and lowerRight.X at 2000, the popup moves 80 pixels
            // left and its left side becomes the free one.
            if (lowerRight.X > Screen.PrimaryScreen.Bounds.Width) {
                point.X = point.X - (lowerRight.X - Screen.PrimaryScreen.Bounds.Width);
                _resizePoint |= ResizePoint.Left;
            }
            else {
                _resizePoint |= ResizePoint.Right;
            }

            if (lowerRight.Y > Screen.PrimaryScreen.Bounds.Height) {
                // Moves the popup up by its own height plus the box's height, so its bottom edge
                // lines up with the top of the box.
                point.Y = point.Y - (_comboPopup.Height + this.Height);
                _resizePoint |= ResizePoint.Upper;
            }
            else {
                _resizePoint |= ResizePoint.Lower;
            }

            // A popup that is wider than the room on the left is pinned to x = 0 instead.
            if (point.X < 0) {
                point.X = 0;
                _resizePoint |= ResizePoint.Right;
            }

            _comboPopup.Location = point;
            // Closes the native list that opened with the click, so only the popup stays visible.
            this.DroppedDown = false;
            _comboPopup.Show();
        }

        /// <summary>
        /// Draws only the closed box's text; row -1 draws an empty string, so just the background
        /// and focus rectangle show.
        /// </summary>
        protected override void OnDrawItem(DrawItemEventArgs e) {
            if (this.DroppedDown) return;

            e.DrawBackground();

            Brush brush = new SolidBrush(e.ForeColor);
            if (e.Index < 0) {
                e.Graphics.DrawString(string.Empty, e.Font,
                    brush,
                    e.Bounds.Left, e.Bounds.Top);
            }
            else {
                e.Graphics.DrawString(this.Items[e.Index].ToString(), e.Font,
                    brush,
                    e.Bounds.Left, e.Bounds.Top);
            }
            brush.Dispose();
            e.DrawFocusRectangle();
        }

		private void InitializeComponent() {
            this.SuspendLayout();
            this.DrawMode = DrawMode.OwnerDrawFixed;
            this.KeyDown += 
                new KeyEventHandler(JalrodorComboBox_KeyDown);
            this.ResumeLayout(false);
		}

        /// <summary>
        /// A positive delta (wheel up) moves to the previous row, as the Up key does.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) {
            if (_comboPopup == null)
                CreatePopup();
            if (_comboPopup == null) return;

            if (e.Delta > 0) {
                // The popup's type is generic over a runtime type, so its methods are looked up by
                // name; if one is renamed, GetMethod returns null and Invoke throws.
                _comboPopup.GetType().GetMethod("SelectPreviousItem").Invoke(_comboPopup, null);
            }
            else if (e.Delta < 0) {
                _comboPopup.GetType().GetMethod("SelectNextItem").Invoke(_comboPopup, null);
            }
        }

        /// <summary>
        /// Up and Down move the popup's grid row instead of the box's own selection; Handled stops
        /// the box from also moving its selection.
        /// </summary>
        private void JalrodorComboBox_KeyDown(object sender, KeyEventArgs e) {
            if (_comboPopup == null)
                CreatePopup();
            if (_comboPopup == null) return;

            switch (e.KeyCode) {
                case Keys.Down:
                    _comboPopup.GetType().GetMethod("SelectNextItem").Invoke(_comboPopup, null);
                    e.Handled = true;
                    break;
                case Keys.Up:
                    _comboPopup.GetType().GetMethod("SelectPreviousItem").Invoke(_comboPopup, null);
                    e.Handled = true;
                    break;
            }
        }

        /// <summary>
        /// Items are appended, not replaced, and the popup is rebuilt each time.
        /// </summary>
        public void FillWithValues(object[] objects, Type objectType) {
            Items.AddRange(objects);

            _objectType = objectType;

            CreatePopup();
        }

        /// <summary>
        /// Builds JalrodorComboBoxPopup&lt;_objectType&gt; by reflection, replacing and disposing an
        /// earlier popup. If creation fails, Retry builds it again; Abort and Ignore leave
        /// _comboPopup as it was, null when there was none.
        /// </summary>
        private void CreatePopup() {
            if (null == _objectType) throw new ArgumentNullException("_objectType");

            System.Collections.Generic.List<MaBase> col = new System.Collections.Generic.List<MaBase>(Items.Count);
            foreach (object o in Items) {
                // Items that are not MaBase are added as null.
                col.Add(o as MaBase);
            }

            Type comboPopupType = typeof(JalrodorComboBoxPopup<>).MakeGenericType(_objectType);
            Form oldPopup = _comboPopup;
            try {
                _comboPopup = Activator.CreateInstance(comboPopupType,
                    this, col) as Form;
                _dataGridView = _comboPopup.GetType().GetProperty("DataGridViewObject").
                    GetGetMethod().Invoke(_comboPopup, null) as DataGridView;
            }
            catch (Exception ex) {
                JalrodorLogging.WriteStackTrace(ex);
                // Abort exits the application, Retry tries again recursively, and Ignore returns
                // with no new popup.
                DialogResult answer = MessageBox.Show(ex.StackTrace, "Exception throwed!", MessageBoxButtons.AbortRetryIgnore);
                if (answer == DialogResult.Abort) {
                    Application.Exit();
                }
                else if (answer == DialogResult.Retry) {
                    CreatePopup();
                }
                return;
            }

            _comboPopup.Width = this.Width;
            // A popup built again keeps the height of the one it replaces, as DropDownHeight
            // is 1 by then.
            _comboPopup.Height = oldPopup == null ? this.DropDownHeight : oldPopup.Height;
            if (oldPopup != null) oldPopup.Dispose();

            // Mirrors the box's current selection in the new grid.
            if (this.SelectedIndex > -1) {
                _dataGridView.Rows[this.SelectedIndex].Selected = true;
            }
            else {
                _dataGridView.ClearSelection();
            }

            // Leaves the native list one pixel high, so it barely shows before OnDropDown closes
            // it.
            this.DropDownHeight = 1;
        }

        /// <summary>
        /// The popup's Clear is private, so it is reached with NonPublic and Instance binding
        /// flags.
        /// </summary>
        public void Clear() {
            Items.Clear();
            if (_comboPopup != null) {
                _comboPopup.GetType().GetMethod("Clear", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(_comboPopup, new object[0]);
            }
        }
	}
}
