namespace Lanlara.Xml
{
    /// <summary>
    /// NodeFreePartialLoadedHandler.
    /// </summary>
    /// <param name="node">
    /// The node.
    /// </param>
    public delegate void NodeFreePartialLoadedHandler(XmlNodeCM node);
}
