namespace Lanlara.Xml
{
    #region Usings


    #endregion

    /// <summary>
    /// DocumentClosingHandler.
    /// </summary>
    public delegate void DocumentClosingHandler(DocumentClosingHandlerArgs args);
}
