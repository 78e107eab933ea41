namespace Lanlara.Xml
{
    /// <summary>
    /// Node add/remove event handler.
    /// </summary>
    /// <param name="parentNode">
    /// Parent node.
    /// </param>
    /// <param name="node">
    /// Changing node.
    /// </param>
    public delegate void NodeAddRemoveHandler(XmlNodeCM parentNode, XmlNodeCM node);
}
