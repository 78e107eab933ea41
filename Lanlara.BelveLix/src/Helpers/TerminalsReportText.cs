/*
 * Writes the terminals report as a plain text file. DoOpen creates fileName with the default
 * encoding and writes the header and a blank line. DoSave writes one line per terminal, and
 * DoClose closes the writer. Any error is logged and reported as false.
 */
using System;
using Lanlara.LogRoute;
using System.IO;
using Lanlara.Xml;

namespace Lanlara.BelveLix.Helpers
{
    class TerminalsReportText : TerminalsReportSaveInterface
    {
        StreamWriter writer;

        protected override bool DoOpen(TerminalsReport.TerminalsInfo terminals)
        {
            bool ret = false;
            try
            {
                // The false argument makes the writer overwrite an existing file instead of
                // appending to it.
                writer = new StreamWriter(fileName, false, System.Text.Encoding.Default);
                string header = terminals.GetReportHeader();
                writer.WriteLine(header);
                writer.WriteLine("");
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
                if (writer != null)
                {
                    // Closing flushes the buffered lines to the file; rows written without this
                    // step may not reach the disk.
                    writer.Close();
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
                writer.WriteLine(terminals.GetRowText(terminal));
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
            return "txt";
        }

        protected override string GetSaveDialogFilter()
        {
            // The dialog filter text comes from Messages under the TXTFilter key.
            return Messages.Get("TXTFilter");
        }
    }
}
