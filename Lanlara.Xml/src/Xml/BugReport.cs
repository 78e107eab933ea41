/*
 * Gathers diagnostic material into one folder and packs that folder into a ZIP archive whose
 * archive comment holds a text report. MakeBugReport writes an optional XML fragment, copies the
 * settings and log files, and dumps recent Application and System event log entries. It builds the
 * report text from the user comment, version text, OS, memory, process bitness, installed .NET
 * Framework folders, stack trace and extra comments, then zips every file of the folder and sets
 * the comment. Most steps swallow their own errors, so one missing piece does not stop the rest.
 * MakeSilentBugReport runs it in a temporary folder, copies the archive next to the log file and
 * removes that folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Windows.Forms;
using ICSharpCode.SharpZipLib.Zip;


namespace Lanlara.Xml
{
	public class BugReport
	{
		#region Public Class Methods
		/// <summary>
		/// Inputs of MakeBugReport; the folder of TempZipFile is also where the collected files are
		/// placed before packing, so anything else lying there ends up in the archive too.
		/// </summary>
		public class BugReportParameters
		{
			public string RowNodeXml;
			public string NodeName;
			public string TempZipFile;
			public string UserComment;
			public string VersionInfo;
			public string AdditionalComments;
			public bool	ExportSchemaOtherFiles;

			public string SettingsPath;
			public ProgressIndication Progress;
			public string LogPath;

		}


		/// <summary>
		/// Most gathering steps run inside their own empty catch, so an unreadable settings file, a
		/// missing log or a denied event log only leaves that file out. When a ProgressIndication
		/// is given, its job is stopped in the finally block even if packing fails.
		/// </summary>
		public static void MakeBugReport(BugReportParameters param)
		{
			String folder = Util.GetFolder(param.TempZipFile);

			if ( !String.IsNullOrEmpty(param.RowNodeXml) )
			{
				try
				{
					// The fragment is saved as <NodeName>.outer.xml in UTF-8 with no byte order
					// mark; an existing file of that name is replaced.
					String xmlFile = folder + param.NodeName + ".outer.xml";
					if ( File.Exists(xmlFile) ) File.Delete(xmlFile);
					using ( FileStream f = new FileStream(xmlFile, FileMode.Create) )
					{
						Byte[] bytes = new UTF8Encoding().GetBytes(param.RowNodeXml);
						f.Write(bytes, 0, bytes.Length);
					}
				}
				catch { }
			}

			try
			{
				File.Copy(param.SettingsPath, folder + Path.GetFileName(param.SettingsPath), true);
			}
			catch { }

			#region Event Log

			try
			{
				if ( EventLog.SourceExists("Application") )
				{
					using (EventLog evtLog = new EventLog { Source = "Application" })
					{
						string eventInfo = "";
						int cnt = 50;
						// Walks backwards from the last entry; cnt counts down from 50 and the
						// loop runs while it is at least 0, so up to 51 entries are written, or
						// fewer when the log is shorter.
						for ( int i = evtLog.Entries.Count - 1; i >= 0 && cnt >= 0; --i, --cnt)
						{
							EventLogEntry eventLogEntry = evtLog.Entries[i];
							// InstanceId & 0xFFFF keeps only the low 16 bits of the instance ID.
							eventInfo += String.Format(
								"{0, -20} {1, -10} {2, -10} {3}\n{4}\n\n",
								eventLogEntry.TimeGenerated,
								eventLogEntry.EntryType,
								eventLogEntry.InstanceId & 0xFFFF,
								eventLogEntry.Source,
								eventLogEntry.Message);
						}
						using ( TextWriter txt = new StreamWriter(folder + "ApplicationEvent.txt") )
						{
							txt.Write(eventInfo);
						}
					}
				}
				// Same dump for the System source, written to SystemEvent.txt; a failure in the
				// Application part skips this one too, since both share one try block.
				if ( EventLog.SourceExists("System") )
				{
					using (EventLog evtLog = new EventLog { Source = "System" })
					{
						string eventInfo = "";
						int cnt = 50;
						for ( int i = evtLog.Entries.Count - 1; i >= 0 && cnt >= 0; --i, --cnt)
						{
							EventLogEntry eventLogEntry = evtLog.Entries[i];
							eventInfo += String.Format(
								"{0, -20} {1, -10} {2, -10} {3}\n{4}\n\n",
								eventLogEntry.TimeGenerated,
								eventLogEntry.EntryType,
								eventLogEntry.InstanceId & 0xFFFF,
								eventLogEntry.Source,
								eventLogEntry.Message);
						}
						using ( TextWriter txt = new StreamWriter(folder + "SystemEvent.txt") )
						{
							txt.Write(eventInfo);
						}
					}
				}
			}
			catch { }

			#endregion

			#region Version Info

			StringBuilder strVerInfo = new StringBuilder();
			if (param.UserComment != null)
			{
				strVerInfo.AppendLine(param.UserComment);
			}
			strVerInfo.AppendLine("************");
			strVerInfo.AppendLine(param.VersionInfo);
			strVerInfo.AppendLine("************");

			#region OS Version, processor and memory

			try
			{
				// WMI gives TotalVisibleMemorySize in kilobytes, so dividing by 1024 yields
				// megabytes; for example, 8388608 becomes 8192 Mb.
				SelectQuery query = new SelectQuery("Select Caption, TotalVisibleMemorySize, ServicePackMajorVersion from Win32_OperatingSystem");
				ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
				ManagementObjectCollection resultList = searcher.Get();
				foreach ( ManagementBaseObject result in resultList )
				{
					strVerInfo.AppendLine(String.Format("OS = {0} SP{1}", result["Caption"], result["ServicePackMajorVersion"]));
					strVerInfo.AppendLine(String.Format("TotalVisibleMemorySize = {0} Mb", Convert.ToInt64(result["TotalVisibleMemorySize"].ToString()) / 1024));
				}
				resultList.Dispose();
			}
			catch {}
			strVerInfo.AppendLine(String.Format("x64 OS = {0}", Environment.Is64BitOperatingSystem));
			// WorkingSet is in bytes, so this prints kilobytes.
			strVerInfo.AppendLine(String.Format("Used Memory = {0} Kb", Environment.WorkingSet / 1024));
			strVerInfo.AppendLine(String.Format("x64 Process = {0}", Environment.Is64BitProcess));
			#endregion

			#region list of .NET framework
			strVerInfo.Append(".NET Framework = ");
			string frameworkFolder = Environment.ExpandEnvironmentVariables(@"%WINDIR%\Microsoft.NET\Framework");
			// Only folder names matching v??.* are listed, each followed by ", "; a missing
			// Framework folder gives an empty list.
			string[] dirFrameworks = Directory.Exists(frameworkFolder) ? Directory.GetDirectories(frameworkFolder, @"v??.*") : new string[0];
			foreach ( string dirFramework in dirFrameworks )
			{
				strVerInfo.Append(Path.GetFileName(dirFramework) + ", ");
			}
			strVerInfo.AppendLine();
			// Records the current thread's call stack at the moment the report is built.
			strVerInfo.AppendLine(String.Format("Stack = {0}", Environment.StackTrace));

			#endregion

			strVerInfo.AppendLine(param.AdditionalComments);

			#endregion

			try
			{
				File.Copy(param.LogPath, folder + Path.GetFileName(param.LogPath), true);
			}
			catch { }

			#region packing all
			Guid guidProgress = Guid.Empty;
			try
			{
				try
				{
					if (param.Progress != null)
					{
						guidProgress = param.Progress.Progress_JobStarted(Messages.Get("MenuHelpReportBug"), true);
						param.Progress.Progress_TaskStarted(Messages.Get("FilePreparing"), 0, false, guidProgress);
					}

					// The old archive is deleted and the file list is taken before the new archive
					// is created, so an archive lying in this folder is not packed into itself.
					if ( File.Exists(param.TempZipFile) ) File.Delete(param.TempZipFile);

					string[] filenames = Directory.GetFiles(folder);
					using ( FileStream zipStream = new FileStream(param.TempZipFile, FileMode.Create) )
					{
						// ZipStrings.CodePage is static, so the code page set here for entry names
						// also applies to every later SharpZipLib use in the process.
						ZipStrings.CodePage = 1251;
						using ( ZipOutputStream s = new ZipOutputStream(zipStream) )
						{
							// Compression level 4 on SharpZipLib's 0 to 9 scale; files are copied
							// 64 KB per read.
							s.SetLevel(4);
							byte[] buffer = new byte[64*1024];

							foreach ( string file in filenames )
							{
								ZipEntry entry = new ZipEntry(Path.GetFileName(file));
								entry.DateTime = DateTime.Now;
								entry.Size = new FileInfo(file).Length;

								s.PutNextEntry(entry);

								using ( FileStream fs = File.OpenRead(file) )
								{
									int sourceBytes;
									do
									{
										// Each chunk, including the final zero-length read,
										// advances progress by one step, so a 150 KB file gives
										// four steps (64, 64 and 22 KB, then 0).
										sourceBytes = fs.Read(buffer, 0, buffer.Length);
										s.Write(buffer, 0, sourceBytes);
										if (param.Progress != null)
										{
											param.Progress.Progress_Step(guidProgress);
										}
									} while ( sourceBytes > 0 );
								}
							}
							s.Finish();
							s.Close();
						}
					}

					// The comment is set only after the archive is finished, by reopening it for
					// update; it carries the report text built above.
					using ( ZipFile zipFile = new ZipFile(File.Open(param.TempZipFile, FileMode.Open, FileAccess.ReadWrite)) )
					{
						zipFile.BeginUpdate();
						zipFile.SetComment(strVerInfo.ToString());
						zipFile.CommitUpdate();
					}
				}
				catch { 
				}
			}
			finally
			{
				if (param.Progress != null)
				{
					param.Progress.Progress_JobStopped(guidProgress);
				}
			}
			#endregion
		}


		/// <summary>
		/// Формирование файла-отчета без взаимодействия с пользователем
		/// </summary>
		/// <param name="zipFile">имя выходного ZIP-файла</param>
		/// <param name="settingsPath">папка настроек</param>
		/// <param name="logPath">папка лог-файла</param>
		/// <param name="versionInfo">текст с информацией о версии</param>
		/// <param name="additionalComments">текст с дополнительной информацией</param>
		/// <returns>Возвращает имя файла-отчета в случае успешного завершения, null - в противном случае</returns>
		public static string MakeSilentBugReport(string zipFile, string settingsPath, string logPath, string versionInfo, string additionalComments)
		{
			// tempDir is joined to file names by plain concatenation, so it has to end with a path
			// separator.
			string returnValue = null;
			string tempDir = Util.GetTempFolder("ReportBug", false);
			string tempZipFile = tempDir + zipFile;
			try
			{
				// An empty tempDir is passed to MessagesGUI.ThrowMessage; any exception in this
				// block, including one raised there, makes the method return null.
				if ( string.IsNullOrEmpty(tempDir) )
				{
					MessagesGUI.ThrowMessage("CannotCreateFolder", new object[] { "ReportBug" });
				}
				BugReportParameters param = new BugReportParameters
				{
					NodeName = null,
					RowNodeXml = null,
					TempZipFile = tempZipFile,
					UserComment = "Auto-generated bug report",
					VersionInfo = versionInfo,
					AdditionalComments = additionalComments,
					ExportSchemaOtherFiles = false,
					SettingsPath = settingsPath,
					LogPath = logPath,
				};
				MakeBugReport(param);
				// The finished archive is copied next to the log file before the finally block
				// deletes the whole temporary folder, archive included.
				returnValue = Util.GetFolder(logPath) + zipFile;
				if ( File.Exists(returnValue) ) File.Delete(returnValue);
				File.Copy(tempZipFile, returnValue);
			}
			catch
			{
				returnValue = null;
			}
			finally
			{
				if ( !string.IsNullOrEmpty(tempDir) && Directory.Exists(tempDir) )
				{
					Directory.Delete(tempDir, true);
				}
			}
			return returnValue;
		}

		#endregion
	}
}
