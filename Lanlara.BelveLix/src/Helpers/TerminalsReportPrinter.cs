/*
 * Prints a terminals report by appending lines to a rich text box and sending it to a
 * PrintDocument. The page handler asks Util.Print how much text fits on each page and keeps going
 * until the whole text is printed. In the instance path, DoOpen wires the handlers, picks the
 * printer and prints the header, Save prints one row per terminal, and DoClose unhooks the
 * handlers. Each Print call first clears the box, so the header and the rows go out as separate
 * print jobs. The static Print builds its own box, document and handlers, fills in every line
 * before asking for a printer, and unhooks its handlers in finally.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Windows.Forms;
using Lanlara.LogRoute;
using Lanlara.Xml;
using Nevron.UI.WinForm.Controls;

namespace Lanlara.BelveLix.Helpers
{
    internal class TerminalsReportPrinter : TerminalsReportSaveInterface
    {
        protected override bool DoOpen(TerminalsReport.TerminalsInfo terminals)
        {
            var result = false;
            try
            {
                richText.Font = new Font("Courier New", 9F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
                printDocument1.PrintPage += printDocument1_PrintPage;
                printDocument1.BeginPrint += printDocument1_BeginPrint;
                printDialog1.UseEXDialog = true;
                // In silent mode no dialog is shown and fileName is used as the printer name. If
                // the user cancels the dialog, DoOpen returns false before anything is printed.
                if (silent || printDialog1.ShowDialog() == DialogResult.OK)
                    printDocument1.PrinterSettings.PrinterName = silent ? fileName : printDialog1.PrinterSettings.PrinterName;
                else return false;

                var headerText = terminals.GetReportHeader();

                var lines = new List<string>
                {
                    headerText
                };
                // The header is printed as its own one-line job right away. Save later prints the
                // rows as a separate job.
                Print(lines);
                result = true;
            }
            catch (Exception ex)
            {
                // Any failure is logged and swallowed, so callers only see false.
                Log.Write(ex);
            }
            return result;
        }

        protected override bool DoClose()
        {
            var result = false;
            try
            {
                if (printDocument1 != null)
                {
                    printDocument1.PrintPage -= printDocument1_PrintPage;
                    printDocument1.BeginPrint -= printDocument1_BeginPrint;
                    result = true;
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        /// <summary>
        /// Builds one text row per terminal with GetRowText, in the order of terminals.Terminals,
        /// then prints all rows as one job.
        /// </summary>
        public override bool Save(TerminalsReport.TerminalsInfo terminals)
        {
            var result = false;
            try
            {
                var lines = new List<string>();
                foreach (var terminal in terminals.Terminals)
                {
                    lines.Add(terminals.GetRowText(terminal));
                }
                Print(lines);
                result = true;
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            return result;
        }

        void Print(List<string> lines)
        {
            // Clearing first makes each job hold only the lines passed in, not text from an
            // earlier job.
            richText.Text = "";
            try
            {
                var ptr = 0;
                foreach (var line in lines)
                {
                    PrintHelper(line, richText);
                    // Progress is reported every 100 lines, and only when a job id is set. For
                    // example, 250 lines report at 100 and at 200 but not at 250.
                    if (++ptr%100 == 0 && jobId != Guid.Empty)
                    {
                        progress.Progress_Step(Messages.Get("Progress_Export"), ptr, jobId);
                    }
                }
                printDocument1.Print(); //print
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
        }

        readonly PrintDocument printDocument1 = new PrintDocument();
        readonly PrintDialog printDialog1 = new PrintDialog();
        readonly NRichTextBox richText = new NRichTextBox();
        /// <summary>
        /// Character offset of the first unprinted character. It is reset by BeginPrint and
        /// advanced by each PrintPage call.
        /// </summary>
        int checkPrint;

        /// <summary>
        /// Unlike the instance path, all lines are added before the printer dialog is shown. A
        /// cancelled dialog therefore discards the filled text without printing.
        /// </summary>
        internal static void Print(List<string> lines, bool silent, string fileName, ProgressIndication progress, Guid jobId)
        {
            var richText = new NRichTextBox();
            richText.Text = "";
            richText.Font = new Font("Courier New", 9F, FontStyle.Regular, GraphicsUnit.Point, (byte)(204));
            // This captured local is shared by both delegates, so it plays the role of the
            // checkPrint field for this one job.
            var checkPrint = 0;
            PrintPageEventHandler printPageHandler = delegate(object sender, PrintPageEventArgs e)
            {//ищу, сколько строк попадает на печать (сколько попадает на одну страницу, и сколько всего страниц)
                    checkPrint = Util.Print(checkPrint, richText.TextLength, richText.Handle, e);
                    e.HasMorePages = (checkPrint < richText.TextLength); // false - последняя страница, true - не последняя
                };
            PrintEventHandler beginPrintHandler = delegate(object a, PrintEventArgs b)
            {
                checkPrint = 0;
            };

            var printDocument1 = new PrintDocument();
            printDocument1.PrintPage += printPageHandler;
            printDocument1.BeginPrint += beginPrintHandler;
            try
            {
                var ptr = 0;
                foreach (var line in lines)
                {
                    PrintHelper(line, richText);
                    // Here progress is reported every 100 lines even when jobId is Guid.Empty.
                    if (++ptr % 100 == 0)
                    {
                        progress.Progress_Step(Messages.Get("Progress_Export"), ptr, jobId);
                    }
                }
                //print
                var printDialog1 = new PrintDialog();
                printDialog1.UseEXDialog = true;
                if (silent || printDialog1.ShowDialog() == DialogResult.OK)
                {
                    printDocument1.PrinterSettings.PrinterName = silent ? fileName : printDialog1.PrinterSettings.PrinterName;
                    printDocument1.Print(); //print
                }
            }
            catch (Exception ex)
            {
                Log.Write(ex);
            }
            finally
            {
                // The handlers are removed even when printing throws.
                printDocument1.PrintPage -= printPageHandler;
                printDocument1.BeginPrint -= beginPrintHandler;
            }
        }

        /// <summary>
        /// Appends text plus CRLF at the very end of the box, then restores the caller's selection
        /// so appending never moves it.
        /// </summary>
        static void PrintHelper(string text, NRichTextBox richText)
        {
            var selectionStart = richText.SelectionStart;
            var selectionLength = richText.SelectionLength;
            // point + 1 equals TextLength, so the insertion point becomes the end of the text.
            var point = richText.TextLength - 1;
            richText.SelectionStart = point + 1;
            richText.SelectionLength = 0;
            richText.SelectedText = text + "\r\n";
            richText.SelectionStart = richText.TextLength;
            richText.SelectionLength = 0;
            richText.SelectionStart = selectionStart;
            richText.SelectionLength = selectionLength;
        }

        private void printDocument1_PrintPage(object sender, PrintPageEventArgs e)
        {//ищу, сколько строк попадает на печать (сколько попадает на одну страницу, и сколько всего страниц)
            // Util.Print takes the current offset and returns the offset after the text that fit
            // on this page. More pages are requested while that offset is below the total length.
            checkPrint = Util.Print(checkPrint, richText.TextLength, richText.Handle, e);
            e.HasMorePages = (checkPrint < richText.TextLength); // false - последняя страница, true - не последняя
        }

        private void printDocument1_BeginPrint(object sender, PrintEventArgs e)
        {
            // Resetting to 0 makes every print job start from the first character, even if a
            // previous job used this document.
            checkPrint = 0;
        }
    }
}
