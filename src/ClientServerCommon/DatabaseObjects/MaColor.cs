/*
 * A colour record, holding only a name, under MaBase.
 */
namespace ClientServerCommon.DatabaseObjects {
    public class MaColor : MaBase {
        public string Name { get; set; }
    }
}
