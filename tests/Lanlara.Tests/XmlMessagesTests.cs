/*
 * Tests the static Messages store, which is shared by every test in the run. Texts are loaded from
 * a folder, a reader or a file, and after Language is set they are looked up by key. An unknown
 * key comes back as itself, and format arguments fill the text's placeholders. Each test calls
 * Messages.Get first so the shipped messages are loaded before the test's own. The last test adds
 * a user through ConfigManagerSecurity and reads the audit row back from the security file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using System.Xml;
using Lanlara.ConfigMaster;
using Lanlara.ConfigMaster.Automation;
using Lanlara.Xml;
using Xunit;

namespace Lanlara.Tests
{
    public class XmlMessagesTests
    {
        [Fact]
        public void GetReturnsTextOfLoadedFileAndKeyForUnknown()
        {
            // A new folder for each run, so no file from an earlier run is loaded with this one.
            string folder = Path.Combine(Path.GetTempPath(), "messages_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, "MessagesTest.xml"),
                "<Messages><English language=\"en\"><TestGreeting>Hello, {0}</TestGreeting></English></Messages>");
            // the shipped messages loaded first, as in the programs (a file loaded before them stops their loading)
            Messages.Get("TXTFilter");
            Messages.LoadFromFolder(folder, false);
            Messages.Language = "en";
            // Without arguments the stored text comes back as it is, placeholder included; with
            // "world" the {0} is filled, giving "Hello, world".
            Assert.Equal("Hello, {0}", Messages.Get("TestGreeting"));
            Assert.Equal("Hello, world", Messages.Get("TestGreeting", "world"));
            Assert.Equal("NoSuchMessageKey", Messages.Get("NoSuchMessageKey"));
        }

        [Fact]
        public void LanguageAfterACommentIsLoaded()
        {
            Messages.Get("TXTFilter");
            // A comment node comes before the English element, and the language element after it
            // must still be read.
            Messages.Load(new StringReader("<Messages><!-- first --><English language=\"en\"><TestAfterComment>After</TestAfterComment></English></Messages>"), false);
            Messages.Language = "en";
            Assert.Equal("After", Messages.Get("TestAfterComment"));
        }

        [Fact]
        public void DynamicAssemblyLoadedAfterMessagesDoesNotBreakThem()
        {
            Messages.Get("AnyKey");
            // A dynamic assembly is created after Messages is in use, and the next lookup must
            // still answer, here with the key itself since AnyKey has no text.
            AssemblyBuilder.DefineDynamicAssembly(new AssemblyName("MessagesTestDynamic"), AssemblyBuilderAccess.Run);
            Assert.Equal("AnyKey", Messages.Get("AnyKey"));
        }

        [Fact]
        public void FileSavedUnderANewNameHoldsTheMessagesOfTheOriginal()
        {
            string folder = Path.Combine(Path.GetTempPath(), "messages_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string original = Path.Combine(folder, "MessagesOriginal.xml");
            string copy = Path.Combine(folder, "MessagesCopy.xml");
            File.WriteAllText(original, "<Messages><English language=\"en\"><TestSavedCopy>Copied</TestSavedCopy></English></Messages>");
            try
            {
                Messages.Get("TXTFilter");
                Messages.LoadFromFile(original, false);
                // The copy is written under a new path, with the original's path also passed, and
                // it must contain the element that was read from the original.
                Messages.SaveToFile(copy, original);
                Assert.Contains("<TestSavedCopy>Copied</TestSavedCopy>", File.ReadAllText(copy));
            }
            finally
            {
                // The loaded key is cleared from the shared store and the folder deleted, even
                // when an assertion failed.
                Messages.Clear("TestSavedCopy");
                Directory.Delete(folder, true);
            }
        }

        /// <summary>
        /// The security in file mode, as ConfigManagerSecurityTests loads it behind the signature check, and the
        /// language Program.Start selects; the row AddUser writes is read back from the users' file.
        /// </summary>
        [Fact]
        public void AuditRowOfAddedUserNamesTheUser()
        {
            string securityFile = Util.GetProgramFolder() + "ConfigManagerSecurity.xml";
            // The file is removed first so the security starts with no users' file, and it is
            // removed again in finally.
            File.Delete(securityFile);
            try
            {
                ConfigManagerSecurity security = ConfigManagerSecurityTests.LoadSecurity(null);
                security.LoggingNeeded = true;
                Messages.Language = Settings.Language;

                security.AddUser("olga");
                XmlDocument users = new XmlDocument();
                users.Load(securityFile);
                // The first LogText element of the written file must contain the added user's
                // name.
                Assert.Contains("olga", users.GetElementsByTagName("LogText")[0].InnerText);
            }
            finally
            {
                File.Delete(securityFile);
            }
        }
    }
}
