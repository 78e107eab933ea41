namespace Lanlara.Xml
{
    /// <summary>
    /// NodeUndoingHandler.
    /// </summary>
    public delegate void NodeUndoingHandler(NodeUndoingHandlerArgs args);
}
