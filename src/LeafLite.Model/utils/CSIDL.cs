namespace LeafLite.Model.utils
{
    /// <summary>
    /// Windows special-folder ids.
    /// </summary>
    public enum CSIDL
    {
        PERSONAL = 0x0005
    }
}
