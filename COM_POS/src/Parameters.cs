/*
 * Holds the program's settings and saves them as com_pos.xml in the assembly's folder through
 * XmlSerializer: named track entries, named key values, the printer area and screen and keyboard
 * profiles. Load reads that file back and returns null if anything fails. Save writes the current
 * instance over the file. Edit shows a ParametersForm on its own thread. The form loads a fresh
 * instance into a PropertyGrid, and its Save button writes that instance and closes the form. The
 * static thread and form fields allow one editor at a time.
 */
using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Text;
using System.Reflection;
using System.Threading;
using System.Drawing;
using System.ComponentModel;
using System.Windows.Forms;

namespace COM_POS
{
	public class Parameters
    {
        public class Track
        {
            public string Name
            {
                set { name = value; }
                get { return name; }
            }
            public string Track1
            {
                set { track1 = value; }
                get { return track1; }
            }
            public string Track2
            {
                set { track2 = value; }
                get { return track2; }
            }
            public string Track3
            {
                set { track3 = value; }
                get { return track3; }
            }
            /// <summary>
            /// This is the text shown for the entry: Name "A" with Track2 "123" gives "A[123]".
            /// </summary>
            public override string ToString()
            {
                return name + "[" + track2 + "]";
            }

            string name = String.Empty;
            string track1 = String.Empty;
            string track2 = String.Empty;
            string track3 = String.Empty;
        }

        /// <summary>
        /// Public field, serialized as its own element. This default stays when the file has no
        /// such element.
        /// </summary>
        public string LastDevice = "Vx510";

        public class SecKey
        {
            public string Name
            {
                set { name = value; }
                get { return name; }
            }
            public string Value
            {
                set { val = value; }
                get { return val; }
            }

            /// <summary>
            /// XmlSerializer needs this parameterless constructor to create entries while reading.
            /// </summary>
            public SecKey()
            {}

            public SecKey(string name, string value)
            {
                Name = name;
                Value = value;
            }

            /// <summary>
            /// Shown as name and value, so "K" with "01" appears as "K[01]".
            /// </summary>
            public override string ToString()
            {
                return name + "[" + val + "]";
            }

            string name = String.Empty;
            string val = String.Empty;
        };

        public class ParametersForm : Form
        {
            private PropertyGrid propertyGrid;
            private Button buttonSave;

            protected override void Dispose(bool disposing)
            {
                if (disposing && (components != null))
                {
                    components.Dispose();
                }
                base.Dispose(disposing);
            }

            private void InitializeComponent()
            {
                this.propertyGrid = new System.Windows.Forms.PropertyGrid();
                this.buttonSave = new System.Windows.Forms.Button();
                this.SuspendLayout();
                // 
                // propertyGrid
                // 
                this.propertyGrid.CommandsVisibleIfAvailable = false;
                this.propertyGrid.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
                this.propertyGrid.HelpVisible = false;
                this.propertyGrid.Location = new System.Drawing.Point(0, 0);
                this.propertyGrid.Name = "propertyGrid";
                this.propertyGrid.PropertySort = System.Windows.Forms.PropertySort.NoSort;
                this.propertyGrid.Size = new System.Drawing.Size(739, 429);
                this.propertyGrid.TabIndex = 0;
                this.propertyGrid.ToolbarVisible = false;
                // 
                // buttonSave
                // 
                this.buttonSave.Location = new System.Drawing.Point(664, 435);
                this.buttonSave.Name = "buttonSave";
                this.buttonSave.Size = new System.Drawing.Size(75, 23);
                this.buttonSave.TabIndex = 1;
                this.buttonSave.Text = "Save";
                this.buttonSave.UseVisualStyleBackColor = true;
                this.buttonSave.Click += new System.EventHandler(this.buttonSave_Click);
                // 
                // Form1
                // 
                this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
                this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
                this.ClientSize = new System.Drawing.Size(739, 458);
                this.Controls.Add(this.buttonSave);
                this.Controls.Add(this.propertyGrid);
                this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
                this.MaximizeBox = false;
                this.MinimizeBox = false;
                this.Name = "Form1";
                this.Text = "Parameters";
                this.Load += new System.EventHandler(this.Form_Load);
                this.ResumeLayout(false);

            }

            private System.ComponentModel.IContainer components = null;

            public ParametersForm()
            {
                InitializeComponent();
            }

            private void Form_Load(object sender, EventArgs e)
            {
                // Each time the form opens, the settings are read again from disk. If Load returns
                // null, the grid stays empty.
                propertyGrid.SelectedObject = Parameters.Load();
            }

