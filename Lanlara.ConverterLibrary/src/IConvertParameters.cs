/*
 * Parameter sets create their own converter action through GetAction.
 */
namespace Lanlara.ConverterLibrary
{
    public interface IConvertParameters
    {
        ConvertAction GetAction();
    }
}
