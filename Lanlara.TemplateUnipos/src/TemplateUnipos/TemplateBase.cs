/*
 * Declares the abstract template contract: parse text, give template text, and produce a result
 * through ref.
 */
namespace Lanlara.TemplateUnipos
{
    public abstract class TemplateBase
    {
        #region abstract methods

        protected abstract bool Parse(string text);
        public abstract string GetTemplateText();
        public abstract bool GetText(ref string result);
        #endregion
    }
}
