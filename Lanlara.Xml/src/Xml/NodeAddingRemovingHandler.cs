namespace Lanlara.Xml
{
    /// <summary>
    /// NodeAddingRemovingHandler.
    /// </summary>
    public delegate void NodeAddingRemovingHandler(NodeAddingRemovingHandlerArgs args);
}
