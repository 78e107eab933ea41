namespace Lanlara.Xml
{
    /// <summary>
    /// ReferenceChangingHandler.
    /// </summary>
    public delegate void ReferenceChangingHandler(ReferenceChangingHandlerArgs args);
}
