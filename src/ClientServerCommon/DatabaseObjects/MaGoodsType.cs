/*
 * A named goods type record that articles refer to.
 */
namespace ClientServerCommon.DatabaseObjects {
    public class MaGoodsType : MaBase {
        public string Name { get; set; }
    }
}
