/*
 * Declares the callback signature that reports a change of a type's modified flag.
 */
namespace Lanlara.XmlTree
{
    public delegate void ModifiedStatusChangedHandler(bool modified);
}
