namespace ClientServerCommon.DatabaseObjects {
    /// <summary>
    /// An article in one colour, under its own article number (Code).
    /// </summary>
    public class MaColoredArticle : MaBase {
        public MaArticle Article { get; set; }
        public string Code { get; set; }
        public MaColor Color { get; set; }

        /// <summary>
        /// The item itself, for the popup's hidden object column.
        /// </summary>
        public MaColoredArticle Object {
            get { return this; }
        }

        public MaGoodsType GoodsType {
            get { return Article.GoodsType; }
        }

        /// <summary>
        /// The text that the closed box draws: article number and name.
        /// </summary>
        public override string ToString() {
            return Code + " " + Article.Name;
        }
    }
}
