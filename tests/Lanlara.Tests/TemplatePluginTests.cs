using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Design;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using System.Windows.Forms.Design;
using System.Xml;
using Lanlara.ConfigMaster.Automation;
using Lanlara.TemplateUnipos;
using Lanlara.Xml;
using Lanlara.XmlTree;
using PosVisualTools;
using Xunit;

namespace Lanlara.Tests
{
    /// <summary>
    /// The receipt template plug-in as ConfigManager loads it, on the sample template record
    /// read past the signature check, and the printer preview of PosVisualTools it draws with.
    /// </summary>
    public class TemplatePluginTests
    {
        static readonly string DataFolder = Path.Combine(Path.GetDirectoryName(typeof(TemplatePluginTests).Assembly.Location), "..", "..", "Data", "Template");

        static T Field<T>(object o, string name)
        {
            return (T)o.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(o);
        }

        /// <summary>
        /// ConfigManager with the template configuration open (a copy, in a folder of its own,
        /// with the plug-in's condition groups beside the schema) in its main window; the
        /// program's settings file, put back afterwards, says the storage is files.
        /// </summary>
        class Host : IDisposable
        {
            public readonly string Folder = Path.Combine(Path.GetTempPath(), "TemplatePluginTests", Guid.NewGuid().ToString("N"));
            public readonly Lanlara.ConfigMaster.Automation.Application App;
            public readonly XmlNodeCM Receipt;
            readonly string savedSettings = Settings.SettingsPath + ".saved";

            public Host(string conditions = null)
            {
                Directory.CreateDirectory(Folder);
                foreach (string file in Directory.GetFiles(DataFolder))
                    File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)));
                if (conditions != null)
                    File.WriteAllText(Path.Combine(Folder, "TemplateUnipos.xml"), conditions);
                if (File.Exists(Settings.SettingsPath))
                    File.Move(Settings.SettingsPath, savedSettings);
                File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>File</Storage></Settings>");
                MessagesGUI.HideWindow = true;

