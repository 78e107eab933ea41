namespace Lanlara.Xml
{
    /// <summary>
    /// NodePartialLoadedHandler.
    /// </summary>
    /// <param name="node">
    /// The node.
    /// </param>
    /// <param name="oldNode">
    /// The old node.
    /// </param>
    public delegate void NodePartialLoadedHandler(XmlNodeCM node, XmlNodeCM oldNode);
}
