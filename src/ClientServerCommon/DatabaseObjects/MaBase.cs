namespace ClientServerCommon.DatabaseObjects {
    /// <summary>
    /// Base class of the database objects that a JalrodorComboBox lists.
    /// </summary>
    public abstract class MaBase {
    }
}
