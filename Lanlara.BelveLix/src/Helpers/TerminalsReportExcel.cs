/*
 * Writes a terminal report into a new Excel workbook through COM interop, as one of the
 * TerminalsReportSaveInterface outputs. DoOpen starts an Excel instance with Visible set to false.
 * It writes the report title into A1 and one bold header cell per selected column into row 3, then
 * sets the shared row counter to 5. Each DoSave call writes one terminal into the current row,
 * using the same column checks in the same order so values land under their headers, then advances
 * the row. DoClose saves the sheet to fileName, closes the workbook and quits Excel. The excel,
 * wb, sheet and row fields carry this state between calls, so DoOpen must run before DoSave and
 * DoClose.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using System.Reflection;
using Lanlara.LogRoute;
using Lanlara.Xml;

namespace Lanlara.BelveLix.Helpers
{
    /// <summary>
    /// Each Do method catches any exception, writes it to Log and returns false instead of
    /// throwing, so a caller learns of a failure only from the bool result.
    /// </summary>
    class TerminalsReportExcel : TerminalsReportSaveInterface
    {
        /// <summary>
        /// The Excel instance created in DoOpen and ended by Quit in DoClose; DoOpen replaces it
        /// each time it runs.
        /// </summary>
        Excel.Application excel;
        /// <summary>
        /// The next worksheet row to fill. DoOpen sets it to 5, which leaves row 4 empty below the
        /// header row 3. Each DoSave that completes raises it by one, so the third terminal saved
        /// goes to row 7.
        /// </summary>
        int row;
        /// <summary>
        /// The workbook and its single sheet, both set in DoOpen. DoSave writes only through sheet,
        /// and DoClose saves through sheet and closes through wb.
        /// </summary>
        Excel.Workbook wb;
        Excel.Worksheet sheet;

        /// <summary>
        /// Builds the fixed part of the sheet: the title in A1, a blank A2 and the headers in row
        /// 3. rowHeadIndex is a zero-based column counter that grows only for columns present in
        /// terminals.Columns, so the headers are packed to the left with no gaps. With only
        /// TerminalId and MID selected, TerminalId goes to A3 and MID to B3. The fixed columns come
        /// first, in the order of the if blocks, followed by terminals.AddedColumns.
        /// </summary>
        protected override bool DoOpen(TerminalsReport.TerminalsInfo terminals)
        {
            bool result = false;
            try
            {
                // Starts a new Excel process through COM; if creation fails, the exception goes to
                // the catch below and DoOpen returns false.
                excel = new Excel.Application();
                // xlWBATWorksheet asks for a workbook holding a single worksheet, which is then
                // the active sheet read on the next line.
                wb = excel.Workbooks.Add(Excel.XlWBATemplate.xlWBATWorksheet);
                sheet = (Excel.Worksheet)wb.ActiveSheet;
                // Visible is set to false so the Excel window is not shown while the report is
                // built.
                excel.Visible = false;

                // The title text comes from terminals.GetReportHeader and is placed in A1 on the
                // next line.
                string reportHeader = terminals.GetReportHeader();

                // TextCell gives A1 the text format and bold font before Value2 is assigned, so
                // the title is stored as text and not parsed as a number or a date.
                TextCell(sheet, "A1", true).Value2 = reportHeader;
                // A2 is set to an empty text value, which leaves a blank line between the title
                // and the header row 3.
                TextCell(sheet, "A2").Value2 = "";

                // One Range variable is reused for every header cell; each block points it at a
                // single cell.
                Excel.Range range;
                
                //Заголовки таблицы отчета
                int rowHeadIndex = 0;
                //Cтолбец даты создания отчета
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.CreationDate))
                {
                    // The address is the column letter plus the fixed row 3, so index 0 gives A3.
                    // The index is read before it is incremented, so the next present column gets
                    // the next letter.
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    // The header text is looked up by key through Messages.Get; the key has no
                    // effect on placement, which depends only on rowHeadIndex.
                    range.Value2 = Messages.Get("CreationDate");
                    range.Font.Bold = true;
                    // ColumnWidth on a one-cell range sets the width of the whole column, so the
                    // data rows that DoSave fills below it get the same width of 25.
                    range.ColumnWidth = 25;
                }
                //Cтолбец id-а терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalId))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("TerminalID_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Cтолбец серийного номера терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.SerialNumber))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("SerialNumber_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец владельца терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.Possessor))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("Owner_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец модели терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalModel))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("TerminalModel_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Cтолбец порта подключения к терминалу
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalPort))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("AuthHostPort_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец привязки типа расчетного центра к терминалу
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.SmartSale))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("SmartSale_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Column with Terminal Address
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalAddress))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("Address_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец Terminal ID (TID) Акквайра
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TID))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("TID_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец Merchant ID (MID) Акквайра
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.MID))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("MID_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец информации о лицензировании
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.Licensed))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("Licensed_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец версии полного пакета
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.SoftVersion))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("SoftVersion_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец присвоения портов клиренговых центров и эмитентов
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.AcquiringAuthHostPorts))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("AcquiringAuthHostPorts_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец даты последних изменений конфигурации терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.DateTimeChanging))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("ChangingDate_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец даты последней выгрузки конфигурации терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.DateTimeLoading))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("LoadingDate_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец даты установки версии полного пакета
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.LoadingSoftDateTime))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("LoadingSoftDate_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец даты первой публикации
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.DateTimePublishing))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("PublishingDate_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец флага установки пакета после следующего запуска
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.InstallSoftFlag))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("InstallSoftFlag_BRAVADOR");               
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец установленного пакета после следующего запуска
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.InstallSoft))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("InstallSoft_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец кодировки китайских символов
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalProfile))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("TerminalProfile_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец идентификатора акквайра
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.AcquiringName))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("AcquiringName_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец информации о том, что объединить транзакции
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.CombineFunctions))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("CombineFunctions_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец идентификатора образа
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.ImageGroup))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("ImageGroup_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец второго порта для подключения
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalPort2))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("TerminalPort_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец версии исполняемого файла CTEP модуля ОС (CTEPExec.exe)
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.OSVersion))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("OSVersion_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец версии исполняемого файла CTLS Service модуля ОС модуля ОС (CTLS.exe)
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.CTLSVersion))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("CTLSVersion_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец версии исполняемого файла приложения ОС ТСП
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.EOSVersion))
                {
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    range.Value2 = Messages.Get("EOSVersion_BRAVADOR");
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }
                //Столбец пользовательских колонок с данными о терминалах
                foreach (string column in terminals.AddedColumns)
                {
                    // Custom columns come after all fixed ones and use their own name as header
                    // text. Their order here must match the foreach in DoSave, which reads the
                    // same AddedColumns sequence to place the values.
                    string address = String.Format("{0}3", GenerateExcelColumnName(rowHeadIndex));
                    rowHeadIndex++;
                    range = sheet.get_Range(address, address);
                    // The column name goes straight into Value2 without TextCell, so no text
                    // format is set on these header cells.
                    range.Value2 = column;
                    range.Font.Bold = true;
                    range.ColumnWidth = 25;
                }

                //Установка стартовой строки 
                row = 5;

                // Reached only after all headers and the starting row are set; an exception before
                // this point leaves result false.
                result = true;
            }
            catch (Exception e)
            {
	            // The exception is logged and not rethrown, so DoOpen returns false.
	            Log.Write(e);
            }
            return result;
        }

        /// <summary>
        /// Saves to fileName, which is provided by the base type, then closes the workbook and
        /// quits Excel. Close and Quit run even if SaveAs throws.
        /// </summary>
        protected override bool DoClose()
        {
            // result stays false if SaveAs, Close or Quit throws, because the assignment further
            // down is then skipped.
            bool result = false;
            try
            {
                try
                {
                    // Missing.Value fills each optional SaveAs parameter, so Excel uses its own
                    // default for each one; only the file name is given.
                    sheet.SaveAs(fileName,
                         Missing.Value, Missing.Value, Missing.Value,
                         Missing.Value, Missing.Value, Missing.Value,
                         Missing.Value, Missing.Value, Missing.Value);
                }
                finally
                {
                    // The workbook is closed before Quit without saving again, so Excel does not
                    // prompt about unsaved changes.
                    wb.Close(false, Missing.Value, Missing.Value);
                    // Quit ends the Excel instance started in DoOpen once the workbook is closed.
                    // If SaveAs threw, its exception goes on to the outer catch after this finally
                    // block has run.
                    excel.Quit();
                }

                // Reached only when SaveAs, Close and Quit all completed without an exception.
                result = true;
            }
            catch (Exception e)
            {
	            // An error from any of the three calls is logged here and DoClose returns false.
	            Log.Write(e);
            }
            return result;
        }

        /// <summary>
        /// Writes one terminal as one row at the current value of row. rowIndex walks the columns
        /// with the same conditions and order as rowHeadIndex in DoOpen, so each value lands under
        /// its header. Adding, removing or reordering a block in one method but not the other
        /// shifts every later column. terminals must carry the same Columns and AddedColumns as
        /// when DoOpen ran.
        /// </summary>
        protected override bool DoSave(TerminalsReport.TerminalsInfo terminals, TerminalsReport.TerminalInfo terminal)
        {
            bool result = false;
            try
            {
                // A zero-based column counter for this row, restarted at 0 on every call so each
                // terminal begins in column A.
                int rowIndex = 0;

                //Значения колонок таблицы отчета
                //Cтолбец значений даты создания отчета
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.CreationDate))
                {
                    // The address joins the column letter with the current row; for example,
                    // column index 2 and row 6 give C6.
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    // Date values go through DateCell, which sets no NumberFormat, so Excel
                    // applies its own format to the assigned value instead of a forced text
                    // format.
                    DateCell(sheet, address).Value2 = terminal.CreationDate;
                }
                //Cтолбец значений id-а терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalId))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    // TextCell sets the text format before the value is assigned, so a TerminalId
                    // with leading zeros keeps all its characters instead of being turned into a
                    // number.
                    TextCell(sheet, address).Value2 = terminal.TerminalId;
                }
                //Cтолбец значений серийного номера терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.SerialNumber))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.SerialNumber;
                }
                //Cтолбец значений владельца терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.Possessor))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.Possessor;
                }
                //Cтолбец значений модели терминала
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalModel))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.TerminalModel;
                }
                //Cтолбец значений порта подключения к терминалу
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalPort))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.TerminalPort;
                }
                //Cтолбец значений привязки типа расчетного центра к терминалу
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.SmartSale))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.SmartSale;
                }
                //Column with Terminal Address
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalAddress))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.TerminalAddress;
                }
                //Cтолбец Terminal ID (TID) Акквайра
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TID))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.TID;
                }
                //Cтолбец Merchant ID (MID) Акквайра
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.MID))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.MID;
                }
                //Cтолбец Licensed
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.Licensed))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.Licensed;
                }
                //Cтолбец SoftVersion
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.SoftVersion))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.SoftVersion;
                }
                //Cтолбец AcquiringAuthHostPorts
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.AcquiringAuthHostPorts))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.AcquiringAuthHostPorts;
                }
                //Столбец DateTimeChanging
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.DateTimeChanging))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    DateCell(sheet, address).Value2 = terminal.DateTimeChanging;
                }
                //Cтолбец DateTimeLoading
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.DateTimeLoading))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    DateCell(sheet, address).Value2 = terminal.DateTimeLoading;
                }
                //Cтолбец LoadingSoftDateTime
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.LoadingSoftDateTime))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    DateCell(sheet, address).Value2 = terminal.LoadingSoftDateTime;
                }
                //Cтолбец DateTimePublishing
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.DateTimePublishing))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    DateCell(sheet, address).Value2 = terminal.DateTimePublishing;
                }
                //Столбец InstallSoftFlag
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.InstallSoftFlag))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    DateCell(sheet, address).Value2 = terminal.InstallSoftFlag;
                }
                //Cтолбец InstallSoft
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.InstallSoft))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    DateCell(sheet, address).Value2 = terminal.InstallSoftName;
                }
                //Cтолбец TerminalProfile
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalProfile))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.TerminalProfile;
                }
                //Cтолбец AcquiringName
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.AcquiringName))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.AcquiringName;
                }
                //Цтолбец включения объединения транзакций
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.CombineFunctions))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.CombineFunctions;
                }
                //Столбец ImageGroup
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.ImageGroup))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.ImageGroup;
                }
                //Столбец TerminalPort2
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.TerminalPort2))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.TerminalPort2;
                }
                //Столбец OSVersion
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.OSVersion))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.OSVersion;
                }
                //Столбец CTLSVersion
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.CTLSVersion))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.CTLSVersion;
                }
                //Столбец EOSVersion
                if (terminals.Columns.Contains(TerminalsReport.TerminalReportColumn.EOSVersion))
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    TextCell(sheet, address).Value2 = terminal.EOSVersion;
                }
                //Столбец пользовательских значений
                foreach (string column in terminals.AddedColumns)
                {
                    string address = String.Format("{0}{1}", GenerateExcelColumnName(rowIndex), row);
                    rowIndex++;
                    // A terminal with no MarkedForReportColumns dictionary, or one without this
                    // column's name as a key, gets an empty string. The cell is still written, so
                    // the index moves on and later custom columns stay aligned.
                    TextCell(sheet, address).Value2 = terminal.MarkedForReportColumns != null && terminal.MarkedForReportColumns.ContainsKey(column) ? terminal.MarkedForReportColumns[column] : "";
                }

                // row advances only after the whole row is written. If an exception is thrown
                // above, row stays the same and the next DoSave writes into the same row.
                row++;

                result = true;
            }
            catch (Exception exception)
            {
	            // The failure is logged and not rethrown; the caller sees only the false result.
	            Log.Write(exception);
            }
            return result;
        }

        /// <summary>
        /// Returns the extension without a leading dot.
        /// </summary>
        protected override string GetSaveDialogExtension()
        {
            return "xlsx";
        }

        /// <summary>
        /// The filter uses the Windows Forms pairing of description and pattern separated by bars:
        /// the first pair lists .xlsx files and the second lists all files.
        /// </summary>
        protected override string GetSaveDialogFilter()
        {
            return "MS Excel files (*.xlsx)|*.xlsx|All files (*.*)|*.*";
        }

        /// <summary>
        /// Turns a zero-based column index into Excel column letters, counting from character code
        /// 65, which is A. Indexes 0 to 25 give one letter, so 0 gives A and 25 gives Z. Larger
        /// indexes give two letters: the first comes from cellIndex / 26 - 1 and the second from
        /// cellIndex % 26. So 26 gives AA, 27 gives AB and 52 gives BA. The two-letter form reaches
        /// 701, which gives ZZ, since 701 / 26 - 1 = 25 and 701 % 26 = 25.
        /// </summary>
        static internal string GenerateExcelColumnName(int cellIndex)
        {
            // 25 is the last single-letter index (Z), so the two-letter form starts at 26.
            if (cellIndex > 25)
                return new string(new char[] { (char)(65 + ((cellIndex / 26) - 1)), (char)(65 + cellIndex % 26) });
            else
                return new string(Convert.ToChar(65 + cellIndex), 1);
        }

        /// <summary>
        /// Returns the single cell cellName with its number format set to text, and with bold font
        /// only when bold is true. The caller then assigns Value2, so the format is already in
        /// place when the value arrives. DoOpen uses it for the title and DoSave for the text
        /// columns.
        /// </summary>
        static internal Excel.Range TextCell(Excel.Worksheet sh, string cellName, bool bold = false)
        {
            Excel.Range res = sh.get_Range(cellName, cellName);
            res.NumberFormat = "@"; // Формат - текст. Важно всегда указывать формат явно.
            // bold defaults to false, so data cells keep the sheet's normal font.
            if (bold) res.Font.Bold = true;
            return res;
        }

        /// <summary>
        /// Returns the single cell cellName with no number format set, so Excel decides how the
        /// assigned value is shown. Unlike TextCell, it has no bold option.
        /// </summary>
        static internal Excel.Range DateCell(Excel.Worksheet sheet, string cellName)
        {
            return sheet.get_Range(cellName, cellName);
        }
    }
}
