namespace Lanlara.WizardPlugin
{
    /// <summary>
    /// What XmlWithSchemaDocument.IsChangeableReference answers: 0 no reference to change, 1 the
    /// element's own AnchorRef (one record, picked from a list), 2 the AnchorRef of a wrapper's
    /// child (a collection of references).
    /// </summary>
    internal static class TypeOfReference
    {
        public const int Changeable = 1;
    }
}
