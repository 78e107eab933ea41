namespace Lanlara.Xml
{
    /// <summary>
    /// NodeChangingHandler.
    /// </summary>
    public delegate void NodeChangingHandler(NodeChangingHandlerArgs args);
}
