using System;
using System.IO;
using System.Text;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// 015, the Unipos Customization plug-in (Lanlara.BelveLix.dll), reached as the program reaches it:
    /// its converter and editors by the "dll#type" of the schema, its publishers by the schema's
    /// Lanlara:Publisher, the plug-in itself as the host loads it beside the exe.
    /// </summary>
    public class BelveLixPluginTests
    {
        private const string PluginDll = "Lanlara.BelveLix.dll";

        private static CustomValueConverter Converter(string language)
        {
            var factory = new CustomValueConverterFactory(PluginDll + "#Lanlara.BelveLix.CodepageConverter", language, null, null);
            var converter = factory.CreateConverter(null);
            factory.InitConverter(converter, null, null);
            return converter;
        }

        [Fact]
        public void CodepageConverterKeepsTheValueAndPublishesNationalLettersInTheirCp1251Slots()
        {
            CustomValueConverter mongolian = Converter("mn");
            Assert.NotNull(mongolian);
            // the value is edited and stored as it is, both ways
            Assert.Equal("Өргөө", mongolian.ConvertValueToRepresentation("Өргөө"));
            Assert.Equal("Өргөө", mongolian.ConvertRepresentationToValue("Өргөө"));
            // published: Ө and ө take the slots of ѕ and ї, the Cyrillic letters keep their own
            Assert.Equal(HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes("ѕргїї")), mongolian.ConvertValueToPublishing("Өргөө"));
            // another language maps other letters; an unknown one only encodes
            Assert.Equal(HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes("Ab")), Converter("xx").ConvertValueToPublishing("Ab"));
        }
    }
}
