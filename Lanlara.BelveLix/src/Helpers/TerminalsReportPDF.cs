/*
 * Writes the terminals report as an A4 PDF through iTextSharp. DoOpen creates the document on
 * fileName, loads the font and writes the header. DoSave adds one row per terminal and DoClose
 * finishes the document, so DoSave depends on DoOpen having succeeded. Each step logs any
 * exception and returns false instead of throwing it.
 */
using System;
using Lanlara.LogRoute;
using iTextSharp.text;
using iTextSharp.text.pdf;
using System.IO;

namespace Lanlara.BelveLix.Helpers
{
    class TerminalsReportPDF : TerminalsReportSaveInterface
    {
        iTextSharp.text.Document document;
        BaseFont font;

        protected override bool DoOpen(TerminalsReport.TerminalsInfo terminals)
        {
            bool ret = false;
            try
            {
                document = new iTextSharp.text.Document(PageSize.A4);
                PdfWriter.GetInstance(document, new FileStream(fileName, FileMode.Create));
                document.Open();
                // Courier New is loaded from the Windows font folder with Identity-H encoding and
                // used at 8 points, so every character has the same width.
                string fontFileName = Environment.ExpandEnvironmentVariables("%WINDIR%\\Fonts\\cour.ttf");
                font = BaseFont.CreateFont(fontFileName, BaseFont.IDENTITY_H, false);
                string header = terminals.GetReportHeader();
                document.Add(new Phrase(header, new iTextSharp.text.Font(font, 8)));
                document.Add(Chunk.Newline);
                ret = true;
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            return ret;
        }

        protected override bool DoClose()
        {
            bool ret = false;
            try
            {
                if (document != null)
                {
                    // Closing the document completes the PDF output; without this step the file is
                    // left unfinished.
                    document.Close();
                    ret = true;
                }
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            return ret;
        }

        protected override bool DoSave(TerminalsReport.TerminalsInfo terminals, TerminalsReport.TerminalInfo terminal)
        {
            bool ret = false;
            try
            {
                document.Add(new Phrase(terminals.GetRowText(terminal), new iTextSharp.text.Font(font, 8)));
                document.Add(Chunk.Newline);
                ret = true;
            }
            catch (Exception e)
            {
                Log.Write(e);
            }
            return ret;
        }

        protected override string GetSaveDialogExtension()
        {
            return "pdf";
        }

        protected override string GetSaveDialogFilter()
        {
            return "PDF files (*.pdf)|*.pdf|All files (*.*)|*.*";
        }
    }
}
