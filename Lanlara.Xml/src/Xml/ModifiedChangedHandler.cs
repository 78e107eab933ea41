namespace Lanlara.Xml
{
    /// <summary>
    /// The ModifiedChangedHandler.
    /// </summary>
    /// <param name="oldValue">
    /// The old value.
    /// </param>
    /// <param name="newValue">
    /// The new value.
    /// </param>
    public delegate void ModifiedChangedHandler(bool oldValue, bool newValue);
}
