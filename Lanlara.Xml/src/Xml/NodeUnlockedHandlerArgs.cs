namespace Lanlara.Xml
{
    /// <summary>
    /// NodeUnlockedHandler.
    /// </summary>
    public delegate void NodeUnlockedHandler(NodeUnlockedHandlerArgs args);
}
