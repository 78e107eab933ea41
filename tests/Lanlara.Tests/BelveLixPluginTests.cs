using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Schema;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.ConfigMaster.Automation;
using Lanlara.DB;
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
        private static readonly string BinFolder = Path.GetDirectoryName(typeof(BelveLixPluginTests).Assembly.Location);
        private static readonly string DataFolder = Path.GetFullPath(Path.Combine(BinFolder, "..", "..", "Data", "BelveLix"));

        /// <summary>
        /// The program with the sample configuration open (in a folder of its own, read past the
        /// signature check) and the plug-ins found beside it, each given the Application.
        /// </summary>
        private sealed class Host : IDisposable
        {
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "belvelix_" + Guid.NewGuid().ToString("N"));
            public readonly Lanlara.ConfigMaster.Automation.Application App;
            public readonly IPlugin Plugin;

            public Host(string schemaFlags = null, ConfigMaster.ConfigManagerSecurity security = null, DatabaseWrapper db = null)
            {
                Directory.CreateDirectory(Folder);
                string xsd = Path.Combine(Folder, "BelveLix.xsd"), xmlPath = Path.Combine(Folder, "BelveLix.xml");
                string schemaText = File.ReadAllText(Path.Combine(DataFolder, "BelveLix.xsd"));
                if (schemaFlags != null)
                    schemaText = schemaText.Replace("xmlns:Lanlara=\"urn:lanlara:sample\"", "xmlns:Lanlara=\"urn:lanlara:sample\" Lanlara:Flags=\"" + schemaFlags + "\"");
                File.WriteAllText(xsd, schemaText);
                File.Copy(Path.Combine(DataFolder, "BelveLix.xml"), xmlPath);

                App = new Lanlara.ConfigMaster.Automation.Application(security, db);
                XmlSchema schema = XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(xsd);
                XmlDocumentCM xml = new XmlDocumentCM();
                xml.Load(xmlPath);
                App.Document.SchemaPath = xsd;
                App.Document.XmlPath = xmlPath;
                App.Document.Create(xml, schema);

                Plugin = Assembly.LoadFrom(Path.Combine(BinFolder, PluginDll)).GetTypes()
                    .Where(t => typeof(IPlugin).IsAssignableFrom(t) && !t.IsAbstract)
                    .Select(t => (IPlugin)Activator.CreateInstance(t)).Single();
                Plugin.Application = App;
            }

            public XmlNodeCM Record(string dictionary, string identity)
            {
                return App.Document.FindNodeByIdentity(App.Document.GetNode(dictionary), identity);
            }

            public void Dispose()
            {
                Plugin.Unload();
                Directory.Delete(Folder, true);
            }
        }

        private static void WriteZip(string fileName, params Tuple<string, string>[] entries)
        {
            using (var zip = new ZipOutputStream(File.Create(fileName)))
            {
                foreach (var entry in entries)
                {
                    byte[] data = Encoding.ASCII.GetBytes(entry.Item2);
                    zip.PutNextEntry(new ZipEntry(entry.Item1) { Size = data.Length });
                    zip.Write(data, 0, data.Length);
                    zip.CloseEntry();
                }
            }
        }

        private static string Child(XmlNodeCM node, string name)
        {
            return XmlWithSchemaDocument.GetChildByName(node, name).InnerText;
        }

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

        [Fact]
        public void ChosenSoftwareArchiveFillsItsInstallationFromReleaseTxtAndGetsACutCopy()
        {
            using (var host = new Host("StoreFilesOnDisk"))
            {
                string zip = Path.Combine(host.Folder, "soft.zip");
                WriteZip(zip, Tuple.Create("release.txt", "Product: UNIPOS\r\nVersion: 2.1.0\r\nModel: VX520_VX680\r\nMinVersionOS: QT000500\r\nInstallType: full\r\nExcludingComponent: libextra.so\r\n"),
                    Tuple.Create("app.bin", "application"), Tuple.Create("libextra.so", "component"));
                XmlNodeCM installation = host.Record("InstallationPreset", "Soft");

                host.App.Document.SetInnerText(XmlWithSchemaDocument.GetChildByName(installation, "FileName"), zip);

                Assert.Equal(zip, Child(installation, "FileName"));
                Assert.Equal("UNIPOS", Child(installation, "Product"));
                Assert.Equal("2.1.0", Child(installation, "Version"));
                Assert.Equal("VX520;VX680;", Child(installation, "DeviceModels"));
                Assert.Equal("QT000500", Child(installation, "MinVersionOS"));
                Assert.Equal("full", Child(installation, "InstallType"));
                Assert.Equal("", Child(installation, "ExcludingComponentFlag"));

                // the copy without the excluded component, as an installation of its own
                XmlNodeCM cut = host.Record("InstallationPreset", "Soft.cut");
                Assert.NotNull(cut);
                string cutZip = Path.Combine(host.Folder, "soft.cut.zip");
                Assert.Equal(cutZip, Path.GetFullPath(Child(cut, "FileName")));
                Assert.Equal("cut", Child(cut, "ExcludingComponentFlag"));
                Assert.Equal("2.1.0", Child(cut, "Version"));
                using (var archive = new ZipFile(cutZip))
                {
                    Assert.Equal(new[] { "release.txt", "app.bin" }, archive.Cast<ZipEntry>().Select(e => e.Name));
                }
            }
        }
    }
}
