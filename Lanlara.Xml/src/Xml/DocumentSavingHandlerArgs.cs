namespace Lanlara.Xml
{
    /// <summary>
    /// DocumentSavingHandler.
    /// </summary>
    public delegate void DocumentSavingHandler(DocumentSavingHandlerArgs args);
}
