namespace Lanlara.Xml
{
    /// <summary>
    /// IMultiNodeValidation.
    /// </summary>
    public interface IMultiNodeValidation
    {
        #region Public Methods and Operators

        /// <summary>
        /// Validates the node.
        /// </summary>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        bool ValidateNode();

        #endregion
    }
}
