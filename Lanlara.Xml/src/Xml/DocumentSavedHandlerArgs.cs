namespace Lanlara.Xml
{
    /// <summary>
    /// DocumentSavedHandler.
    /// </summary>
    public delegate void DocumentSavedHandler(DocumentSavedHandlerArgs args);
}
