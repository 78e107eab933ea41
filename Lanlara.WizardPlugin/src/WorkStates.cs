namespace Lanlara.WizardPlugin
{
    /// <summary>
    /// User levels passed to XmlWithSchemaDocument.VisibleForUser: Undefined is the level of a
    /// view no level was set for (the tree's UserLevel starts at it).
    /// </summary>
    internal static class WorkStates
    {
        public const int Undefined = 0;
    }
}
