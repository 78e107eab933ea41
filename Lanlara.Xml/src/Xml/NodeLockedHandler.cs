namespace Lanlara.Xml
{
    /// <summary>
    /// NodeLockedHandler.
    /// </summary>
    /// <param name="node">
    /// The node.
    /// </param>
    public delegate void NodeLockedHandler(XmlNodeCM node);
}
