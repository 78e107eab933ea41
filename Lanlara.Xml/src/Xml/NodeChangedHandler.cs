namespace Lanlara.Xml
{
    /// <summary>
    /// NodeChangedHandler.
    /// </summary>
    /// <param name="node">
    /// The node.
    /// </param>
    public delegate void NodeChangedHandler(XmlNodeCM node);
}
