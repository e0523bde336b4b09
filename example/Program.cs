/*
 * Opens a window holding one JalrodorComboBox, fills it with five coloured articles and prints
 * every selection change to standard output until the window closes. The box must be filled before
 * the message loop starts.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using ClientServerCommon.DatabaseObjects;
using CustomControls;

namespace Example {
    /// <summary>
    /// Shows one JalrodorComboBox filled with a few coloured articles and writes each selection
    /// change to standard output.
    /// </summary>
    static class Program {
        /// <summary>
        /// Builds the full object graph each item needs, so that the article name, goods type and
        /// colour are all set rather than null.
        /// </summary>
        static MaColoredArticle Item(string name, string code, string color, string goodsType) {
            return new MaColoredArticle {
                Article = new MaArticle { Name = name, GoodsType = new MaGoodsType { Name = goodsType } },
                Code = code,
                Color = new MaColor { Name = color }
            };
        }

        /// <summary>
        /// Windows Forms needs a single-threaded apartment on the UI thread.
        /// </summary>
        [STAThread]
        static void Main() {
            // Must run before the first control is created, or that control keeps the classic
            // look.
            Application.EnableVisualStyles();

            Form form = new Form { Text = "JalrodorComboBox example", ClientSize = new Size(400, 120) };
            JalrodorComboBox box = new JalrodorComboBox { Location = new Point(20, 20), Width = 360 };
            form.Controls.Add(box);

            // The type argument names the item type that the box's popup works with. Here it
            // matches the items given.
            box.FillWithValues(new object[] {
                Item("Polo shirt", "B-2", "Blue", "Shirts"),
                Item("Tee", "A-1", "White", "Shirts"),
                Item("Aran jumper", "C-3", "Cream", "Knitwear"),
                Item("Chinos", "D-4", "Sand", "Trousers"),
                Item("Beanie", "E-5", "Red", "Accessories")
            }, typeof(MaColoredArticle));

            box.SelectedIndexChanged += delegate {
                // A cleared or blanked selection has no item, so it prints "(none)" instead of
                // calling ToString on null.
                Console.WriteLine("Selected: " + (box.SelectedItem == null ? "(none)" : box.SelectedItem.ToString()));
            };

            Application.Run(form);
        }
    }
}
