/*
 * Builds a step-by-step dialog from an XML description, loaded either from the document's database
 * connection or from a file beside the schema, and writes the entered values into the open
 * document. Each step element becomes a tab page of parameter controls, groups and pictures bound
 * to a main element. That element is created in the document for a new object or taken from the
 * node being edited. Pages change only through the Back and Forward buttons, which record the
 * target index in selectedTabIndex, and Forward first validates the step and writes its values.
 * Every value change recomputes visibility on all pages and enables Forward only when the current
 * page's visible required parameters are filled, while Cancel removes the created main elements
 * and restores the document's modified flag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;
using Lanlara.ConfigMaster.Automation;
using Lanlara.ResourceLibrary;
using Lanlara.Xml;
using Lanlara.Xml.UI;
using Nevron.UI;
using Nevron.UI.WinForm.Controls;
using Application = Lanlara.ConfigMaster.Automation.Application;
using Image = System.Drawing.Image;

namespace Lanlara.WizardPlugin
{
	/// <summary>
	///   Представляет графический интерфейс мастера
	/// </summary>
	public class WizardForm : LocalizableDialog
	{
		#region Static
		/// <summary>
		/// Element names read from the wizard description: dialog holds the width, height and
		/// title, and each step holds a mainElement, a caption, and parameter, group and image
		/// children.
		/// </summary>
		private const string DIALOG_ELEMENT = "dialog";
		/// <summary>
		///   Атрибут ширины окна
		/// </summary>
		public const string WIDTH_ATTRIBUTE = "width";
		/// <summary>
		///   Атрибут высоты окна
		/// </summary>
		public const string HEIGHT_ATTRIBUTE = "height";
		private const string TITLE_ELEMENT = "title";
		private const string MAIN_ELEMENT = "mainElement";
		private const string STEP_ELEMENT = "step";
		private const string CAPTION_ELEMENT = "caption";
		private const string PARAMETER_ELEMENT = "parameter";
		/// <summary>
		///   Атрибут левого положения
		/// </summary>
		public const string LEFT_ATTRIBUTE = "left";
		/// <summary>
		///   Атрибут верхнего положения
		/// </summary>
		public const string TOP_ATTRIBUTE = "top";
		private const string GROUP_ELEMENT = "group";
		/// <summary>
		///   Атрибут значения параметра по умолчанию
		/// </summary>
		public const string DEFAULT_VALUE_ATTRIBUTE = "defaultValue";
		/// <summary>
		///   Атрибут видимости элемента
		/// </summary>
		public const string VISIBLE_ATTRIBUTE = "visible";
		/// <summary>
		///   Атрибут дополнительного параметра элемента сетки
		/// </summary>
		public const string ADDITIONAL_PARAMETER_ATTRIBUTE = "additionalParameter";
		/// <summary>
		///   Атрибут подписи элемента
		/// </summary>
		public const string CAPTION_ATTRIBUTE = "caption";
		private const string IMAGE_ELEMENT = "image";
		#endregion Static
		/// <summary>
		/// Application whose Document receives the created nodes and the entered values, and also
		/// supplies the schema and the database connection.
		/// </summary>
		readonly Application appl;
		/// <summary>
		/// Name of the description file, taken relative to the schema folder in file mode or used
		/// directly as the database key.
		/// </summary>
		private readonly string configFile = "";
		private readonly List<NTabPage> pages = new List<NTabPage>();
		/// <summary>
		/// Main elements keyed by the path text given in a step's mainElement, so steps naming the
		/// same path share one node; entries are added only when a new node is created, which makes
		/// this exactly the set that Cancel removes.
		/// </summary>
		private readonly Dictionary<string, Pair<XmlNodeCM, XmlSchemaElement>> mainElements = new Dictionary<string, Pair<XmlNodeCM, XmlSchemaElement>>();
		/// <summary>
		/// Target page index, written by the buttons before they change SelectedIndex;
		/// tabControl_SelectedTabChanged forces the selection back to it, so clicking a tab header
		/// directly cannot move the page.
		/// </summary>
		private int selectedTabIndex;
		/// <summary>
		/// Modified flag of the document captured before LoadConfigFile adds any nodes, so that
		/// Cancel can restore it.
		/// </summary>
		private readonly bool isDocumentModified;

		private System.ComponentModel.IContainer components;
		private NTabControl tabControl;
		private NButton backButton;
		private NButton forwardButton;
		private NButton cancelButton;
		private NDecorator nDecorator1;
		private NTooltip formTooltip;
		private Panel panel1;

		/// <summary>
		///   Конструктор</summary>
		public WizardForm(Application appl, string configFile, XmlNodeCM editNode)
		{
			this.appl = appl;
			this.configFile = configFile;
			// This must be read before LoadConfigFile, because creating main elements in the
			// document may set Modified.
			isDocumentModified = appl.Document.Modified;
			// The tab control has to exist before LoadConfigFile adds pages to it.
			InitializeComponent();
			LoadConfigFile(editNode);
			Localize();
		  // The image list holds one icon; ImageIndex 0 marks the current page and -1 clears the
		  // mark when moving away.
		  Icon = Lanlara.ResourceLibrary.ResourceLibrary.GetIcon("Lanlara.ResourceLibrary.Icons.мастер.ico", new Size(16, 16));
		  var imageList = new ImageList();
      Image image = Lanlara.ResourceLibrary.ResourceLibrary.GetIconAsBitmap("Lanlara.ResourceLibrary.Icons.избранное.ico", new Size(16, 16));
		  imageList.Images.Add(image);
		  tabControl.ImageList = imageList;
			if (tabControl.TabPages.Count > 0)
			{
				tabControl.SelectedIndex = 0;
        tabControl.SelectedTab.ImageIndex = 0;
			}
			// Back is disabled on the first page and stays disabled when there are no pages,
			// because SelectedIndex is then not greater than zero.
			backButton.Enabled = tabControl.SelectedIndex > 0;
			// Forward starts disabled when the first step has unfilled required parameters or when
			// there are no steps. Parameters show as visible only once the form is, so the check is
			// made again then, skipping those that VisibleIf hides.
			forwardButton.Enabled = tabControl.TabPages.Count > 0 &&
															tabControl.SelectedTab != null &&
															CheckFillForAllRequired(tabControl.SelectedTab.Controls);
			Shown += delegate { forwardButton.Enabled = forwardButton.Enabled && CheckFillForAllRequired(tabControl.SelectedTab.Controls); };
			//если последняя страница - показываем кнопку "Ок"
			if (tabControl.SelectedIndex == tabControl.TabPages.Count - 1)
			{
				// With a single step the first page is also the last, so the button finishes the
				// wizard at once.
				forwardButton.Text = Messages.Get("DialogOk");
			}
		}

		/// <summary>
		///   Загружает конфигурационный файл в виде представления</summary>
		private void LoadConfigFile(XmlNodeCM editNode)
		{
			// загружаем конфигурационный файл
			var configDoc = new XmlDocumentCM();
			// In database mode the description, its localization and any images are read through
			// DBConnection; otherwise they are read as files from the folder of SchemaPath, or
			// from the folder of this assembly when SchemaPath is null.
			if (Settings.Storage == Settings.StorageType.DataBase &&
					appl.Document.DBConnection.IsOpened)
			{
				byte[] val = appl.Document.DBConnection.LoadFile(configFile);
				if (val != null)
				{
					configDoc.Load(new MemoryStream(val));
				}
				// The localization file shares the description's base name, so that "steps.xml"
				// gives "steps.localization"; it is written to a temporary folder because
				// Messages.LoadFromFile takes a path.
				string locFile = Path.GetFileNameWithoutExtension(configFile) + ".localization";
				val = appl.Document.DBConnection.LoadFile(locFile);
				if (val != null)
				{
					string loc_path = Lanlara.Xml.Util.GetTempFolder("Wizard", true) + locFile;
          using (var fs = new FileStream(loc_path, FileMode.CreateNew))
					{
						var w = new BinaryWriter(fs);
						w.Write(val);
					}

					if (File.Exists(loc_path))
					{
						Messages.LoadFromFile(loc_path, false);
					}
				}
			}
			else
			{
				string path = appl.Document.SchemaPath ?? Assembly.GetExecutingAssembly().Location;
				string filePath = Path.GetDirectoryName(path) + '\\' + configFile;
				configDoc.Load(filePath);
			}

			if (configDoc.DocumentElement != null)
			{
				// читаем все свойства диалога и добавляем их в представление
				List<XmlNodeCM> nodes = XmlWithSchemaDocument.GetNodes(configDoc.DocumentElement, DIALOG_ELEMENT);
				// Only the first dialog element is used; width and height fall back to the
				// designer size when absent.
				if (nodes.Count > 0)
				{
					// читаем все свойства диалога и добавляем их в представление
					XmlNodeCM node = nodes[0];
					XmlAttributeCM at = node != null && node.Attributes != null ? node.Attributes[WIDTH_ATTRIBUTE] : null;
					if (at != null)
					{
						Width = Convert.ToInt32(at.Value);
					}
					at = node != null && node.Attributes != null ? node.Attributes[HEIGHT_ATTRIBUTE] : null;
					if (at != null)
					{
						Height = Convert.ToInt32(at.Value);
					}

					nodes = XmlWithSchemaDocument.GetNodes(node, TITLE_ELEMENT);
					if (nodes.Count > 0)
					{
						node = nodes[0];
						if (node != null)
						{
							Text = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(node.InnerText);
						}
					}
				}

				// First parameter control in document order across all steps and groups; it
				// receives focus after every page is built.
				WizardParameterControl firstControl = null;
				//читаем все шаги мастера и добавляем их в представление
				foreach (XmlNodeCM step in configDoc.DocumentElement.ChildNodes)
				{
					// Children of the root other than step elements are skipped here; the dialog
					// element was read above.
					if (step.Name.Equals(STEP_ELEMENT))
					{
						string stepCaption = null;
						var page = new NTabPage();
						XmlSchemaElement mainElementSchema = null;
						XmlNodeCM mainElement = null;
						// Children are handled in document order, so a mainElement must come
						// before any group or parameter in the same step, while captions and
						// images can appear anywhere.
						foreach (XmlNodeCM propertyNode in step.ChildNodes)
						{
							switch (propertyNode.Name)
							{
								case MAIN_ELEMENT:
									if (mainElements.ContainsKey(propertyNode.InnerText))
									{
										mainElement = mainElements[propertyNode.InnerText].First;
										mainElementSchema = mainElements[propertyNode.InnerText].Second;
									}
									else
									{
										// The path is resolved against the first item of the
										// document schema, which is taken as the root element.
										mainElementSchema = XmlWithSchemaDocument.GetSchemaChild((XmlSchemaElement)appl.Document.Schema.Items[0], propertyNode.InnerText);
										if (editNode == null)
										{
											// создаем основной элемент и добавляем его в документ
											mainElement = appl.Document.CreateDefaultXmlNode(mainElementSchema);
											mainElements.Add(propertyNode.InnerText, new Pair<XmlNodeCM, XmlSchemaElement>(mainElement, mainElementSchema));
											// Both separators are accepted; "a/b/c" splits into a,
											// b and c, and the loop keeps all but the last part,
											// giving the parent path "a/b/", under which the new
											// node is added.
											string[] pathParts = propertyNode.InnerText.Split('/', '\\');
											string parentPath = "";
											for (int i = 0; i < pathParts.Length - 1; i++)
											{
												parentPath = parentPath + pathParts[i] + "/";
											}
											XmlNodeCM parentNode = appl.Document.GetNode(parentPath);
											appl.Document.AddChildNode(parentNode, mainElement);
										}
										else
										{
											// When editing, every step's main element is the
											// edited node and nothing enters mainElements, so
											// Cancel removes nothing.
											mainElement = editNode;
										}
									}
									break;
								case CAPTION_ELEMENT:
									stepCaption = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(propertyNode.InnerText);
									break;
								case GROUP_ELEMENT:
									if (mainElement != null)
									{
										NGroupBox c = ParseGroupNode(mainElement, mainElementSchema, propertyNode, ref firstControl);
										page.Controls.Add(c);
									}
									else
									{
										// error and return
										MessagesGUI.DisplayError(Messages.Get("WizardMainElementMustBeDefinedFirst"));
										// The return leaves any pages already added in place, and
										// firstControl does not get focus.
										return;
									}
									break;
								case PARAMETER_ELEMENT:
									if (mainElement != null)
									{
										WizardParameterControl c = ParseElementNode(mainElement, mainElementSchema, propertyNode);
										if (firstControl == null)
										{
											firstControl = c;
										}
										page.Controls.Add(c);
									}
									else
									{
										// error and return
										MessagesGUI.DisplayError(Messages.Get("WizardMainElementMustBeDefinedFirst"));
										return;
									}
									break;
								// для добавления картинок
								case IMAGE_ELEMENT:
									{
										var control = new PictureBox();
										Stream stream = null;
										if (Settings.Storage == Settings.StorageType.DataBase &&
												appl.Document.DBConnection.IsOpened)
										{
											// загружаем картинку
											byte[] img = appl.Document.DBConnection.LoadFile(propertyNode.InnerText);
											// A missing image leaves the picture box empty but
											// still placed on the page.
											if (img != null)
											{
												stream = new MemoryStream(img);
											}
										}
										else
										{
											string path = appl.Document.SchemaPath ?? Assembly.GetExecutingAssembly().Location;
											string filePath = Path.GetDirectoryName(path) + '\\' + propertyNode.InnerText;
											stream = File.OpenRead(filePath);
										}

										if (stream != null)
										{
											Image img = Image.FromStream(stream);
											control.Image = img;
										}
										control.SizeMode = PictureBoxSizeMode.StretchImage;
										control.BorderStyle = BorderStyle.Fixed3D;
										XmlAttributeCM at = propertyNode.Attributes[LEFT_ATTRIBUTE];
										if (at != null)
										{
											control.Left = Convert.ToInt32(at.Value);
										}
										at = propertyNode.Attributes[TOP_ATTRIBUTE];
										if (at != null)
										{
											control.Top = Convert.ToInt32(at.Value);
										}
										at = propertyNode.Attributes[WIDTH_ATTRIBUTE];
										if (at != null)
										{
											control.Width = Convert.ToInt32(at.Value);
										}
										at = propertyNode.Attributes[HEIGHT_ATTRIBUTE];
										if (at != null)
										{
											control.Height = Convert.ToInt32(at.Value);
										}
										page.Controls.Add(control);
									}
									break;
							}
						}
						// A step without a caption element gets a null tab text.
						page.Text = stepCaption;
						tabControl.Controls.Add(page);
						// Every page gets the same fixed location, padding and size, whatever the
						// dialog size.
						page.Location = new Point(4, 22);
						page.Padding = new Padding(3);
						page.Size = new Size(640, 290);
						pages.Add(page);
					}
				}

				// устанавливаем фокус на первый элемент
				if (firstControl != null)
				{
					firstControl.SelectControl();
				}
			}
			else
			{
				// не найден файл
				throw new Exception(string.Format(Messages.Get("FileNotFoundEx"), configFile));
			}
		}

		/// <summary>
		///   Разбирает узел групи - создает группу и добавляет параметры в нее
		/// </summary>
		/// <param name="mainElement">основной элемент</param>
		/// <param name="mainElementSchema">схема основного элемента</param>
		/// <param name="groupNode">узел группы в представлении</param>
		/// <param name="focusedControl">контрол, на кот. устанавливается фокус</param>
		/// <returns>группу элементов</returns>
		private NGroupBox ParseGroupNode(XmlNodeCM mainElement,
																		 XmlSchemaElement mainElementSchema,
																		 XmlNodeCM groupNode,
																		 ref WizardParameterControl focusedControl)
		{
			// A null groupNode yields an empty group box with default bounds and style.
			var layout = new NGroupBox();
			if (groupNode != null)
			{
				// задаем свойства группы
				XmlAttributeCM at = groupNode.Attributes != null ? groupNode.Attributes[LEFT_ATTRIBUTE] : null;
				if (at != null)
				{
					layout.Left = Convert.ToInt32(at.Value);
				}
				at = groupNode.Attributes != null ? groupNode.Attributes[TOP_ATTRIBUTE] : null;
				if (at != null)
				{
					layout.Top = Convert.ToInt32(at.Value);
				}
				at = groupNode.Attributes != null ? groupNode.Attributes[WIDTH_ATTRIBUTE] : null;
				if (at != null)
				{
					layout.Width = Convert.ToInt32(at.Value);
				}
				at = groupNode.Attributes != null ? groupNode.Attributes[HEIGHT_ATTRIBUTE] : null;
				if (at != null)
				{
					layout.Height = Convert.ToInt32(at.Value);
				}
				string caption = "";

				// Groups can nest; because focusedControl is passed by reference, the first
				// parameter in document order, at any depth, becomes the focus target.
				foreach (XmlNodeCM propertyNode in groupNode.ChildNodes)
				{
					switch (propertyNode.Name)
					{
						case CAPTION_ELEMENT:
							caption = XmlWithSchemaDocument.GetNodeUINameWithReplacedResource(propertyNode.InnerText);
							break;
						case PARAMETER_ELEMENT:
							{
								WizardParameterControl c = ParseElementNode(mainElement, mainElementSchema, propertyNode);
								if (focusedControl == null)
								{
									focusedControl = c;
								}
								layout.Controls.Add(c);
							}
							break;
						case GROUP_ELEMENT:
							layout.Controls.Add(ParseGroupNode(mainElement, mainElementSchema, propertyNode, ref focusedControl));
							break;
					}
				}
				layout.Style = GroupBoxStyle.Style1;
				layout.Text = caption;
			}
			return layout;
		}

		/// <summary>
		///   Разбирает узел элемента</summary>
		/// <returns>элемент-параметр конфигурации</returns>
		private WizardParameterControl ParseElementNode(XmlNodeCM mainElement,
																										XmlSchemaElement mainElementSchema,
																										XmlNodeCM elementNode)
		{
			// The parameter's inner text is a child path below the main element; it selects both
			// the schema child and the document node.
			string parameterName = elementNode.InnerText;
			XmlSchemaElement parameterSchema = XmlWithSchemaDocument.GetSchemaChild(mainElementSchema, parameterName);
			XmlNodeCM node = XmlWithSchemaDocument.GetNode(mainElement, parameterName);

			var wizardControl = new WizardParameterControl(appl, elementNode, node, parameterSchema);
			// Every parameter control reports changes to control_ValueChanged, which refreshes
			// visibility and the state of Forward.
			wizardControl.ValueChanged +=
				new WizardParameterControl.ValueChangedHandler(control_ValueChanged);

			return wizardControl;
		}

		/// <summary>
		///   Проверяет заполнение всех обзяательных полей</summary>
		private static bool CheckFillForAllRequired(Control.ControlCollection controls)
		{
			// It uses &= rather than returning early, so every control is visited. Parameters
			// without Lanlara:Required count as not required, and hidden ones, as in ValidateStep,
			// are skipped.
			bool result = true;

			foreach (Control c in controls)
			{
				var wc = c as WizardParameterControl;
				var gp = c as NGroupBox;
				if (wc != null)
				{
					if (wc.Visible && XmlWithSchemaDocument.GetSchemaAttribute(wc.ParameterSchema, "Lanlara:Required", false))
					{
						result &= wc.IsParameterFilled;
					}
				}
				else if (gp != null)
				{
					result &= CheckFillForAllRequired(gp.Controls);
				}
			}
			return result;
		}

		/// <summary>
		///   Проверяет заполнение всех обзяательных полей</summary>
		private static string CheckFillForAllRequiredString(Control.ControlCollection controls)
		{
			// Names of the visible required parameters that are still empty, each followed by
			// "<br/>" for the tooltip markup; null is returned when none is missing, so callers
			// can test with IsNullOrEmpty.
			string result = "";
			foreach (Control c in controls)
			{
				var wc = c as WizardParameterControl;
				var gp = c as NGroupBox;
				if (wc != null)
				{
					if (wc.Visible && XmlWithSchemaDocument.GetSchemaAttribute(wc.ParameterSchema, "Lanlara:Required", false) &&
							!wc.IsParameterFilled)
					{
						result += XmlWithSchemaDocument.GetNodeUIName(wc.ParameterNode,
																													wc.ParameterSchema, false, null) +
											"<br/>";
					}
				}
				else if (gp != null)
				{
					result += CheckFillForAllRequiredString(gp.Controls);
				}
			}
			if (result == "")
			{
				result = null;
			}
			return result;
		}

		/// <summary>
		///   Проверка введенного значения параметра</summary>
		/// <param name="parameterNode">узел параметра в представлении, для которого проверяется значение</param>
		/// <param name="parameterSchema">схема параметра</param>
		/// <param name="value">введенное значение</param>
		private bool ValidateParameter(XmlNodeCM parameterNode, XmlSchemaElement parameterSchema, string value)
		{
			// References that can be changed and creatable parents return true without writing
			// anything, so the value typed for them is not applied here.
			string absPath = null;
			bool isChangeableReference =
				XmlWithSchemaDocument.IsChangeableReference(parameterSchema, ref absPath) != 0;
			bool isCreatableParent = XmlWithSchemaDocument.IsCreatableParent(parameterSchema);
			if (isChangeableReference || isCreatableParent)
			{
				// значения из конфиг. файла назначаются только обычным элементам
				return true;
			}

			// A node with exactly one child that is not text is treated as complex and rejected.
			if (parameterNode.HasChildNodes && parameterNode.ChildNodes.Count == 1 &&
					!XmlWithSchemaDocument.IsText(parameterNode.FirstChild))
			{
				// cannot set value of complex type
				MessagesGUI.DisplayError(Messages.Get("CannotSetValueOfComplex"));
				return false;
			}

			// The checks run in a fixed order: simple-type value, uniqueness across the document,
			// then identity within the parent's dictionary, and the first failure shows a message
			// and returns false before anything is written.
			string reason = "";
			// checking of value for standard data type
			if (XmlWithSchemaDocument.IsBadValueOfSimpleType(parameterNode, parameterSchema, value, ref reason))
			{
				MessagesGUI.DisplayError(string.Format("{0}: {1}",
																							 XmlWithSchemaDocument.GetNodeUIName(parameterNode, parameterSchema, false, null),
																							 reason));
				return false;
			}
			// uniqueness check
			if (appl.Document.CheckUniqueness(parameterNode, value) != null)
			{
				// cannot set value of non-unique element
				MessagesGUI.DisplayError(string.Format(Messages.Get("UniqueViolationError"),
																							 XmlWithSchemaDocument.GetCaption(parameterSchema, false)));
				return false;
			}

			if (parameterNode.ParentNode != null)
			{
				// identity check
				string ident_val = XmlWithSchemaDocument.GetSchemaAttribute(appl.Document.GetSchemaElement(parameterNode.ParentNode), "Lanlara:Identity", null);
				if (ident_val != null)
				{
					XmlNodeCM dict = XmlWithSchemaDocument.GetDictionaryForNode(parameterNode);
					if (XmlWithSchemaDocument.LookForIdentity(dict,
																										parameterNode.ParentNode.Name,
																										parameterNode.ParentNode,
																										ident_val.Split('\\', '/'),
																										value))
					{
						// cannot set value of element - identity is hurt
						MessagesGUI.DisplayError(string.Format(Messages.Get("IdentityViolationError"),
																									 XmlWithSchemaDocument.GetCaption(parameterSchema, false)));
						return false;
					}
				}
      }

			try
			{
				// если сложный тип с одним элементом - присваивать нужно именно ему (его и ему подобных встречали в WSDL (WSDL 1.2 version 20021110 - пример 5.1.1))
				if (parameterNode.HasChildNodes && parameterNode.ChildNodes.Count == 1)
				{
					parameterNode.FirstChild.InnerText = "";
				}
				else
				{
					parameterNode.InnerText = "";
				}
				// The text is cleared first and then set through the document, so the change
				// passes through the document's own handling rather than a direct XmlNode edit.
				appl.Document.SetInnerText(
					parameterNode.HasChildNodes && parameterNode.ChildNodes.Count == 1 ? parameterNode.FirstChild : parameterNode,
					value, true, true);
			}
			catch (Exception ex)
			{
				// An exception while writing is shown to the user, and the method still returns
				// true, so the step can continue.
				MessagesGUI.DisplayError(ex);
			}

			return true;
		}

		/// <summary>
		///   Проверка введенных значений параметров текущего шага</summary>
		/// <returns>Для всех ли параметров задано значение</returns>
		private bool ValidateStep(Control.ControlCollection controls)
		{
			// Hidden controls, and whole hidden groups, are skipped; the first parameter that
			// fails gets focus and stops the walk, so only one error shows at a time.
			bool result = true;

			foreach (Control c in controls)
			{
				if (c.Visible)
				{
					var wc = c as WizardParameterControl;
					var gp = c as NGroupBox;
					if (wc != null)
					{
						if (ValidateParameter(wc.ParameterNode, wc.ParameterSchema, wc.ParameterText))
						{
							continue;
						}
						wc.SelectControl();
						result = false;
						break;
					}
					// A group fails when any visible control inside it fails, checked recursively.
					if (gp != null && !ValidateStep(gp.Controls))
					{
						result = false;
						break;
					}
				}
			}
			return result;
		}

		/// <summary>
		///   Устанавливает видимые по условию VisibleIf (если есть) элементы в текущем положении</summary>
		private static void CheckAndSetVisibleIfs(Control.ControlCollection controls)
		{
			foreach (Control c in controls)
			{
				var wc = c as WizardParameterControl;
				var gp = c as NGroupBox;
				if (wc != null)
				{
					wc.CheckAndSetVisibleIf();
				}
				else if (gp != null)
				{
					CheckAndSetVisibleIfs(gp.Controls);
				}
			}
		}

		// кнопка "назад"
		private void backButton_Click(object sender, EventArgs e)
		{
			// The previous page's value is not validated again when moving back.
			if (tabControl.SelectedIndex > 0)
			{
				//если мы не с последней страницы - убираем кнопку "ок"
        if (tabControl.SelectedIndex == tabControl.TabPages.Count - 1)
				{
					forwardButton.Text = Messages.Get("ForwardButtonWizard");
				}
				// selectedTabIndex is set before SelectedIndex changes, so the SelectedTabChanged
				// handler keeps the new page instead of reverting it.
				selectedTabIndex = tabControl.SelectedIndex - 1;
        tabControl.SelectedTab.ImageIndex = -1;
				tabControl.SelectedIndex--;
        tabControl.SelectedTab.ImageIndex = 0;
				backButton.Enabled = tabControl.SelectedIndex > 0;
        // When the first child of the tab control is its tab strip, the newly selected tab header
        // is scrolled into view and redrawn.
        var tabs = tabControl.Controls[0] as NTabStrip;
        if (tabs != null)
        {
          tabs.EnsureVisible(tabs.SelectedTab);
          tabs.UpdateTabs();
        }
			}
		}

		// кнопка "вперёд"
		private void forwardButton_Click(object sender, EventArgs e)
		{
			// Only the current page's values are validated and written before moving on; the last
			// page validates and then closes with OK.
			if (tabControl.SelectedIndex < tabControl.TabPages.Count - 1)
			{
				// в текущем шаге все параметры были заданы
				if (ValidateStep(tabControl.SelectedTab.Controls))
				{
					selectedTabIndex = tabControl.SelectedIndex + 1;
          tabControl.SelectedTab.ImageIndex = -1;
					tabControl.SelectedIndex++;
          tabControl.SelectedTab.ImageIndex = 0;
					backButton.Enabled = tabControl.SelectedIndex > 0;

					//если последняя страница - показываем кнопку "Ок"
          if (tabControl.SelectedIndex == tabControl.TabPages.Count - 1)
					{
						forwardButton.Text = Messages.Get("DialogOk");
					}

          var tabs = tabControl.Controls[0] as NTabStrip;
          if (tabs != null)
          {
            tabs.EnsureVisible(tabs.SelectedTab);
            tabs.UpdateTabs();
          }
        }
      }
			// подтвердить
			else if (ValidateStep(tabControl.SelectedTab.Controls))
			{
				DialogResult = DialogResult.OK;
				Close();
				// Modified is set after Close, and only on success, since each step's values have
				// already been written into the document.
				appl.Document.Modified = true;
      }
    }

    private void tabControl_SelectedTabChanged(object sender, EventArgs e)
    {
      // Any change of the selected tab, including a click on a tab header, is reset to the index
      // that the buttons recorded.
      tabControl.SelectedIndex = selectedTabIndex;
    }

		void control_ValueChanged(object sender)
		{
			// The required-field check covers only the current step, and comes after the
			// visibility, which it reads. Visibility is recomputed on every step, because a VisibleIf
			// condition may depend on a value entered on another step.
			// видимость элементов, контролирующихся VisibleIf
			foreach (NTabPage step in tabControl.TabPages)
			{
				CheckAndSetVisibleIfs(step.Controls);
			}
			// Visibility is refreshed on every page, but Forward depends only on the current page.
			forwardButton.Enabled = CheckFillForAllRequired(tabControl.SelectedTab.Controls);
		}

		// отмена
		private void cancelButton_Click(object sender, EventArgs e)
		{
			// удаляем добавленные элементы
			foreach (Pair<XmlNodeCM, XmlSchemaElement> n in mainElements.Values)
			{
				appl.Document.RemoveNode(n.First);
			}
			// возвращаем индикатор модифицированности
			appl.Document.Modified = isDocumentModified;
		}

		private void panel1_MouseHover(object sender, EventArgs e)
		{
			// The forward button sits inside panel1 at the same size, and the list of missing
			// required parameters appears on hover only while Forward is disabled.
			if (!forwardButton.Enabled)
			{
				string str = CheckFillForAllRequiredString(tabControl.SelectedTab.Controls);
				if (!string.IsNullOrEmpty(str))
				{
					formTooltip.Heading.Text = string.Format("<b>{0}</b>", Messages.Get("RequiredNotFilledWizard"));
					formTooltip.Content.Text = str;
					formTooltip.SetTooltip(panel1);
				}
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Designer layout, with the forward button placed at the panel's origin between Back and
		/// Cancel; the %...% texts are initial values set before Localize runs in the constructor.
		/// </summary>
		private void InitializeComponent()
		{
			tabControl = new NTabControl();
			backButton = new NButton();
			forwardButton = new NButton();
			cancelButton = new NButton();
			nDecorator1 = new NDecorator();
			panel1 = new Panel();
			formTooltip = new NTooltip();
			((System.ComponentModel.ISupportInitialize)nDecorator1).BeginInit();
			nDecorator1.SuspendLayout();
			panel1.SuspendLayout();
			SuspendLayout();
			//
			// tabControl
			//
			tabControl.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			tabControl.Location = new Point(4, 4);
			tabControl.Name = "tabControl";
			tabControl.Padding = new Padding(4, 24, 4, 4);
			tabControl.Selectable = true;
			tabControl.SelectedIndex = -1;
			tabControl.ShowFocusRect = false;
			tabControl.Size = new Size(373, 357);
			tabControl.TabIndex = 0;
			tabControl.CloseTabOnMiddleClick = false;
			tabControl.SelectedTabChanged += new EventHandler(tabControl_SelectedTabChanged);
			//
			// backButton
			//
			backButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			backButton.Location = new Point(131, 367);
			backButton.Name = "backButton";
			backButton.Size = new Size(75, 23);
			backButton.TabIndex = 1;
			backButton.Text = "%BackButtonWizard%";
			backButton.UseVisualStyleBackColor = false;
			backButton.Click += new EventHandler(backButton_Click);
			//
			// forwardButton
			//
			forwardButton.Location = new Point(0, 0);
			forwardButton.Name = "forwardButton";
			forwardButton.Size = new Size(75, 23);
			forwardButton.TabIndex = 0;
			forwardButton.Text = "%ForwardButtonWizard%";
			forwardButton.UseVisualStyleBackColor = false;
			forwardButton.Click += new EventHandler(forwardButton_Click);
			//
			// cancelButton
			//
			cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			cancelButton.DialogResult = DialogResult.Cancel;
			cancelButton.Location = new Point(293, 367);
			cancelButton.Name = "cancelButton";
			cancelButton.Size = new Size(75, 23);
			cancelButton.TabIndex = 2;
			cancelButton.Text = "%DialogCancel%";
			cancelButton.UseVisualStyleBackColor = false;
			cancelButton.Click += new EventHandler(cancelButton_Click);
			//
			// nDecorator1
			//
			nDecorator1.Controls.Add(tabControl);
			nDecorator1.Controls.Add(cancelButton);
			nDecorator1.Controls.Add(backButton);
			nDecorator1.Controls.Add(panel1);
			nDecorator1.Dock = DockStyle.Fill;
			nDecorator1.Location = new Point(0, 0);
			nDecorator1.Name = "nDecorator1";
			nDecorator1.Size = new Size(381, 402);
			nDecorator1.TabIndex = 0;
			nDecorator1.Text = "nDecorator1";
			//
			// panel1
			//
			panel1.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			panel1.BackColor = Color.Transparent;
			panel1.Controls.Add(forwardButton);
			panel1.Location = new Point(212, 367);
			panel1.Name = "panel1";
			panel1.Size = new Size(75, 23);
			panel1.TabIndex = 4;
			panel1.MouseHover += new EventHandler(panel1_MouseHover);
			//
			// formTooltip
			//
			formTooltip.Content.AutoSizeMask = AutoSizeMask.Width | AutoSizeMask.Height;
			formTooltip.Content.ImageAlign = ContentAlignment.TopLeft;
			formTooltip.Content.TextAlign = ContentAlignment.TopLeft;
			formTooltip.Content.TreatAsOneEntity = false;
			formTooltip.Heading.AutoSizeMask = AutoSizeMask.Width | AutoSizeMask.Height;
			formTooltip.Heading.ImageAlign = ContentAlignment.TopLeft;
			formTooltip.Heading.TextAlign = ContentAlignment.TopLeft;
			formTooltip.Heading.TreatAsOneEntity = false;
			formTooltip.HideDelay = 100;
			formTooltip.ShowDelay = 700;
			//
			// WizardForm
			//
			AutoScaleDimensions = new SizeF(6F, 13F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = cancelButton;
			ClientSize = new Size(381, 402);
			CloseButton = false;
			ControlBox = false;
			Controls.Add(nDecorator1);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "WizardForm";
			ShowInTaskbar = false;
			Sizable = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "WizardForm";
			((System.ComponentModel.ISupportInitialize)nDecorator1).EndInit();
			nDecorator1.ResumeLayout(false);
			panel1.ResumeLayout(false);
			ResumeLayout(false);
		}
	}
}