            private void buttonSave_Click(object sender, EventArgs e)
            {
                // When nothing was loaded there is nothing to save, and the button only closes the
                // form.
                if (propertyGrid.SelectedObject != null)
                {
                    ((Parameters)propertyGrid.SelectedObject).Save();
                }
                Close();
            }
        }

        public class Location
        {
            /// <summary>
            /// Public fields, so XmlSerializer writes them as nested elements.
            /// </summary>
            public Point Point = new Point(0, 0);
            public Size Size = new Size(0, 0);
        }

        public class Key
        {
            public string Image = String.Empty;           // ссылка на файл с растровым изображением
            public int Code = 0;						  // код клавиши
            public Point Point = new Point(0, 0);   // координаты на изображении
            /// <summary>
            /// Starts empty, so a key with no codes emulates no keystrokes.
            /// </summary>
            public int[] WinKbdCodes = new int[0];        // коды символов для эмуляции последовательности нажатий на клавиатуре
        };

        /*
         * Один набор клавиш
         */
        public class KeysSet
        {
            public Location Location = new Location();      // адреса и размеры клавиш
            // массив параметров клавиш
            public Key[] Keys = new Key[0];
        };

        public class Profile
        {
            public string Name = String.Empty;              // имя набора
            public Location Display = new Location(); // адрес и размер области вывода графического изображения и текста

            public string DisplayFont = String.Empty;        // спецификация графического шрифта вывода на дисплей
            // массив отображений клавиш на экран
            public KeysSet[] KeysSet = new KeysSet[0];
        }

        /// <summary>
        /// The arrays start empty, and they stay empty when the file has no element for them.
        /// </summary>
        SecKey[] secKeys = new SecKey[0];
        Track[] tracks = new Track[0];

        public SecKey[] SecKeys
        {
            get { return secKeys; }
            set { secKeys = value; }
        }
        public Track[] Tracks
        {
            get { return tracks; }
            set { tracks = value; }
        }

        public Location Printer = new Location();       // адрес и размер области вывода на принтер

        public Profile[] Profiles = new Profile[0];     // описание раскладок экрана и клавиатуры

        /// <summary>
        /// Overwrites com_pos.xml beside the assembly. If an exception occurs, the writer is not
        /// closed and the file may be left partly written. Returns false when the file was not written.
        /// </summary>
        public bool Save()
        {
            try
            {
                // The path is joined with a backslash, the Windows separator, so it matches the
                // path Load reads.
                string file = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\com_pos.xml";
                // GetType() serializes the runtime type of this object, while Load always reads
                // back as Parameters.
                XmlSerializer xs = new XmlSerializer(GetType());
                // Creates the file or truncates it, so the old content is lost before the new text
                // is written.
                XmlTextWriter writer = new XmlTextWriter(file, System.Text.Encoding.UTF8);
                writer.Formatting = Formatting.Indented;
                // Writes the XML declaration, which carries the UTF-8 encoding.
                writer.WriteStartDocument();
                xs.Serialize(writer, this);
                writer.WriteEndDocument();
                writer.Flush();
                writer.Close();
                return true;
            }
            catch (Exception e)
            {
                Log.Write(e);
                return false;
            }
        }

        public static Parameters Load()
        {
            Parameters parameters = null;
            try
            {
                string file = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + "\\com_pos.xml";
                XmlSerializer xs = new XmlSerializer(typeof(Parameters));
                XmlDocument xDoc = new XmlDocument();
                // With no resolver, the document does not fetch external resources such as a DTD
                // it names.
                xDoc.XmlResolver = null;
                xDoc.Load(file);
                // The document is turned back into text so the serializer can read it from a
                // string.
                TextReader tr = new StringReader(xDoc.OuterXml);
                parameters = (Parameters)xs.Deserialize(tr);
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            // Null when the file is missing or cannot be read as Parameters, and the reason is
            // logged.
            return parameters;
        }

        static Thread thread = null;
        static ParametersForm form = null;

        /// <summary>
        /// Opens an editor only when none is running. Calls made while one is open do nothing.
        /// </summary>
        public static void Edit()
        {
            if (thread == null)
            {
                // The form is built on the calling thread, and ThreadProc shows it on the new
                // thread.
                form = new ParametersForm();
                thread = new Thread(ThreadProc);
                thread.Start();
            }
        }

        static void ThreadProc()
        {
            try
            {
                // ShowDialog blocks until the form closes. The fields are then cleared so that
                // Edit can open a new editor.
                form.ShowDialog();
                thread = null;
                form = null;
            }
            catch (Exception e)
            {
                // The fields are cleared on failure too, so a failed editor does not stop later
                // Edit calls.
                thread = null;
                form = null;
                Log.Write(e);
            }
        }
    };
}
