using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using System.Xml;
using System.Xml.Schema;

namespace Lanlara.Xml
{
	/// <summary>
	/// Shared helpers: folders and paths, schema files, XmlNode lookups, dates, images, assemblies.
	/// Folders returned here always end with a directory separator.
	/// </summary>
	public static class Util
	{
		/// <summary>
		/// Prefix of a schema location that is relative to the document that names it.
		/// </summary>
		private const string relativePrefix = "rel:";
		private const string tempFolderName = "Lanlara";

		#region Folders and paths

		private static string WithSeparator(string folder)
		{
			if (folder.Length > 0 && folder[folder.Length - 1] != '\\' && folder[folder.Length - 1] != '/')
				folder += Path.DirectorySeparatorChar;
			return folder;
		}

		/// <summary>
		/// The folder part of a file path, with its separator; "" when the path has no folder.
		/// Both '\' and '/' separate folders.
		/// </summary>
		public static string GetFolder(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return "";
			int index = fileName.LastIndexOfAny(new[] { '\\', '/' });
			return index >= 0 ? fileName.Substring(0, index + 1) : "";
		}

		/// <summary>
		/// A folder under the user's temp folder, created when missing; with clear set, the files
		/// and folders already in it are deleted first. A null or empty subFolder gives the common
		/// temp folder of the program. Returns null when the folder cannot be made.
		/// </summary>
		public static string GetTempFolder(string subFolder, bool clear)
		{
			try
			{
				string folder = Path.Combine(Path.GetTempPath(), tempFolderName);
				if (!string.IsNullOrEmpty(subFolder))
					folder = Path.Combine(folder, subFolder.Replace('\\', Path.DirectorySeparatorChar).Trim(Path.DirectorySeparatorChar));
				if (clear && Directory.Exists(folder))
					ClearDirectory(folder, true);
				Directory.CreateDirectory(folder);
				return WithSeparator(folder);
			}
			catch (Exception ex)
			{
				LogRoute.Log.Write(ex);
				return null;
			}
		}

		/// <summary>
		/// The folder of the running program. Under Mono a service runs inside mono-service, so
		/// there the folder of this library, which lies beside the program, is taken.
		/// </summary>
		public static string GetProgramFolder(bool isRunningOnMono = false)
		{
			string folder = isRunningOnMono
				? Path.GetDirectoryName(typeof(Util).Assembly.Location)
				: AppDomain.CurrentDomain.BaseDirectory;
			return WithSeparator(folder);
		}

		/// <summary>
		/// A path relative to the folder of basePath, or the path itself when it is rooted. A
		/// "rel:" location is always relative.
		/// </summary>
		public static string CreateAbsolutePath(string basePath, string path)
		{
			if (path == null)
				return null;
			bool relative = path.StartsWith(relativePrefix, StringComparison.OrdinalIgnoreCase);
			if (relative)
				path = path.Substring(relativePrefix.Length);
			if (!relative && (Path.IsPathRooted(path) || path.StartsWith("\\") || (path.Length > 1 && path[1] == ':')))
				return path;
			return CreatePath(GetFolder(basePath), path);
		}

