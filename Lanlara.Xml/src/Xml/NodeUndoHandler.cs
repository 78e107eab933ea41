namespace Lanlara.Xml
{
    /// <summary>
    /// NodeUndoHandler.
    /// </summary>
    /// <param name="node">
    /// The node.
    /// </param>
    public delegate void NodeUndoHandler(XmlNodeCM node);
}