                App = Lanlara.ConfigMaster.Program.Start();
                XmlDocumentCM xml = new XmlDocumentCM();
                xml.Load(Path.Combine(Folder, "Template.xml"));
                App.Document.SchemaPath = Path.Combine(Folder, "Template.xsd");
                App.Document.XmlPath = Path.Combine(Folder, "Template.xml");
                App.Document.Create(xml, XmlWithSchemaDocument.LoadSchemaWithoutValidateCRC(App.Document.SchemaPath));
                Receipt = App.Document.FindNodeByIdentity(App.Document.GetNode("Templates"), "Receipt");
                ((Form)App.Window.MainWindowInstance).Show();
                App.Window.Refresh();
            }

            /// <summary>
            /// Loads the plug-in as the program does with the DLLs beside it; here the plug-in's
            /// DLL is put beside the configuration.
            /// </summary>
            public void LoadPlugIn()
            {
                string file = Path.Combine(Path.GetDirectoryName(typeof(TemplatePluginTests).Assembly.Location), "Lanlara.TemplateUnipos.dll");
                File.Copy(file, Path.Combine(Folder, Path.GetFileName(file)), true);
                App.LoadPlugins(Folder);
            }

            /// <summary>
            /// Selects the template record in the tree and clicks the plug-in's toolbar button;
            /// user acts in the editor it opens.
            /// </summary>
            public void EditReceipt(Action<FormTemplateCheck> user)
            {
                XmlTree.XmlTree tree = (XmlTree.XmlTree)App.Window.GetControl(XmlTree.XmlTree.TreeName);
                tree.SelectedNode = Find(tree.Nodes);
                Exception failure = null;
                WhenShown<FormTemplateCheck>(form =>
                {
                    try { user(form); }
                    catch (Exception e) { failure = e; form.DialogResult = DialogResult.Cancel; }
                });
                App.Window.ToolBar.Items["buttonTemplateEdit"].PerformClick();
                if (failure != null)
                    throw new Exception("In the editor", failure);
            }

            TreeNode Find(TreeNodeCollection nodes)
            {
                foreach (TreeNode node in nodes)
                {
                    if (node is XmlTreeNode && ((XmlTreeNode)node).XML == Receipt)
                        return node;
                    node.Expand();
                    TreeNode found = Find(node.Nodes);
                    if (found != null)
                        return found;
                }
                return null;
            }

            public string Body
            {
                get { return XmlWithSchemaDocument.GetChildByName(Receipt, "TemplateBody").InnerText; }
                set { XmlWithSchemaDocument.GetChildByName(Receipt, "TemplateBody").InnerText = value; }
            }

            public void Dispose()
            {
                ((Form)App.Window.MainWindowInstance).Dispose();
                MessagesGUI.HideWindow = false;
                File.Delete(Settings.SettingsPath);
                if (File.Exists(savedSettings))
                    File.Move(savedSettings, Settings.SettingsPath);
            }
        }

        /// <summary>
        /// Runs user on the dialog (the one that is, if told) once it is up, from the dialog's own
        /// message loop.
        /// </summary>
        static void WhenShown<T>(Action<T> user, Func<T, bool> which = null) where T : Form
        {
            EventHandler idle = null;
            idle = (s, e) =>
            {
                T form = System.Windows.Forms.Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible && (which == null || which(f)));
                if (form != null)
                {
                    System.Windows.Forms.Application.Idle -= idle;
                    user(form);
                }
            };
            System.Windows.Forms.Application.Idle += idle;
        }

        static void Click(Form form, string button)
        {
            Field<Button>(form, button).PerformClick();
        }

        static void SetRawMode(FormTemplateCheck form, bool raw)
        {
            Field<CheckBox>(form, "advancedModeCheckBox").Checked = raw;
        }

        /// <summary>
        /// The property grid's drop-down editor service: the user's choice is made in the control
        /// it drops down.
        /// </summary>
        class DropDown : IWindowsFormsEditorService, IServiceProvider
        {
            readonly Action<Control> user;
            public DropDown(Action<Control> user) { this.user = user; }
            public object GetService(Type serviceType) { return serviceType == typeof(IWindowsFormsEditorService) ? this : null; }
            public void DropDownControl(Control control) { user(control); }
            public void CloseDropDown() { }
            public DialogResult ShowDialog(Form dialog)
            {
                WhenShown<Form>(form => form.Close(), form => form == dialog);
                return dialog.ShowDialog();
            }
        }

        static GridItem Item(GridItem parent, string name)
        {
            foreach (GridItem item in parent.GridItems)
            {
                if (item.PropertyDescriptor != null && item.PropertyDescriptor.Name == name)
                    return item;
                GridItem found = Item(item, name);
                if (found != null)
                    return found;
            }
            return null;
        }

        // The item of the current line's property in the editor's property grid.
        static GridItem LineItem(FormTemplateCheck form, string name)
        {
            GridItem root = Field<PropertyGrid>(form, "propertyGrid").SelectedGridItem;
            while (root.Parent != null)
                root = root.Parent;
            return Item(root, name);
        }

        /// <summary>
        /// The current line's conditions are edited in the property grid: user acts on the list
        /// the drop-down offers.
        /// </summary>
        static void EditLineConditions(FormTemplateCheck form, Action<CheckedListBox> user)
        {
            PropertyGrid grid = Field<PropertyGrid>(form, "propertyGrid");
            GridItem conditions = LineItem(form, "Conditions");
            UITypeEditor editor = (UITypeEditor)conditions.PropertyDescriptor.GetEditor(typeof(UITypeEditor));
            object value = editor.EditValue((ITypeDescriptorContext)conditions, new DropDown(control =>
                user(control.Controls.OfType<CheckedListBox>().Single())), conditions.Value);
            object old = conditions.Value;
            conditions.PropertyDescriptor.SetValue(((TemplateLine)grid.SelectedObject).LineProperty, value);
            typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(grid, new object[] { new PropertyValueChangedEventArgs(conditions, old) });
        }

        [Fact]
        public void LineWithConditionAddedInTheEditorIsSavedToTheTemplateNode()
        {
            using (Host host = new Host())
            {
                host.LoadPlugIn();
                host.EditReceipt(form =>
                {
                    SetRawMode(form, false);
                    // A new line goes in before the current, first line; the caret is put on it.
                    Click(form, "addLineButton");
                    RichTextBox text = Field<RichTextBox>(form, "templateRichTextBox");
                    text.SelectionStart = text.TextLength;
                    text.SelectionStart = 0;

                    // Its conditions are edited in the property grid: condition 11 is ticked.
                    EditLineConditions(form, list =>
                        list.SetItemChecked(list.Items.Cast<Condition>().ToList().FindIndex(c => c.ID == "11"), true));

                    Click(form, "okButton");
                });
                host.App.UnloadPlugins();

                Assert.Equal("{C+[11]}...\r\n^DW^RECEIPT\r\n{C[25]}{[25]}", host.Body);
                Assert.True(host.App.Document.Modified);
            }
        }

        // The template is opened in the visual mode and closed with OK after user acts.
        static string EditInVisualMode(string body, Action<FormTemplateCheck> user)
        {
            using (Host host = new Host())
            {
                host.Body = body;
                host.LoadPlugIn();
                host.EditReceipt(form =>
                {
                    SetRawMode(form, false);
                    user(form);
                    Click(form, "okButton");
                });
                host.App.UnloadPlugins();
                return host.Body;
            }
        }

        [Fact]
        public void LineWidthWithoutAlignIsKeptBySaving()
        {
            Assert.Equal("^M12^RECEIPT", EditInVisualMode("^M12^RECEIPT", form => { }));
        }

        [Fact]
        public void ConditionStoredAsFalseIsKeptWhenTheLineConditionsAreEdited()
        {
            Assert.Equal("{C-[11]}{C+[25]}RECEIPT", EditInVisualMode("{C-[11]}RECEIPT", form =>
                EditLineConditions(form, list =>
                    list.SetItemChecked(list.Items.Cast<Condition>().ToList().FindIndex(c => c.ID == "25"), true))));
        }

        [Fact]
        public void ConditionValuesEditorOpensFromTheLine()
        {
            // The editor of all condition values is shown from the grid and closed.
            Assert.Equal("^DW^RECEIPT\r\n{C[25]}{[25]}", EditInVisualMode("^DW^RECEIPT\r\n{C[25]}{[25]}", form =>
            {
                GridItem values = LineItem(form, "AllConditions");
                UITypeEditor editor = (UITypeEditor)values.PropertyDescriptor.GetEditor(typeof(UITypeEditor));
                editor.EditValue((ITypeDescriptorContext)values, new DropDown(null), values.Value);
            }));
        }

        [Fact]
        public void CurrencyFieldPrintsTheFractionAfterItsOwnDelimiter()
        {
            using (Host host = new Host())
            {
                XmlWithSchemaDocument.GetNode(host.App.Document.GetNode("TerminalPreset").FirstChild, "Address").InnerText = "12345";
                host.Body = "{[25]P,}";
                host.LoadPlugIn();
                string shown = null;
                host.EditReceipt(form =>
                {
                    SetRawMode(form, false);
                    // The field's exponent is set to 2 in the property grid.
                    GridItem exponent = LineItem(form, "CurrencyExponent");
                    exponent.PropertyDescriptor.SetValue(((TemplateLine)Field<PropertyGrid>(form, "propertyGrid").SelectedObject).CurrentItemProperty, 2);
                    typeof(PropertyGrid).GetMethod("OnPropertyValueChanged", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(Field<PropertyGrid>(form, "propertyGrid"), new object[] { new PropertyValueChangedEventArgs(exponent, 0) });
                    shown = Field<RichTextBox>(form, "templateRichTextBox").Text;
                    Click(form, "cancelButton");
                });
                host.App.UnloadPlugins();
                Assert.Equal("123,45", shown);
            }
        }

        [Fact]
        public void RemovingABlockRemovesTheLinesOfItsInnerBlocks()
        {
            // With the caret on the first line, its block is removed, and then the line now first.
            Assert.Equal("D", EditInVisualMode("/**\r\nA\r\n/**\r\nB\r\n**/\r\n**/\r\nC\r\nD", form =>
            {
                Click(form, "removeBlockButton");
                Click(form, "removeLineButton");
            }));
        }

        [Fact]
        public void BlocksLeftOpenAreSavedWithTheLinesBeforeThem()
        {
            Assert.Equal("Head\r\n/**\r\nA\r\n/**\r\nB", EditInVisualMode("Head\r\n/**\r\nA\r\n/**\r\nB", form => { }));
        }

        [Fact]
        public void PastedLineIsACopyWhoseConditionsAreItsOwn()
        {
            // The first line is copied and pasted before itself; a condition ticked on the current
            // line marks that line only.
            Assert.Equal("{C+[11]}A\r\nA\r\nB", EditInVisualMode("A\r\nB", form =>
            {
                Click(form, "copyLineButton");
                Click(form, "pasteLineButton");
                EditLineConditions(form, list =>
                    list.SetItemChecked(list.Items.Cast<Condition>().ToList().FindIndex(c => c.ID == "11"), true));
            }));
        }

        [Fact]
        public void EmptyTemplateOpensInTheVisualMode()
        {
            using (Host host = new Host())
            {
                // The user last left the editor in the visual mode, then starts the template anew.
                host.LoadPlugIn();
                host.EditReceipt(form =>
                {
                    SetRawMode(form, false);
                    Click(form, "okButton");
                });
                host.Body = "";
                host.EditReceipt(form =>
                {
                    Click(form, "addLineButton");
                    Click(form, "okButton");
                });
                host.App.UnloadPlugins();
                Assert.Equal("...", host.Body);
            }
        }

        [Fact]
        public void RawModeShowsTheSameTemplateAndSavesItsText()
        {
            using (Host host = new Host())
            {
                string body = host.Body;
                host.LoadPlugIn();
                string raw = null;
                host.EditReceipt(form =>
                {
                    SetRawMode(form, false);
                    SetRawMode(form, true);
                    RichTextBox text = Field<RichTextBox>(form, "templateRichTextBox");
                    raw = string.Join("\r\n", text.Lines);
                    text.AppendText("\nTHANK YOU");
                    Click(form, "okButton");
                });
                host.App.UnloadPlugins();

                Assert.Equal(body, raw);
                Assert.Equal(body + "\r\nTHANK YOU", host.Body);
            }
        }

        [Fact]
        public void PreviewOfTheEditorIsThePrinterDrawingOfTheTemplateText()
        {
            using (Host host = new Host())
            {
                host.LoadPlugIn();
                Bitmap shown = null;
                host.EditReceipt(form =>
                {
                    SetRawMode(form, false);
                    WhenShown<Lanlara.TemplateMidedex.ViewTemplateDialog>(dialog =>
                    {
                        shown = (Bitmap)Field<Nevron.UI.WinForm.Controls.NGalleryItem>(dialog, "templateGalleryItem").Label.Image;
                        dialog.Close();
                    });
                    Click(form, "viewTemplateButton");
                    Click(form, "cancelButton");
                });
                host.App.UnloadPlugins();

                // The double width line gets its marker; the field prints condition 25, which the
                // editor took from the terminal preset.
                COM_POS.PrnWrap.Open("");
                COM_POS.PrnWrap.Print("^DW^RECEIPT\r\nMain street 1\r\n");
                using (Bitmap expected = COM_POS.PrnWrap.Bitmap)
                {
                    Assert.Equal(expected.Size, shown.Size);
                    for (int y = 0; y < expected.Height; y++)
                        for (int x = 0; x < expected.Width; x++)
                            Assert.Equal(expected.GetPixel(x, y), shown.GetPixel(x, y));
                }
            }
        }

        // An 8x14 printer font whose glyph n shows n in its first dot row and the font's mark in the
        // second, so a drawn cell tells which glyph of which font it is.
        static string WriteFont(string folder, string name, byte mark)
        {
            byte[] data = new byte[8 + 128 * 15];
            data[1] = 0x1B;
            data[7] = 128;
            for (int n = 0; n < 128; n++)
            {
                data[8 + n * 15 + 1] = (byte)n;
                data[8 + n * 15 + 2] = mark;
            }
            string file = Path.Combine(folder, name);
            File.WriteAllBytes(file, data);
            return file;
        }

        // The byte a dot row of the paper shows from x on, cellWidth dots a byte.
        static int DotRow(Bitmap paper, int x, int y, int cellWidth)
        {
            int value = 0;
            for (int i = 0; i < 8; i++)
            {
                value = (value << 1) | (paper.GetPixel(x + i * cellWidth / 8, y).ToArgb() == Color.Black.ToArgb() ? 1 : 0);
            }
            return value;
        }

        [Fact]
        public void PreviewDrawsArabicTextThroughArabicEncoderWithThePrinterFonts()
        {
            string folder = Path.Combine(Path.GetTempPath(), "TemplatePluginTests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            string ar = WriteFont(folder, "ar8x14.pft", 0xFF);
            string eng = WriteFont(folder, "eng8x14.pft", 0x00);

            // BEH TEH 12 comes out of the encoder as 1 2 space TEH(final) BEH(initial); the second
            // line is printed double width and double height.
            byte[] text = CustomEncoding.GetEncoding(1256).GetBytes("\u0628\u062A 12\r\n^DW^^DH^A\r\n");
            using (Bitmap paper = Visualisation.CreatePrintBitmap(text, ar, eng))
            {
                Assert.Equal(336, paper.Width);
                Assert.Equal(14 + 28 + 14, paper.Height);
                int[] expected = { '1', '2', ' ', 0xAA - 128, 0xC8 - 128 };
                for (int c = 0; c < expected.Length; c++)
                {
                    Assert.Equal(expected[c], DotRow(paper, c * 8, 0, 8));
                    Assert.Equal(c < 3 ? 0x00 : 0xFF, DotRow(paper, c * 8, 1, 8));
                }
                Assert.Equal('A', DotRow(paper, 0, 14, 16));
                Assert.Equal('A', DotRow(paper, 0, 14 + 1, 16));
                Assert.Equal(0, DotRow(paper, 0, 14 + 2, 16));
            }
            Directory.Delete(folder, true);
        }

        const string ThreeGroups = "<Conditions><Conditions Name=\"Shop\">11|T-0001|25|Main street 1|</Conditions>" +
            "<Conditions Name=\"Kiosk\">11|T-0002|25||</Conditions><Conditions Name=\"Night\">11|T-0003|</Conditions></Conditions>";

        static string[] Groups(Host host)
        {
            XmlDocument file = new XmlDocument();
            file.Load(Path.Combine(host.Folder, "TemplateUnipos.xml"));
            return file.DocumentElement.ChildNodes.Cast<XmlNode>().Select(n => n.Attributes["Name"].Value + "=" + n.InnerText).ToArray();
        }

        static void AddProfile(FormTemplateCheck form, string name)
        {
            WhenShown<Lanlara.ConfigMaster.InputBox>(box =>
            {
                box.Controls.OfType<TextBox>().Single().Text = name;
                box.DialogResult = DialogResult.OK;
            });
            Click(form, "addGroupConditionButton");
        }

        static void RemoveProfile(FormTemplateCheck form)
        {
            // The confirmation is shown and answered yes; later messages are hidden again.
            MessagesGUI.HideWindow = false;
            WhenShown<Form>(box =>
            {
                MessagesGUI.HideWindow = true;
                box.AcceptButton.PerformClick();
            }, box => box.Modal && box.GetType() == typeof(Form));
            Click(form, "removeGroupConditionButton");
        }

        [Fact]
        public void ProfilesAreAddedAndRemovedWhereNoConditionGroupsAreStored()
        {
            using (Host host = new Host())
            {
                File.Delete(Path.Combine(host.Folder, "TemplateUnipos.xml"));
                // The sample's terminal is given its registered terminal's ID, where the editor reads it.
                XmlNodeCM terminal = host.App.Document.GetNode("TerminalPreset").FirstChild;
                terminal.AppendChild(terminal.LoadXml("<PossessorLinks><PossessorLink><TerminalProfileLinks><TerminalProfileLink><RegisteredTerminals>" +
                    "<RegisteredTerminal><VirtualPOSID>T-0009</VirtualPOSID></RegisteredTerminal></RegisteredTerminals></TerminalProfileLink></TerminalProfileLinks></PossessorLink></PossessorLinks>"));
                host.LoadPlugIn();
                string[] shown = null, offered = null;
                host.EditReceipt(form =>
                {
                    SetRawMode(form, false);
                    ComboBox profiles = Field<ComboBox>(form, "conditionsProfilesComboBox");
                    RichTextBox text = Field<RichTextBox>(form, "templateRichTextBox");
                    string rendered = text.Text;
                    Assert.Empty(profiles.Items);

                    // Each profile added becomes current, and the text is rendered with it.
                    AddProfile(form, "First");
                    Assert.Equal("First", profiles.SelectedItem);
                    Assert.Equal(rendered, text.Text);
                    // The first profile offers a line the conditions that the editor fills from the
                    // terminal chosen, and the next one starts as its copy.
                    EditLineConditions(form, list => offered = list.Items.Cast<Condition>().Select(c => c.ID).ToArray());
                    WhenShown<SelectTerminalForm>(select =>
                    {
                        Field<ListBox>(select, "terminalsListBox").SelectedIndex = 0;
                        Click(select, "okButton");
                    });
                    Click(form, "loadConditionsFromDocumentButton");
                    Assert.Equal(rendered + "Main street 1", text.Text);
                    rendered = text.Text;
                    AddProfile(form, "Second");
                    Assert.Equal("Second", profiles.SelectedItem);
                    Assert.Equal(rendered, text.Text);
                    // A name taken selects that profile.
                    AddProfile(form, "First");
                    Assert.Equal("First", profiles.SelectedItem);

                    // The current profile is removed once the user says yes.
                    RemoveProfile(form);
                    shown = profiles.Items.Cast<object>().Select(o => o.ToString()).ToArray();
                    Assert.Equal(rendered, text.Text);
                    Click(form, "okButton");
                });
                Assert.Equal(new[] { "11", "25", "24", "29", "13", "10", "23" }, offered);
                Assert.Equal(new[] { "Second" }, shown);
                string[] stored = Groups(host);
                Assert.Matches(@"^Second=11\|T-0009\|25\|Main street 1\|24\|\|29\|\|13\|\|10\|\d\d:\d\d\|23\|\d\d\.\d\d\.\d\d\|$", stored.Single());

                // Reopened, the editor reads the values back; a profile removed in an editor closed
                // without OK stays stored.
                string[] values = null;
                host.EditReceipt(form =>
                {
                    values = ((System.Collections.Generic.List<Condition>)LineItem(form, "AllConditions").Value)
                        .Where(c => c.ID == "11" || c.ID == "25").Select(c => c.Value).ToArray();
                    AddProfile(form, "Third");
                    Field<ComboBox>(form, "conditionsProfilesComboBox").SelectedItem = "Second";
                    RemoveProfile(form);
                    Click(form, "cancelButton");
                });
                host.App.UnloadPlugins();
                Assert.Equal(new[] { "T-0009", "Main street 1" }, values);
                Assert.Equal(stored, Groups(host));
            }
        }

        [Fact]
        public void TerminalPresetFillsTheConditionsOfTheStoredProfile()
        {
            using (Host host = new Host())
            {
                // The stored profile has its own address; the editor shows the preset terminal's.
                XmlWithSchemaDocument.GetNode(host.App.Document.GetNode("TerminalPreset").FirstChild, "Address").InnerText = "Harbour road 7";
                host.LoadPlugIn();
                string shown = null;
                host.EditReceipt(form =>
                {
                    SetRawMode(form, false);
                    shown = Field<RichTextBox>(form, "templateRichTextBox").Text;
                    Click(form, "cancelButton");
                });
                host.App.UnloadPlugins();
                Assert.EndsWith("Harbour road 7", shown);
            }
        }

        [Fact]
        public void ProfilesAreReadFromTheFileWhereTheDatabaseIsNotOpen()
        {
            using (Host host = new Host())
            {
                // The program's storage is the database, but no database is open: Save writes the
                // file beside the schema, and the editor reads the profiles from there.
                File.WriteAllText(Settings.SettingsPath, "<Settings><Storage>Database</Storage></Settings>");
                host.LoadPlugIn();
                string[] shown = null;
                host.EditReceipt(form =>
                {
                    shown = Field<ComboBox>(form, "conditionsProfilesComboBox").Items.Cast<object>().Select(o => o.ToString()).ToArray();
                    Click(form, "cancelButton");
                });
                host.App.UnloadPlugins();
                Assert.Equal(new[] { "Shop", "Kiosk" }, shown);
            }
        }

        [Fact]
        public void SettingsSurviveUnloadAndReload()
        {
            using (Host host = new Host(ThreeGroups))
            {
                string[] stored = Groups(host);
                // Unloaded before any edit, the plug-in leaves the stored groups as they are.
                host.LoadPlugIn();
                host.App.UnloadPlugins();
                Assert.Equal(stored, Groups(host));

                // Loaded again, it shows them in the editor; the raw mode chosen there is written to
                // the program's settings on OK, and the groups go back unchanged.
                host.LoadPlugIn();
                string[] shown = null;
                host.EditReceipt(form =>
                {
                    shown = Field<ComboBox>(form, "conditionsProfilesComboBox").Items.Cast<object>().Select(o => o.ToString()).ToArray();
                    SetRawMode(form, true);
                    Click(form, "okButton");
                });
                host.App.UnloadPlugins();

                Assert.Equal(new[] { "Shop", "Kiosk", "Night" }, shown);
                Assert.Equal(stored, Groups(host));
                Assert.Equal("0", Settings.GetPlugInSettings("Lanlara.TemplateUnipos").Node.SelectSingleNode("Parameters/LastEditMode").InnerText);
            }
        }
    }
}
