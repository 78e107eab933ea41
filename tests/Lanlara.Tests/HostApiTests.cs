/*
 * Tests of the host automation API: the settings kept in one file at Settings.SettingsPath and
 * read and written through the static Settings class, and a default plug-in that adds a menu item
 * and a toolbar button to the application window. Because every test works on that one shared
 * file, each test instance moves any existing file aside before the test and moves it back
 * afterwards. Each test therefore starts with no settings file, and the file that was there before
 * is left as it was.
 */
using System;
using System.IO;
using Lanlara.Xml;
using Xunit;

namespace Lanlara.Tests
{
    using System.Windows.Forms;
    using System.Xml;
    using Lanlara.ConfigMaster.Automation;

    /// <summary>
    /// The host API (Lanlara.ConfigMaster.Automation) as plug-ins and servers use it.
    /// </summary>
    public class HostApiTests : IDisposable
    {
        /// <summary>
        /// Path.GetTempFileName creates an empty file with a unique name; only the name is used, as
        /// the place to park the real settings file during a test.
        /// </summary>
        private readonly string saved = Path.GetTempFileName();

        public HostApiTests()
        {
            // The empty temp file is deleted first because File.Move fails when its destination
            // already exists; when there is no settings file, nothing is parked and Dispose has
            // nothing to restore.
            File.Delete(saved);
            if (File.Exists(Settings.SettingsPath))
                File.Move(Settings.SettingsPath, saved);
        }

        public void Dispose()
        {
            // The test's own settings file is removed in every case, and then the parked file, if
            // there is one, goes back in its place.
            File.Delete(Settings.SettingsPath);
            if (File.Exists(saved))
                File.Move(saved, Settings.SettingsPath);
        }

        [Fact]
        public void SettingsRoundTripThroughTheFile()
        {
            File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>File</Storage><RecentDSN>DSN=Lanlara;</RecentDSN><UseBigIcons>True</UseBigIcons></Settings>");
            Assert.Equal(Settings.StorageType.File, Settings.Storage);
            Assert.Equal(Settings.StorageType.Disk, Settings.Storage);
            Assert.Equal("DSN=Lanlara;", Settings.RecentDSN);
            Assert.True(Settings.UseBigIcons);
            Assert.Null(Settings.GetPlugInSettings("TestPlugIn").Node);

            // The same plug-in is stored twice, so its node must be replaced rather than added:
            // afterwards the file holds one TestPlugIn element, with the second port, 8687.
            foreach (string port in new[] { "8686", "8687" })
            {
                XmlDocument doc = new XmlDocument();
                Settings.PlugInSetting setting = new Settings.PlugInSetting("TestPlugIn") { Node = doc.CreateElement("TestPlugIn") };
                setting.Node.AppendChild(doc.CreateElement("Port")).InnerText = port;
                Settings.SetPlugInSettings(setting);
            }

            XmlDocument file = new XmlDocument();
            file.Load(Settings.SettingsPath);
            Assert.Equal("8687", file.SelectSingleNode("Settings/PlugIn/TestPlugIn/Port").InnerText);
            Assert.Single(file.SelectNodes("Settings/PlugIn/TestPlugIn"));
            Assert.Equal("8687", Settings.GetPlugInSettings("TestPlugIn").Node["Port"].InnerText);
            // Writing plug-in settings rewrites the file but keeps the settings already read from
            // it, such as Storage.
            Assert.Equal(Settings.StorageType.File, Settings.Storage);
        }

        private class TestPlugin : CMDefaultPlugin
        {
            /// <summary>
            /// Counts OnCMPluginCall invocations; the toolbar button and the menu item both lead
            /// here.
            /// </summary>
            public int Calls;

            protected override CMPluginDefaultConfiguration GetConfiguration(out System.Reflection.Assembly resourceContainer)
            {
                // No assembly is given as a source of resources.
                resourceContainer = null;
                return new CMPluginDefaultConfiguration { PluginName = "Test", MenuItemName = "TestItem", MenuItemCaption = "Test", ToolbarItemName = "testButton", ToolbarItemTooltip = "Test" };
            }

            protected override void OnCMPluginCall(object sender)
            {
                Calls++;
            }
        }

        [Fact]
        public void DefaultPluginAddsItsMenuItemAndButtonAndRemovesThemOnUnload()
        {
            Lanlara.ConfigMaster.Automation.Application application = new Lanlara.ConfigMaster.Automation.Application(null, null);
            Window window = application.Window;
            // The window's own menu ends with Help; its toolbar has three buttons, a separator and two more.

            TestPlugin plugin = new TestPlugin();
            ((IPlugin)plugin).Application = application;
            // The plug-in's item goes just before the last menu item, Help, and its button goes at
            // index 3, right after the window's first three buttons.
            Assert.Equal("TestItem", window.MainMenu.Items[window.MainMenu.Items.Count - 2].Name);
            Assert.Equal("testButton", window.ToolBar.Items[3].Name);
            window.ToolBar.Items[3].PerformClick();
            ((ToolStripMenuItem)window.MainMenu.Items[window.MainMenu.Items.Count - 2]).PerformClick();
            // One click on the button and one on the menu item give two calls.
            Assert.Equal(2, plugin.Calls);

            ((IPlugin)plugin).Unload();
            // Unloading takes both out again, which leaves the window's own five menu items and
            // six toolbar items.
            Assert.Equal(5, window.MainMenu.Items.Count);
            Assert.Equal(6, window.ToolBar.Items.Count);
        }
    }
}
