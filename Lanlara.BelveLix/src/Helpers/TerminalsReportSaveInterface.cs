/*
 * Exports a terminals report to a file in three calls: Open chooses the target (a save dialog
 * unless silent), deletes any existing file and lets a subclass create it; Save feeds each
 * terminal to the subclass and reports progress; Close lets the subclass finish the file, then
 * passes it to TerminalsReport.MakeZIPWithReport and logs it. The XML and CSV subclasses each hold
 * a StreamWriter across those calls, and failures are logged and returned as false.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.BelveLix.Helpers
{
	abstract class TerminalsReportSaveInterface
	{
		protected string fileName;
		protected ProgressIndication progress;
		protected bool silent;

		/// <summary>
		/// Rows written since Open; it is reset only there, so repeated Save calls keep counting
		/// on.
		/// </summary>
		protected int counter;

		public virtual bool Open(TerminalsReport.TerminalsInfo terminals, string fn, bool slnt, ProgressIndication progressI)
		{
			try
			{
				fileName = fn;
				progress = progressI;
				silent = slnt;
				counter = 0;

				SaveFileDialog sfd = null;
				bool dr = false;
				// When the subclass gives no filter, no dialog is shown and sfd stays null, so the
				// passed name is used even when not silent.
				if (!silent && GetSaveDialogFilter() != null)
				{
					sfd = new SaveFileDialog
						  {
							  Title = Messages.Get("SelectFileForExport"),
							  DefaultExt = GetSaveDialogExtension(),
							  Filter = GetSaveDialogFilter(),
						  };

					using (sfd)
					{
						dr = sfd.ShowDialog() == DialogResult.OK;
					}
				}

				// Silent mode shows no dialog and writes to the passed name; a cancelled
				// dialog returns false without touching any file.
				if (silent || sfd == null || dr)
				{
					if (!silent && sfd != null)
					{
						fileName = sfd.FileName;
					}
					if (fileName != null)
					{
						// Any existing file at the target is removed before DoOpen creates it.
						File.Delete(fileName);
					}

					return DoOpen(terminals);
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			return false;
		}

		protected virtual bool DoOpen(TerminalsReport.TerminalsInfo terminals)
		{
			return false;
		}

		public virtual bool Close()
		{
			try
			{
				if (DoClose())
				{
					// DoClose must succeed for the file to be zipped and logged; a missing file
					// still returns true.
					if (File.Exists(fileName))
					{
						TerminalsReport.MakeZIPWithReport(fileName);
						Log.Write(String.Format(Messages.Get("LogReportsExportedToFile"), fileName));
					}
					return true;
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}
			return false;
		}

		protected virtual bool DoClose()
		{
			return false;
		}

		public virtual bool Save(TerminalsReport.TerminalsInfo terminals)
		{
			bool successed = false;
			try
			{
				foreach (TerminalsReport.TerminalInfo terminal in terminals.Terminals)
				{
					// The first row a subclass fails to write stops the loop.
					if (!DoSave(terminals, terminal))
					{
						break;
					}

					// Progress is reported once per 100 rows; for example, 250 terminals give
					// steps at 100 and 200.
					if (++counter % 100 == 0)
					{
						progress.Progress_Step(Messages.Get("Progress_Export"), counter, jobId);
					}
				}

				successed = true;
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}

			return successed;
		}

		protected virtual bool DoSave(TerminalsReport.TerminalsInfo terminals, TerminalsReport.TerminalInfo terminal)
		{
			return false;
		}

		protected virtual string GetSaveDialogExtension()
		{
			return null;
		}

		protected virtual string GetSaveDialogFilter()
		{
			return null;
		}

		/// <summary>
		/// Passed to the progress sink with each step.
		/// </summary>
		public Guid jobId { get; set; }
	}

	/// <summary>
	/// Writes an XML file: the declaration and the TerminalPreset opening element in DoOpen, one
	/// GetRowXML line per terminal, and the closing element in DoClose.
	/// </summary>
	class TerminalsReportXML : TerminalsReportSaveInterface
	{
		private StreamWriter writer;

		protected override bool DoOpen(TerminalsReport.TerminalsInfo terminals)
		{
			bool successed = false;

			try
			{
				writer = new StreamWriter(fileName, false, Encoding.UTF8);

				writer.WriteLine("<?xml version=\"1.0\" encoding='UTF-8' ?>");
				writer.WriteLine("<{0}>", "TerminalPreset");

				successed = true;
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}

			return successed;
		}

		protected override bool DoClose()
		{
			bool successed = false;

			try
			{
				if (writer != null)
				{
					// The root element is closed only here, so a file that never goes through
					// Close has no closing element.
					writer.WriteLine("</{0}>", "TerminalPreset");
					writer.Close();

					successed = true;
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}

			return successed;
		}

		protected override bool DoSave(TerminalsReport.TerminalsInfo terminals, TerminalsReport.TerminalInfo terminal)
		{
			bool successed = false;
			try
			{
				writer.WriteLine(terminals.GetRowXML(terminal));
				successed = true;
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}

			return successed;
		}

		protected override string GetSaveDialogExtension()
		{
			return "xml";
		}

		protected override string GetSaveDialogFilter()
		{
			return Messages.Get("XmlFilter");
		}
	}

	/// <summary>
	/// Writes one GetRowCSV line per terminal, joined by Delimiter, with no header row and in the
	/// system default encoding.
	/// </summary>
	class TerminalsReportCSV : TerminalsReportSaveInterface
	{
		private StreamWriter writer;

		public TerminalsReportCSV()
		{
			Delimiter = ",";
		}

		protected override bool DoOpen(TerminalsReport.TerminalsInfo terminals)
		{
			bool successed = false;

			try
			{
				writer = new StreamWriter(fileName, false, Encoding.Default);

				successed = true;
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}

			return successed;
		}

		protected override bool DoClose()
		{
			bool successed = false;

			try
			{
				if (writer != null)
				{
					writer.Close();

					successed = true;
				}
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}

			return successed;
		}

		protected override bool DoSave(TerminalsReport.TerminalsInfo terminals, TerminalsReport.TerminalInfo terminal)
		{
			bool successed = false;
			try
			{
				writer.WriteLine(terminals.GetRowCSV(terminal, Delimiter));
				successed = true;
			}
			catch (Exception ex)
			{
				Log.Write(ex);
			}

			return successed;
		}

		protected override string GetSaveDialogExtension()
		{
			return "csv";
		}

		protected override string GetSaveDialogFilter()
		{
			return "CSV files (*.csv)|*.csv|All files (*.*)|*.*";
		}

		/// <summary>
		/// Defaults to a comma and is read on each row, so it must be set before Save.
		/// </summary>
		public string Delimiter { get; set; }
	}
}
