namespace Lanlara.Xml
{
    /// <summary>
    /// NodeAdd/Remove event handler.
    /// </summary>
    /// <param name="reference">
    /// The reference.
    /// </param>
    /// <param name="anchor">
    /// The anchor.
    /// </param>
    public delegate void ReferenceAddRemoveHandler(XmlNodeCM reference, CAnchor anchor);
}
