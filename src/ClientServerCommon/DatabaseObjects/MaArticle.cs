/*
 * A named article record that points to its goods type.
 */
namespace ClientServerCommon.DatabaseObjects {
    public class MaArticle : MaBase {
        public string Name { get; set; }
        public MaGoodsType GoodsType { get; set; }
    }
}
