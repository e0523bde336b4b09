using System;
using System.Drawing;
using System.Reflection;
using System.Windows.Forms;
using ClientServerCommon.DatabaseObjects;
using CustomControls;

/// <summary>
/// Builds a shown form with a filled box, and reaches the box's and the popup's own handlers,
/// which are not public, by name.
/// </summary>
static class Ui {
    const BindingFlags Instance = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;

    public static MaColoredArticle Article(string name, string code, string color = "Blue", string goodsType = "Shirts") {
        return new MaColoredArticle {
            Article = new MaArticle { Name = name, GoodsType = new MaGoodsType { Name = goodsType } },
            Code = code,
            Color = new MaColor { Name = color }
        };
    }

    /// <summary>
    /// A shown form at <paramref name="location"/> holding a box filled with Polo/B-2, Tee/A-1
    /// and Aran/C-3.
    /// </summary>
    public static JalrodorComboBox FilledBox(Point location = default(Point)) {
        Form form = new Form { StartPosition = FormStartPosition.Manual, Location = location };
        JalrodorComboBox box = new JalrodorComboBox();
        form.Controls.Add(box);
        form.Show();
        box.FillWithValues(new object[] { Article("Polo", "B-2"), Article("Tee", "A-1", "Red"), Article("Aran", "C-3", "Cream", "Knitwear") },
            typeof(MaColoredArticle));
        return box;
    }

    public static object Get(object target, string field) {
        for (Type t = target.GetType(); t != null; t = t.BaseType) {
            FieldInfo f = t.GetField(field, Instance);
            if (f != null) return f.GetValue(target);
        }
        throw new MissingFieldException(target.GetType().Name, field);
    }

    public static object Call(object target, string method, params object[] args) {
        for (Type t = target.GetType(); t != null; t = t.BaseType) {
            MethodInfo m = t.GetMethod(method, Instance | BindingFlags.DeclaredOnly);
            if (m != null) {
                try {
                    return m.Invoke(target, args);
                }
                catch (TargetInvocationException ex) {
                    throw ex.InnerException;
                }
            }
        }
        throw new MissingMethodException(target.GetType().Name, method);
    }

    public static Form Popup(JalrodorComboBox box) {
        return (Form)Get(box, "_comboPopup");
    }

    public static DataGridView Grid(JalrodorComboBox box) {
        return (DataGridView)Get(box, "_dataGridView");
    }

    /// <summary>
    /// Shows the popup as the arrow does, and activates it as a window manager would.
    /// </summary>
    public static Form DropDown(JalrodorComboBox box) {
        Call(box, "OnDropDown", EventArgs.Empty);
        Form popup = Popup(box);
        Call(popup, "OnActivated", EventArgs.Empty);
        return popup;
    }

    /// <summary>
    /// A left click at a point of the control: down, up, click, as the message loop sends them.
    /// </summary>
    public static void Click(Control control, Point point) {
        MouseEventArgs e = new MouseEventArgs(MouseButtons.Left, 1, point.X, point.Y, 0);
        Call(control, "OnMouseDown", e);
        Call(control, "OnMouseUp", e);
        Call(control, "OnMouseClick", e);
    }

    public static void ClickRow(DataGridView grid, int row) {
        Rectangle r = grid.GetRowDisplayRectangle(row, false);
        Click(grid, new Point(r.X + 5, r.Y + 5));
    }

    /// <summary>
    /// A key press as the message loop hands it on: preview and pre-processing first, then the
    /// control's own WndProc unless that processed it.
    /// </summary>
    public static void Key(Control control, Keys key) {
        Message m = Message.Create(control.Handle, 0x100 /* WM_KEYDOWN */, (IntPtr)key, IntPtr.Zero);
        if (control.PreProcessControlMessage(ref m) != PreProcessControlState.MessageProcessed) {
            Call(control, "WndProc", m);
        }
    }
}
