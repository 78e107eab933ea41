namespace Lanlara.Xml
{
    /// <summary>
    /// ReferenceChangedHandler.
    /// </summary>
    /// <param name="reference">
    /// The reference.
    /// </param>
    /// <param name="newAnchor">
    /// The new anchor.
    /// </param>
    public delegate void ReferenceChangedHandler(XmlNodeCM reference, CAnchor newAnchor);
}
