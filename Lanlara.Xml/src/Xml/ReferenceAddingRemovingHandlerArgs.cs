namespace Lanlara.Xml
{
    /// <summary>
    /// NodeAddingRemovingHandler.
    /// </summary>
    public delegate void ReferenceAddingRemovingHandler(ReferenceAddingRemovingHandlerArgs args);
}
