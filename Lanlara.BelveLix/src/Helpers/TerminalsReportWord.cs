/*
 * Writes a terminals report into a Word document through Office interop. DoOpen must run first: it
 * starts a hidden Word instance, adds a document, writes the report header into each section's
 * primary header and keeps the selection. DoSave then types one row per terminal at that
 * selection. DoClose saves to fileName, then closes the document and quits Word whatever happened.
 * Each step logs exceptions and returns false instead of throwing.
 */
using System;
using Lanlara.ResourceLibrary;
using System.Windows.Forms;
using Word = Microsoft.Office.Interop.Word;
using static Lanlara.BelveLix.TerminalsReport;

namespace Lanlara.BelveLix.Helpers
{
	class TerminalsReportWord : TerminalsReportSaveInterface
	{
		/// <summary>
		/// Insertion point shared by DoOpen and DoSave. Each row is typed where it currently
		/// stands.
		/// </summary>
		private Word.Selection selection;
		private Word.Document document;
		private Word.Application word;

		override protected bool DoOpen(TerminalsInfo terminals)
		{
			bool result = false;

			try
			{
				//Boot the MS office process
				word = new Microsoft.Office.Interop.Word.ApplicationClass();

				object missing = System.Reflection.Missing.Value;
				//Add a new Word Document to work with
				document = word.Documents.Add(ref missing, ref missing, ref missing, ref missing);

				word.Visible = false;

				string header = terminals.GetReportHeader();
				foreach (Word.Section section in document.Sections)
				{
					Word.Range headerRange = section.
						Headers[Word.WdHeaderFooterIndex.wdHeaderFooterPrimary].Range;
					object theType = Word.WdFieldType.wdFieldPage;
					object reset = System.Reflection.Missing.Value;
					object missingValue = System.Reflection.Missing.Value;
					headerRange.Fields.Add(headerRange, ref theType, ref reset, ref missingValue);
					headerRange.ParagraphFormat.Alignment = Word.WdParagraphAlignment.wdAlignParagraphCenter;
					headerRange.Font.ColorIndex = Word.WdColorIndex.wdBlue;
					headerRange.Font.Size = 10;
					headerRange.Text = header;
				}

				// Text typed later through this selection uses the 9-point body size set below,
				// while the header keeps its 10 points.
				selection = word.Selection;

				//Set the size of the font for the body of the text
				selection.Font.Size = 9;

				result = true;
			}
			catch (Exception e)
			{
				Lanlara.LogRoute.Log.Write(e);
			}

			return result;
		}

		override protected bool DoClose()
		{
			bool result = false;

			try
			{
				object filename = this.fileName;
				object missing = System.Reflection.Missing.Value;
				document.SaveAs(ref filename, ref missing, ref missing, ref missing, ref missing, ref missing,
					ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing, ref missing,
					ref missing, ref missing);

				result = true;
			}
			catch (Exception e)
			{
				Lanlara.LogRoute.Log.Write(e);
			}
			finally
			{
				//Cleanup
				object missingobj = System.Reflection.Missing.Value;
				object doNotSave = Word.WdSaveOptions.wdDoNotSaveChanges;
				// Close and Quit each have their own try block, so Word is still quit when closing
				// the document fails. Either failure makes the result false, even after a
				// successful save.
				try
				{
					// Changes are discarded here because SaveAs above has already written them.
					document.Close(ref doNotSave, ref missingobj, ref missingobj);
				}
				catch (Exception e)
				{
					result = false;
					Lanlara.LogRoute.Log.Write(e);
				}
				try
				{
					word.Quit(ref doNotSave, ref missingobj, ref missingobj);
				}
				catch (Exception e)
				{
					result = false;
					Lanlara.LogRoute.Log.Write(e);
				}
			}

			return result;
		}

		override protected bool DoSave(TerminalsInfo terminals, TerminalInfo terminal)
		{
			bool result = false;

			try
			{
				selection.TypeText(terminals.GetRowText(terminal));
				// Each row ends with its own line break, so every terminal starts on a new line.
				selection.TypeText("\n");
				result = true;
			}
			catch (Exception e)
			{
				Lanlara.LogRoute.Log.Write(e);
			}

			return result;
		}

		override protected string GetSaveDialogExtension()
		{
			return "docx";
		}

		override protected string GetSaveDialogFilter()
		{
			return "MS Word files (*.docx)|*.docx|All files (*.*)|*.*";
		}
	}
}