		/// <summary>
		/// The location of path as seen from the folder of basePath: "rel:" and the relative path
		/// when both lie on one root, else path itself.
		/// </summary>
		public static string CreateRelativePath(string basePath, string path)
		{
			if (string.IsNullOrEmpty(basePath) || string.IsNullOrEmpty(path))
				return path;
			string folder = Path.GetFullPath(WithSeparator(GetFolder(basePath).Length > 0 ? GetFolder(basePath) : "."));
			string fullPath = Path.GetFullPath(path);
			if (!string.Equals(Path.GetPathRoot(folder), Path.GetPathRoot(fullPath), StringComparison.OrdinalIgnoreCase))
				return path;
			string relative = Uri.UnescapeDataString(new Uri(folder).MakeRelativeUri(new Uri(fullPath)).ToString());
			return relativePrefix + relative.Replace('/', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// fileName under folder, unless fileName is rooted.
		/// </summary>
		public static string CreatePath(string folder, string fileName)
		{
			if (string.IsNullOrEmpty(folder) || Path.IsPathRooted(fileName))
				return fileName;
			return WithSeparator(folder) + fileName;
		}

		/// <summary>
		/// Child indexes of a node path joined by ':', e.g. 2:0:5.
		/// </summary>
		public static string CreatePathAsString(List<int> path)
		{
			return string.Join(":", path);
		}

		/// <summary>
		/// Replaces the characters a file name may not hold by '_'. Only the name after the last
		/// folder separator is changed, so a full path keeps its folders.
		/// </summary>
		public static string EscapeFileName(string fileName)
		{
			if (string.IsNullOrEmpty(fileName))
				return fileName;
			int index = fileName.LastIndexOfAny(new[] { '\\', '/' });
			string name = fileName.Substring(index + 1);
			foreach (char c in "<>:\"|?*\\/".Concat(Path.GetInvalidFileNameChars()))
				name = name.Replace(c, '_');
			return fileName.Substring(0, index + 1) + name;
		}

		/// <summary>
		/// The path shortened to maxLength characters for display: its beginning, "..." and the
		/// file name, e.g. C:\Progr...\file.txt.
		/// </summary>
		public static string GetCompactFileName(string fileName, int maxLength)
		{
			const string ellipsis = "...";
			if (fileName == null || fileName.Length <= maxLength)
				return fileName;
			int index = fileName.LastIndexOfAny(new[] { '\\', '/' });
			string name = fileName.Substring(index + 1);
			int keep = maxLength - ellipsis.Length - (fileName.Length - index);
			if (index < 0 || keep <= 0)
				return ellipsis + name.Substring(Math.Max(0, name.Length - (maxLength - ellipsis.Length)));
			return fileName.Substring(0, keep) + ellipsis + fileName.Substring(index);
		}

		/// <summary>
		/// Deletes the files of the folder, and with recursive set its subfolders too.
		/// </summary>
		public static void ClearDirectory(string folder, bool recursive)
		{
			if (!Directory.Exists(folder))
				return;
			foreach (string file in Directory.GetFiles(folder))
			{
				File.SetAttributes(file, FileAttributes.Normal);
				File.Delete(file);
			}
			if (recursive)
			{
				foreach (string dir in Directory.GetDirectories(folder))
				{
					ClearDirectory(dir, true);
					Directory.Delete(dir, false);
				}
			}
		}

		/// <summary>
		/// Copies the file and checks that the copy holds the same bytes; throws IOException when
		/// it does not.
		/// </summary>
		public static void CopyFileWithCheck(string sourceFileName, string destFileName, bool overwrite = false)
		{
			File.Copy(sourceFileName, destFileName, overwrite);
			if (!File.ReadAllBytes(sourceFileName).SequenceEqual(File.ReadAllBytes(destFileName)))
				throw new IOException(string.Format("{0} -> {1}", sourceFileName, destFileName));
		}

		/// <summary>
		/// The file version of an executable or library.
		/// </summary>
		public static Version GetFileVersion(string fileName)
		{
			FileVersionInfo info = FileVersionInfo.GetVersionInfo(fileName);
			return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
		}

		#endregion

		#region Schema files

		/// <summary>
		/// The schemaLocation attribute of the root of an XML file, or null.
		/// </summary>
		public static string GetSchemaLocation(string xmlFileName)
		{
			using (XmlTextReader reader = new XmlTextReader(xmlFileName))
			{
				reader.XmlResolver = null;
				if (reader.MoveToContent() == XmlNodeType.Element)
					return reader.GetAttribute("schemaLocation");
			}
			return null;
		}

		/// <summary>
		/// The localization file of a schema: the name of its root element with the localization
		/// extension, e.g. Config.localization.
		/// </summary>
		public static string GetLocalizationFileName(XmlSchema schema)
		{
			XmlSchemaElement root = schema.Items.OfType<XmlSchemaElement>().FirstOrDefault();
			return root != null ? root.Name + Messages.localizationFileExtension : null;
		}

		/// <summary>
		/// Column name of a value nested in grouping nodes: the parent names and the name joined by
		/// '_', e.g. Parent_Group_Name.
		/// </summary>
		public static string GetColumnName(string name, string parentName, string grandParentName)
		{
			return (grandParentName != null ? grandParentName + "_" : "") + parentName + "_" + name;
		}

		#endregion

		#region XmlNode

		public static XmlAttribute GetAttributeNode(XmlNode node, string attrName)
		{
			return node.Attributes != null ? node.Attributes[attrName] : null;
		}

		public static void RemoveAttribute(XmlNode node, string attrName)
		{
			XmlAttribute attr = GetAttributeNode(node, attrName);
			if (attr != null)
				node.Attributes.Remove(attr);
		}

		public static void RemoveAttribute(XmlNode node, XmlAttribute attr)
		{
			if (node.Attributes != null)
				node.Attributes.Remove(attr);
		}

		/// <summary>
		/// Walks child elements by name; parts are separated by '\' or '/', ".." is the parent and
		/// empty parts are skipped. Null when a part is not found.
		/// </summary>
		public static XmlNode GetNode(XmlNode startNode, string path)
		{
			XmlNode result = startNode;
			foreach (string part in path.Split('\\', '/'))
			{
				if (result == null)
					break;
				if (part.Length == 0)
					continue;
				if (part == "..")
				{
					result = result.ParentNode;
					continue;
				}
				XmlNode found = null;
				foreach (XmlNode child in result.ChildNodes)
				{
					if (child.NodeType == XmlNodeType.Element && child.Name == part)
					{
						found = child;
						break;
					}
				}
				result = found;
			}
			return result;
		}

		/// <summary>
		/// The xs:element of a schema path such as Settings/PlugIn: each part names an element
		/// declared inside the previous one (through its complex type, sequences and choices),
		/// the first part a top-level element. ".." moves to the enclosing element. An element
		/// given by ref or by a named type is followed to its declaration.
		/// </summary>
		public static XmlNode GetSchemaTypeDef(XmlNode node, string path)
		{
			if (node == null || path == null)
				return null;
			XmlNode schemaRoot = node.OwnerDocument != null ? node.OwnerDocument.DocumentElement : node;
			XmlNode result = node is XmlDocument ? ((XmlDocument)node).DocumentElement : node;
			foreach (string part in path.Split('\\', '/'))
			{
				if (result == null)
					break;
				if (part.Length == 0)
					continue;
				if (part == "..")
				{
					do
						result = result.ParentNode;
					while (result != null && result.LocalName != "element" && result.LocalName != "schema");
				}
				else
					result = FindSchemaElement(schemaRoot, result, part);
			}
			return result;
		}

		private static XmlNode FindSchemaElement(XmlNode schemaRoot, XmlNode parent, string name)
		{
			XmlNode typeNode = parent;
			string typeName = parent.LocalName == "element" && parent.Attributes["type"] != null ? parent.Attributes["type"].Value : null;
			if (typeName != null)
				typeNode = FindGlobal(schemaRoot, "complexType", typeName.Substring(typeName.IndexOf(':') + 1)) ?? parent;
			foreach (XmlNode child in typeNode.ChildNodes)
			{
				if (child.NodeType != XmlNodeType.Element || child.LocalName == "annotation")
					continue;
				if (child.LocalName == "element")
				{
					XmlAttribute nameAttr = child.Attributes["name"];
					XmlAttribute refAttr = child.Attributes["ref"];
					if (nameAttr != null && nameAttr.Value == name)
						return child;
					if (nameAttr == null && refAttr != null && refAttr.Value.Substring(refAttr.Value.IndexOf(':') + 1) == name)
						return FindGlobal(schemaRoot, "element", name) ?? child;
				}
				else
				{
					XmlNode found = FindSchemaElement(schemaRoot, child, name);
					if (found != null)
						return found;
				}
			}
			return null;
		}

		private static XmlNode FindGlobal(XmlNode schemaRoot, string localName, string name)
		{
			foreach (XmlNode child in schemaRoot.ChildNodes)
			{
				if (child.NodeType == XmlNodeType.Element && child.LocalName == localName && child.Attributes["name"] != null && child.Attributes["name"].Value == name)
					return child;
			}
			return null;
		}

		#endregion

		#region Values

		private static readonly string[] isoDateTimeFormats =
		{
			"yyyy-MM-ddTHH:mm:ss.FFFFFFFK", "yyyy-MM-ddTHH:mm:ss", "yyyy-MM-dd HH:mm:ss", "yyyy-MM-ddTHH:mm", "yyyy-MM-dd", "HH:mm:ss", "HH:mm"
		};

		/// <summary>
		/// Reads a date and/or time written as in XML (xs:dateTime, xs:date, xs:time), else in the
		/// current culture, else in the invariant culture.
		/// </summary>
		public static bool TryParseDateTime(string value, out DateTime dateTime)
		{
			if (value == null)
			{
				dateTime = DateTime.MinValue;
				return false;
			}
			value = value.Trim();
			return DateTime.TryParseExact(value, isoDateTimeFormats, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime) ||
				DateTime.TryParse(value, CultureInfo.CurrentCulture, DateTimeStyles.None, out dateTime) ||
				DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out dateTime);
		}

		/// <summary>
		/// Seconds from 1970-01-01 to the given time, taken as it is.
		/// </summary>
		public static int ConvertToUnixTimestamp(DateTime date)
		{
			return (int)(date - new DateTime(1970, 1, 1, 0, 0, 0, 0)).TotalSeconds;
		}

		/// <summary>
		/// Copies every entry of source into target; an existing key takes the new value.
		/// </summary>
		public static void AddRange<TKey, TValue>(IDictionary<TKey, TValue> target, IDictionary<TKey, TValue> source)
		{
			foreach (KeyValuePair<TKey, TValue> pair in source)
				target[pair.Key] = pair.Value;
		}

		/// <summary>
		/// The arrays one after another in one array.
		/// </summary>
		public static byte[] Combine(params byte[][] arrays)
		{
			byte[] result = new byte[arrays.Sum(a => a.Length)];
			int offset = 0;
			foreach (byte[] array in arrays)
			{
				Buffer.BlockCopy(array, 0, result, offset, array.Length);
				offset += array.Length;
			}
			return result;
		}

		/// <summary>
		/// A DSN is kept in settings files as Base64 of its UTF-8 text.
		/// </summary>
		public static string EncodeDSN(string dsn)
		{
			return string.IsNullOrEmpty(dsn) ? dsn : Convert.ToBase64String(Encoding.UTF8.GetBytes(dsn));
		}

		/// <summary>
		/// Reverses EncodeDSN; a value that is not Base64 is returned as it is.
		/// </summary>
		public static string DecodeDSN(string encodedDsn)
		{
			if (string.IsNullOrEmpty(encodedDsn))
				return encodedDsn;
			try
			{
				return Encoding.UTF8.GetString(Convert.FromBase64String(encodedDsn));
			}
			catch (FormatException)
			{
				return encodedDsn;
			}
		}

		#endregion

		#region Images and printing

		public static Image GetOverlayImage(Icon icon, Icon overlay)
		{
			return GetOverlayImage(icon.ToBitmap(), overlay.ToBitmap());
		}

		public static Image GetOverlayImage(Icon icon, Image overlay)
		{
			return GetOverlayImage(icon.ToBitmap(), overlay);
		}

		/// <summary>
		/// A copy of the image with the overlay drawn in its lower left corner.
		/// </summary>
		public static Image GetOverlayImage(Image image, Image overlay)
		{
			Bitmap result = new Bitmap(image);
			using (Graphics g = Graphics.FromImage(result))
			{
				g.DrawImage(overlay, 0, result.Height - overlay.Height, overlay.Width, overlay.Height);
			}
			return result;
		}

		/// <summary>
		/// Prints the text of the text box (given by its window handle) from charFrom on, as much as
		/// fits in the page margins, and returns the offset after the last printed character.
		/// </summary>
		public static int Print(int charFrom, int charTo, IntPtr textBoxHandle, PrintPageEventArgs e)
		{
			Control textBox = Control.FromHandle(textBoxHandle);
			if (textBox == null || charFrom >= charTo)
				return charTo;
			string text = textBox.Text.Substring(charFrom, Math.Min(charTo, textBox.Text.Length) - charFrom);
			int fitted, lines;
			e.Graphics.MeasureString(text, textBox.Font, e.MarginBounds.Size, StringFormat.GenericTypographic, out fitted, out lines);
			if (fitted == 0)
				return charTo;
			e.Graphics.DrawString(text.Substring(0, fitted), textBox.Font, Brushes.Black, e.MarginBounds, StringFormat.GenericTypographic);
			return charFrom + fitted;
		}

		#endregion

		#region System

		/// <summary>
		/// Collects garbage; with waitForFinalizers set, waits for the finalizers and collects
		/// once more.
		/// </summary>
		public static void ClearMem(bool waitForFinalizers)
		{
			GC.Collect();
			if (waitForFinalizers)
			{
				GC.WaitForPendingFinalizers();
				GC.Collect();
			}
		}

		/// <summary>
		/// The first IPv4 address of this computer that is not a loopback one, else the loopback
		/// address.
		/// </summary>
		public static IPAddress GetLocalAddress()
		{
			try
			{
				foreach (IPAddress address in Dns.GetHostAddresses(Dns.GetHostName()))
				{
					if (address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(address))
						return address;
				}
			}
			catch (SocketException)
			{
			}
			return IPAddress.Loopback;
		}

		/// <summary>
		/// Loads a plug-in assembly from the schema's folder, else from the program's folder, else
		/// from the name as given; null when there is none.
		/// </summary>
		public static Assembly LoadAssemblyFromFile(string fileName, string schemaPath)
		{
			string[] candidates =
			{
				string.IsNullOrEmpty(schemaPath) ? null : CreatePath(GetFolder(schemaPath), Path.GetFileName(fileName)),
				CreatePath(Path.GetDirectoryName(typeof(Util).Assembly.Location), Path.GetFileName(fileName)),
				fileName
			};
			foreach (string candidate in candidates)
			{
				if (candidate != null && File.Exists(candidate))
					return Assembly.LoadFrom(candidate);
			}
			return null;
		}

		/// <summary>
		/// Compiles a script (C#, VB or JScript by the file's extension) in memory against the
		/// assemblies loaded in this domain. Returns null and the compiler's messages in errors when
		/// it fails.
		/// </summary>
		public static Assembly LoadAssemblyFromSourceCode(byte[] source, string fileName, out string errors)
		{
			errors = null;
			try
			{
				string extension = Path.GetExtension(fileName).TrimStart('.');
				using (CodeDomProvider provider = CodeDomProvider.CreateProvider(CodeDomProvider.GetLanguageFromExtension(extension)))
				{
					CompilerParameters parameters = new CompilerParameters { GenerateInMemory = true, GenerateExecutable = false };
					foreach (Assembly asm in AppDomain.CurrentDomain.GetAssemblies())
					{
						if (!asm.IsDynamic && !string.IsNullOrEmpty(asm.Location))
							parameters.ReferencedAssemblies.Add(asm.Location);
					}
					CompilerResults results = provider.CompileAssemblyFromSource(parameters, Encoding.UTF8.GetString(source));
					if (!results.Errors.HasErrors)
						return results.CompiledAssembly;
					StringBuilder sb = new StringBuilder();
					foreach (CompilerError error in results.Errors)
						sb.AppendLine(error.ToString());
					errors = sb.ToString();
				}
			}
			catch (Exception ex)
			{
				errors = ex.Message;
			}
			return null;
		}

		#endregion
	}
}
