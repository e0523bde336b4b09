/*
 * Drives a JalrodorComboBox inside a shown form through the Ui helpers and checks what the user
 * would see. The checks cover filling the popup grid, placing and resizing the popup near screen
 * edges, picking by click, key and wheel, sorting by header clicks, and drawing the closed box.
 * They also check the collection subscription and the error path when the popup cannot be built.
 * Non-public handlers are called by reflection, so renaming those members or fields breaks these
 * tests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using ClientServerCommon;
using ClientServerCommon.DatabaseObjects;
using CustomControls;
using Xunit;

public class JalrodorComboBoxTests {
    [Fact]
    public void FillWithValuesShowsEachItemInALocalizedGrid() {
        JalrodorComboBox box = Ui.FilledBox();
        DataGridView grid = Ui.Grid(box);

        Assert.Equal(3, box.Items.Count);
        Assert.Equal(3, grid.RowCount);
        DataGridViewColumn[] visible = grid.Columns.Cast<DataGridViewColumn>().Where(c => c.Visible).ToArray();
        // Only visible columns are compared, so hidden ones such as the Object column do not
        // count. The headers are the localized texts, not the property paths.
        Assert.Equal(new[] { "Article name", "Article number", "Colour", "Goods type" }, visible.Select(c => c.HeaderText));
        Assert.Equal(new object[] { "Aran", "C-3", "Cream", "Knitwear" }, visible.Select(c => grid.Rows[2].Cells[c.Index].Value));

        int height = Ui.Popup(box).Height;
        box.Clear();
        box.FillWithValues(new object[] { Ui.Article("Kilt", "D-4") }, typeof(MaColoredArticle));
        // Refilling with a single item must leave the popup as tall as it was with three.
        Assert.Equal(height, Ui.Popup(box).Height);
    }

    [Fact]
    public void DropDownPlacesThePopupUnderTheBoxOrMovesItInsideTheScreen() {
        JalrodorComboBox box = Ui.FilledBox(new Point(10, 10));
        Form popup = Ui.DropDown(box);
        Point boxOnScreen = box.PointToScreen(Point.Empty);
        Assert.True(popup.Visible);
        // With the box near the top-left corner, the popup opens directly under the box, left
        // edges aligned.
        Assert.Equal(new Point(boxOnScreen.X, boxOnScreen.Y + box.Height), popup.Location);
        Assert.Equal(JalrodorComboBox.ResizePoint.Lower | JalrodorComboBox.ResizePoint.Right, box.ResizePointLocation);

        Rectangle screen = Screen.PrimaryScreen.Bounds;
        box = Ui.FilledBox(new Point(screen.Width - 100, screen.Height - 60));
        popup = Ui.DropDown(box);
        boxOnScreen = box.PointToScreen(Point.Empty);
        // Near the bottom-right corner, the popup is pushed left until its right edge meets the
        // screen edge and opens above the box. Its resize corner then moves to the upper left.
        Assert.Equal(new Point(screen.Width - popup.Width, boxOnScreen.Y - popup.Height), popup.Location);
        Assert.Equal(JalrodorComboBox.ResizePoint.Left | JalrodorComboBox.ResizePoint.Upper, box.ResizePointLocation);
    }

    [Fact]
    public void ALeftClickOnARowPutsItsItemInTheBoxAndHidesThePopup() {
        JalrodorComboBox box = Ui.FilledBox();
        Form popup = Ui.DropDown(box);

        Ui.ClickRow(Ui.Grid(box), 1);

        Assert.Equal("A-1 Tee", box.SelectedItem.ToString());
        Assert.False(popup.Visible);
    }

    static string[] GridCodes(DataGridView grid) {
        // Reads codes in grid row order from the column named "Code".
        return grid.Rows.Cast<DataGridViewRow>().Select(r => (string)r.Cells["Code"].Value).ToArray();
    }

    static void ClickHeader(DataGridView grid, string column) {
        // Row index -1 gives the header cell's rectangle, and the click lands 5 pixels inside it.
        Rectangle r = grid.GetCellDisplayRectangle(grid.Columns[column].Index, -1, false);
        Ui.Click(grid, new Point(r.X + 5, r.Y + 5));
    }

    [Fact]
    public void AHeaderClickSortsAscendingThenDescendingThenNotAndKeepsTheSelectedItem() {
        JalrodorComboBox box = Ui.FilledBox();
        DataGridView grid = Ui.Grid(box);
        Ui.DropDown(box);
        Ui.ClickRow(grid, 0);
        Ui.DropDown(box);

        ClickHeader(grid, "Article.Name");
        // First click sorts by name ascending: Aran, Polo, Tee. Polo, picked before, is still
        // selected and now sits in row 1.
        Assert.Equal(new[] { "C-3", "B-2", "A-1" }, GridCodes(grid));
        Assert.Equal(1, grid.SelectedRows.Cast<DataGridViewRow>().Single().Index);
        Assert.Equal("B-2 Polo", box.SelectedItem.ToString());
        // The box's own item list is reordered to match the grid.
        Assert.Equal(GridCodes(grid), box.Items.Cast<MaColoredArticle>().Select(a => a.Code));

        ClickHeader(grid, "Article.Name");
        Assert.Equal(new[] { "A-1", "B-2", "C-3" }, GridCodes(grid));
        ClickHeader(grid, "Article.Name");
        // The third click restores fill order, B-2, A-1, C-3, and clears the sort glyph.
        Assert.Equal(new[] { "B-2", "A-1", "C-3" }, GridCodes(grid));
        Assert.Equal(SortOrder.None, grid.Columns["Article.Name"].HeaderCell.SortGlyphDirection);
        Assert.Equal("B-2 Polo", box.SelectedItem.ToString());
    }

    [Fact]
    public void ReturnKeepsTheHighlightedItemAndEscapePutsBackTheOldOne() {
        JalrodorComboBox box = Ui.FilledBox();
        DataGridView grid = Ui.Grid(box);
        Form popup = Ui.DropDown(box);
        ClickHeader(grid, "Article.Name");

        // In name order Aran, Polo, Tee, two Downs reach Tee. The box follows the highlight at
        // once, before any confirmation.
        Ui.Key(grid, Keys.Down);
        Ui.Key(grid, Keys.Down);
        Assert.Equal("A-1 Tee", box.SelectedItem.ToString());
        Ui.Key(grid, Keys.Up);
        Ui.Key(grid, Keys.Return);
        Assert.Equal("B-2 Polo", box.SelectedItem.ToString());
        Assert.False(popup.Visible);

        Ui.DropDown(box);
        Ui.Key(grid, Keys.Down);
        Assert.Equal("A-1 Tee", box.SelectedItem.ToString());
        // Escape discards the Down move and restores Polo, the item that was selected when the
        // popup opened.
        Ui.Key(grid, Keys.Escape);
        Assert.Equal("B-2 Polo", box.SelectedItem.ToString());
        Assert.False(popup.Visible);

        box.Clear();
        Ui.DropDown(box);
        // With no rows, Return leaves nothing selected and still hides the popup.
        Ui.Key(grid, Keys.Return);
        Assert.Equal(-1, box.SelectedIndex);
        Assert.False(popup.Visible);
    }

    [Fact]
    public void ThePopupsCollectionIsSubscribedWhileThePopupLives() {
        JalrodorComboBox box = Ui.FilledBox();
        Form popup = Ui.Popup(box);
        // Read by reflection because the popup does not expose the collection.
        object collection = Ui.Get(popup, "_collection");
        System.Collections.IList subscribers = (System.Collections.IList)Ui.Get(ClientXmlHandler.Instance, "_subscribers");
        Assert.Contains(collection, subscribers.Cast<object>());

        // Disposing the popup must remove its collection from the process-wide handler.
        popup.Dispose();

        Assert.DoesNotContain(collection, subscribers.Cast<object>());
    }

    [Fact]
    public void KeysAndTheWheelStepThroughTheClosedBox() {
        JalrodorComboBox box = Ui.FilledBox();
        Ui.DropDown(box);
        Ui.ClickRow(Ui.Grid(box), 1);

        // Picked A-1 is index 1, so Down moves to C-3 at index 2 and Up moves back.
        Ui.Key(box, Keys.Down);
        Assert.Equal("C-3 Aran", box.SelectedItem.ToString());
        Ui.Key(box, Keys.Up);
        Assert.Equal("A-1 Tee", box.SelectedItem.ToString());
        // A positive wheel delta steps toward the first item, to B-2 at index 0, and a negative
        // delta steps back toward the end.
        Ui.Call(box, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
        Assert.Equal("B-2 Polo", box.SelectedItem.ToString());
        Ui.Call(box, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
        Assert.Equal("A-1 Tee", box.SelectedItem.ToString());
    }

    [Fact]
    public void APickRaisesSelectedIndexChangedAndSelectedValueChanged() {
        JalrodorComboBox box = Ui.FilledBox();
        int indexChanges = 0, valueChanges = 0;
        box.SelectedIndexChanged += delegate { indexChanges++; };
        box.SelectedValueChanged += delegate { valueChanges++; };
        Ui.DropDown(box);

        Ui.ClickRow(Ui.Grid(box), 2);

        // Only requires each event at least once, not an exact count.
        Assert.True(indexChanges > 0);
        Assert.True(valueChanges > 0);
    }

    [Fact]
    public void ThePopupResizesOnlyFromTheLowerLeftCornerWhenThatIsItsCorner() {
        JalrodorComboBox box = Ui.FilledBox(new Point(Screen.PrimaryScreen.Bounds.Width - 100, 10));
        Form popup = Ui.DropDown(box);
        // A box at the right edge near the top gives a popup pushed left but still below the box,
        // so the resize corner is lower left.
        Assert.Equal(JalrodorComboBox.ResizePoint.Left | JalrodorComboBox.ResizePoint.Lower, box.ResizePointLocation);
        int left = popup.Location.X, bottom = popup.Location.Y + popup.ClientRectangle.Height;

        Assert.NotEqual(IntPtr.Zero, HitTest(popup, left + 2, bottom - 2));
        // Halfway up the left edge is outside the corner area, so the hit test returns zero there.
        Assert.Equal(IntPtr.Zero, HitTest(popup, left + 2, bottom - popup.ClientRectangle.Height / 2));
    }

    static IntPtr HitTest(Form popup, int x, int y) {
        // WM_NCHITTEST packs screen coordinates into lParam with y in the high word and x in the
        // low word.
        object[] message = { Message.Create(popup.Handle, 0x0084 /* WM_NCHITTEST */, IntPtr.Zero, (IntPtr)(y << 16 | x)) };
        Ui.Call(popup, "WndProc", message);
        // WndProc takes the message by reference. Invoke writes the changed struct back into the
        // argument array, so Result is read from that array.
        return ((Message)message[0]).Result;
    }

    [Fact]
    public void AddValueSelectsASharedValueAndBlanksTheBoxForDifferingOnes() {
        JalrodorComboBox box = Ui.FilledBox();
        MaBase polo = (MaBase)box.Items[0], tee = (MaBase)box.Items[1];

        box.AddValue(polo);
        // Adding the same item twice still counts as one shared value, which becomes the
        // selection.
        box.AddValue(polo);
        Assert.Same(polo, box.SelectedItem);

        box.AddValue(tee);
        Assert.Equal(-1, box.SelectedIndex);
        box.AddValue(polo);
        // Once the values differ, the box stays blank, even when a value already added comes back.
        Assert.Equal(-1, box.SelectedIndex);
    }

    [Fact]
    public void ClearEmptiesTheBoxAndThePopupCollection() {
        JalrodorComboBox box = Ui.FilledBox();

        box.Clear();

        Assert.Empty(box.Items);
        Assert.Equal(0, Ui.Grid(box).RowCount);
        Assert.Empty((System.Collections.IEnumerable)Ui.Get(Ui.Popup(box), "_collection"));
    }

    [Fact]
    public void TheClosedBoxDrawsTheSelectedItemsTextOrNothing() {
        JalrodorComboBox box = Ui.FilledBox();
        box.SelectedIndex = 2;

        // With index -1 the handler must draw nothing, so the bitmap stays plain white like
        // Render(null).
        Assert.Equal(Render(null), Render(e => Ui.Call(box, "OnDrawItem", e), box.Font, -1));
        // The selected item is drawn as its ToString text in black at the top-left, pixel for
        // pixel the same as a plain DrawString.
        Assert.Equal(Render(g => g.DrawString("C-3 Aran", box.Font, Brushes.Black, 0, 0)),
            Render(e => Ui.Call(box, "OnDrawItem", e), box.Font, box.SelectedIndex));
    }

    static Color[] Render(Action<Graphics> draw) {
        using (Bitmap bitmap = new Bitmap(120, 20)) {
            using (Graphics g = Graphics.FromImage(bitmap)) {
                g.Clear(Color.White);
                if (draw != null) draw(g);
            }
            // Reads pixels row by row. For example, i = 125 in a 120-wide bitmap is x 5, y 1.
            return Enumerable.Range(0, bitmap.Width * bitmap.Height).Select(i => bitmap.GetPixel(i % bitmap.Width, i / bitmap.Width)).ToArray();
        }
    }

    static Color[] Render(Action<DrawItemEventArgs> drawItem, Font font, int index) {
        // The 120 by 20 bounds match the bitmap, so both Render overloads compare the same area.
        return Render(g => drawItem(new DrawItemEventArgs(g, font, new Rectangle(0, 0, 120, 20), index,
            DrawItemState.None, Color.Black, Color.White)));
    }

    [Fact]
    public void ThePopupHidesAndFocusesTheBoxWhenItLosesFocus() {
        JalrodorComboBox box = Ui.FilledBox();
        Form popup = Ui.DropDown(box);

        // Deactivation is simulated by calling the handler directly, since no other window takes
        // focus in the test.
        Ui.Call(popup, "OnDeactivate", EventArgs.Empty);

        Assert.False(popup.Visible);
        Assert.True(box.Focused);
    }

    [Fact]
    public void DroppingDownOrScrollingBeforeFillWithValuesThrows() {
        JalrodorComboBox box = new JalrodorComboBox();
        // The form is shown so the box has a handle, and only the missing FillWithValues call is
        // left to cause the throw.
        new Form { Controls = { box } }.Show();

        Assert.Equal("_objectType", Assert.Throws<ArgumentNullException>(() => Ui.Call(box, "OnDropDown", EventArgs.Empty)).ParamName);
        Assert.Equal("_objectType", Assert.Throws<ArgumentNullException>(() => Ui.Call(box, "OnMouseWheel",
            new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120))).ParamName);
    }

    [Fact]
    public void APopupThatCannotBeBuiltIsLoggedAndReportedInAnAbortRetryIgnoreBox() {
        var buttons = new System.Collections.Generic.List<string[]>();
        Timer timer = new Timer { Interval = 100 };
        timer.Tick += delegate {
            // Polls every 100 ms for the topmost visible modal form, which is the message box
            // while one is open.
            Form messageBox = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (messageBox != null) {
                // Button texts are sorted so the check does not depend on their layout order.
                buttons.Add(messageBox.Controls.OfType<Button>().Select(b => b.Text).OrderBy(t => t).ToArray());
                // Retry builds the popup again, which fails again; Ignore leaves the box without one.
                messageBox.DialogResult = buttons.Count == 1 ? DialogResult.Retry : DialogResult.Ignore;
            }
        };
        StringWriter error = new StringWriter();
        TextWriter standardError = Console.Error;
        // Standard error is captured because the failure is logged there with its stack trace.
        Console.SetError(error);
        try {
            timer.Start();
            // The items are no MaArticle, so the popup's constructor fails on them.
            JalrodorComboBox box = new JalrodorComboBox();
            // Neither call may let the exception escape. It is reported through the message box
            // instead.
            Assert.Null(Record.Exception(() => box.FillWithValues(new object[] { Ui.Article("Polo", "B-2") }, typeof(MaArticle))));
            Assert.Null(Record.Exception(() => Ui.Call(box, "OnDropDown", EventArgs.Empty)));
        }
        finally {
            timer.Dispose();
            // Restores the real error stream even when an assertion fails, so later tests write to
            // it again.
            Console.SetError(standardError);
        }

        Assert.Contains("InvalidCastException", error.ToString());
        Assert.Contains("JalrodorComboBoxPopup", error.ToString());
        // Three boxes in all across the fill and the drop-down. After the first answer, Retry,
        // every later box is answered Ignore.
        Assert.Equal(3, buttons.Count);
        Assert.All(buttons, b => Assert.Equal(new[] { "Abort", "Ignore", "Retry" }, b));
    }
}
