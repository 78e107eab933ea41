/*
 * Builds the terminal report for export: the fixed columns with their caption message keys, the
 * per-terminal row values, text, CSV and XML forms of each row, and a ZIP that pairs an exported
 * file with a SHA-1 checksum entry. TerminalsInfo holds the chosen columns and the collected
 * TerminalInfo rows. For each row it builds a value list that lines up index by index with the
 * caption list, fixed columns first and added schema columns after. Layout pads both lists to the
 * same widths, so the header from GetReportHeader and the rows from GetRowText line up.
 * MakeZIPWithReport runs after the export file has been written, because it reads that file back.
 * CheckSignatureZIPReport then recomputes the hash from the ZIP and compares it with the stored
 * text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Xml.Schema;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.Xml;

namespace Lanlara.BelveLix
{
    /// <summary>
    /// The terminal report: its columns, the rows the dialog collects, the text forms of a row
    /// that the export formats write, and the ZIP copy of an exported report.
    /// </summary>
    public static class TerminalsReport
    {
        /// <summary>
        /// The fixed columns, in the order every export writes them.
        /// </summary>
        public enum TerminalReportColumn
        {
            /// <summary>
            /// Member order is the export order: FixedColumns walks Enum.GetValues, so moving a
            /// member here moves its column in every text, CSV and header output, whatever order
            /// Columns was filled in.
            /// </summary>
            CreationDate,
            TerminalId,
            SerialNumber,
            Possessor,
            TerminalModel,
            TerminalPort,
            SmartSale,
            TerminalAddress,
            TID,
            MID,
            Licensed,
            SoftVersion,
            AcquiringAuthHostPorts,
            DateTimeChanging,
            DateTimeLoading,
            LoadingSoftDateTime,
            DateTimePublishing,
            InstallSoftFlag,
            InstallSoft,
            TerminalProfile,
            AcquiringName,
            CombineFunctions,
            ImageGroup,
            TerminalPort2,
            OSVersion,
            CTLSVersion,
            EOSVersion
        }

        /// <summary>
        /// Message keys of the column captions, the same the Excel header is written with.
        /// </summary>
        private static readonly Dictionary<TerminalReportColumn, string> captionKeys = new Dictionary<TerminalReportColumn, string>
        {
            { TerminalReportColumn.CreationDate, "CreationDate" },
            { TerminalReportColumn.TerminalId, "TerminalID_BRAVADOR" },
            { TerminalReportColumn.SerialNumber, "SerialNumber_BRAVADOR" },
            { TerminalReportColumn.Possessor, "Owner_BRAVADOR" },
            { TerminalReportColumn.TerminalModel, "TerminalModel_BRAVADOR" },
            { TerminalReportColumn.TerminalPort, "AuthHostPort_BRAVADOR" },
            { TerminalReportColumn.SmartSale, "SmartSale_BRAVADOR" },
            { TerminalReportColumn.TerminalAddress, "Address_BRAVADOR" },
            { TerminalReportColumn.TID, "TID_BRAVADOR" },
            { TerminalReportColumn.MID, "MID_BRAVADOR" },
            { TerminalReportColumn.Licensed, "Licensed_BRAVADOR" },
            { TerminalReportColumn.SoftVersion, "SoftVersion_BRAVADOR" },
            { TerminalReportColumn.AcquiringAuthHostPorts, "AcquiringAuthHostPorts_BRAVADOR" },
            { TerminalReportColumn.DateTimeChanging, "ChangingDate_BRAVADOR" },
            { TerminalReportColumn.DateTimeLoading, "LoadingDate_BRAVADOR" },
            { TerminalReportColumn.LoadingSoftDateTime, "LoadingSoftDate_BRAVADOR" },
            { TerminalReportColumn.DateTimePublishing, "PublishingDate_BRAVADOR" },
            { TerminalReportColumn.InstallSoftFlag, "InstallSoftFlag_BRAVADOR" },
            { TerminalReportColumn.InstallSoft, "InstallSoft_BRAVADOR" },
            { TerminalReportColumn.TerminalProfile, "TerminalProfile_BRAVADOR" },
            { TerminalReportColumn.AcquiringName, "AcquiringName_BRAVADOR" },
            { TerminalReportColumn.CombineFunctions, "CombineFunctions_BRAVADOR" },
            { TerminalReportColumn.ImageGroup, "ImageGroup_BRAVADOR" },
            { TerminalReportColumn.TerminalPort2, "TerminalPort_BRAVADOR" },
            { TerminalReportColumn.OSVersion, "OSVersion_BRAVADOR" },
            { TerminalReportColumn.CTLSVersion, "CTLSVersion_BRAVADOR" },
            { TerminalReportColumn.EOSVersion, "EOSVersion_BRAVADOR" }
        };

        /// <summary>
        /// Name of the checksum entry that MakeZIPWithReport adds beside the report.
        /// </summary>
        private const string checksumEntrySuffix = ".sha1";

        /// <summary>
        /// The fixed columns by caption; the captions are the names the column dialog shows and
        /// the settings keep.
        /// </summary>
        public static Dictionary<string, TerminalReportColumn> GetColumns()
        {
            var result = new Dictionary<string, TerminalReportColumn>();
            foreach (TerminalReportColumn column in Enum.GetValues(typeof(TerminalReportColumn)))
            {
                // The key is the translated caption, so if two message keys translate to the same
                // text, the later enum member overwrites the earlier one and only one column
                // survives under that caption.
                result[Messages.Get(captionKeys[column])] = column;
            }
            return result;
        }

        /// <summary>
        /// The columns of the schema fields marked for the report, by caption; a repeated caption
        /// gets trailing spaces, as the row values of the dialog do.
        /// </summary>
        public static Dictionary<string, XmlSchemaElement> GetAddedColumns(UniqueList<XmlSchemaElement> reportSchemas)
        {
            var result = new Dictionary<string, XmlSchemaElement>();
            foreach (XmlSchemaElement schema in reportSchemas)
            {
                string caption = XmlWithSchemaDocument.GetCaption(schema, false);
                // Each clash adds one more space. For three schemas all captioned "Name", the keys
                // become "Name", "Name " and "Name  ", in the order reportSchemas yields them. Row
                // dictionaries must use the same padded keys for their values to be found.
                while (result.ContainsKey(caption))
                {
                    caption = caption + " ";
                }
                result.Add(caption, schema);
            }
            return result;
        }

        /// <summary>
        /// Writes "report.zip" beside the exported report: the report and the SHA-1 of its bytes.
        /// </summary>
        public static void MakeZIPWithReport(string fileName)
        {
            // Only the bare file name goes into the ZIP, so no directory path is stored. The ZIP
            // itself is the full name plus ".zip", for example "out.csv" becomes "out.csv.zip".
            string entryName = Path.GetFileName(fileName);
            // The whole report is read into memory once. The same bytes are then written and
            // hashed, so the stored checksum matches exactly what went into the ZIP.
            byte[] report = File.ReadAllBytes(fileName);
            // File.Create replaces any existing ZIP of that name instead of appending to it.
            using (var zip = new ZipOutputStream(File.Create(fileName + ".zip")))
            {
                AddEntry(zip, entryName, report);
                using (var sha1 = SHA1.Create())
                {
                    // The checksum entry is the report entry name plus ".sha1", which is the
                    // pairing CheckSignatureZIPReport looks up. Its content is the hex text in
                    // ASCII with no line break, and the check compares it without regard to case.
                    AddEntry(zip, entryName + checksumEntrySuffix, Encoding.ASCII.GetBytes(HexCoder.FromByteToHex(sha1.ComputeHash(report))));
                }
            }
        }

        private static void AddEntry(ZipOutputStream zip, string name, byte[] data)
        {
            // Size is declared before the bytes are written, and the timestamp is the local time
            // of writing.
            zip.PutNextEntry(new ZipEntry(name) { DateTime = DateTime.Now, Size = data.Length });
            zip.Write(data, 0, data.Length);
            // The entry is closed before the caller puts the next one, so the report and checksum
            // entries stay separate.
            zip.CloseEntry();
        }

        /// <summary>
        /// Asks for a report ZIP and tells whether its report still matches the checksum written
        /// with it.
        /// </summary>
        public static bool CheckSignatureZIPReport()
        {
            using (var dialog = new OpenFileDialog { Title = Messages.Get("TestReportZIP_BRAVADOR"), Filter = "ZIP files (*.zip)|*.zip|All files (*.*)|*.*" })
            {
                // A cancelled dialog gives false, the same result as a failed check.
                if (dialog.ShowDialog() != DialogResult.OK)
                    return false;
                return CheckSignatureZIPReport(dialog.FileName);
            }
        }

        /// <summary>
        /// Directories and ".sha1" entries are skipped. The first other file entry decides the
        /// result, because the method returns inside the loop; any further report entries are not
        /// looked at. A ZIP with no such entry gives false, and so does a report entry without a
        /// matching ".sha1" sibling.
        /// </summary>
        private static bool CheckSignatureZIPReport(string zipFileName)
        {
            using (var zip = new ZipFile(zipFileName))
            {
                foreach (ZipEntry entry in zip)
                {
                    if (!entry.IsFile || entry.Name.EndsWith(checksumEntrySuffix, StringComparison.OrdinalIgnoreCase))
                        continue;
                    ZipEntry checksumEntry = zip.GetEntry(entry.Name + checksumEntrySuffix);
                    if (checksumEntry == null)
                        return false;
                    string expected;
                    using (var reader = new StreamReader(zip.GetInputStream(checksumEntry), Encoding.ASCII))
                    {
                        // Trim drops surrounding whitespace or line breaks, so a checksum file
                        // edited with a trailing newline still compares equal.
                        expected = reader.ReadToEnd().Trim();
                    }
                    using (var sha1 = SHA1.Create())
                    using (var stream = zip.GetInputStream(entry))
                    {
                        // The hash is computed from the entry's decompressed stream. For it to
                        // match, that stream must contain exactly the bytes MakeZIPWithReport
                        // hashed.
                        return string.Equals(HexCoder.FromByteToHex(sha1.ComputeHash(stream)), expected, StringComparison.OrdinalIgnoreCase);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// One row of the report.
        /// </summary>
        public class TerminalInfo
        {
            public string CreationDate { get; set; }
            public string TerminalId { get; set; }
            public string SerialNumber { get; set; }
            public string TerminalAddress { get; set; }
            public string Possessor { get; set; }
            public string TerminalModel { get; set; }
            public string TerminalPort { get; set; }
            public string SmartSale { get; set; }
            public string TID { get; set; }
            public string MID { get; set; }
            public string Licensed { get; set; }
            public string SoftVersion { get; set; }
            public string AcquiringAuthHostPorts { get; set; }
            public string DateTimeChanging { get; set; }
            public string DateTimePublishing { get; set; }
            public string DateTimeLoading { get; set; }
            public string LoadingSoftDateTime { get; set; }
            public string InstallSoftFlag { get; set; }
            public string InstallSoftName { get; set; }
            public string TerminalProfile { get; set; }
            public string AcquiringName { get; set; }
            public string CombineFunctions { get; set; }
            public string ImageGroup { get; set; }
            public string TerminalPort2 { get; set; }
            public string OSVersion { get; set; }
            public string CTLSVersion { get; set; }
            public string EOSVersion { get; set; }

            /// <summary>
            /// Values of the added (schema) columns by caption.
            /// </summary>
            public Dictionary<string, string> MarkedForReportColumns { get; set; }

            /// <summary>
            /// The terminal record itself, kept for the XML export.
            /// </summary>
            public string xml { get; set; }

            /// <summary>
            /// Maps a column to its property. InstallSoft reads InstallSoftName, and any value not
            /// listed falls to the default and returns EOSVersion. A new enum member therefore
            /// needs its own case here, or it will silently export the EOS version. The result may
            /// be null; GetValues turns that into "".
            /// </summary>
            internal string GetValue(TerminalReportColumn column)
            {
                switch (column)
                {
                    case TerminalReportColumn.CreationDate: return CreationDate;
                    case TerminalReportColumn.TerminalId: return TerminalId;
                    case TerminalReportColumn.SerialNumber: return SerialNumber;
                    case TerminalReportColumn.Possessor: return Possessor;
                    case TerminalReportColumn.TerminalModel: return TerminalModel;
                    case TerminalReportColumn.TerminalPort: return TerminalPort;
                    case TerminalReportColumn.SmartSale: return SmartSale;
                    case TerminalReportColumn.TerminalAddress: return TerminalAddress;
                    case TerminalReportColumn.TID: return TID;
                    case TerminalReportColumn.MID: return MID;
                    case TerminalReportColumn.Licensed: return Licensed;
                    case TerminalReportColumn.SoftVersion: return SoftVersion;
                    case TerminalReportColumn.AcquiringAuthHostPorts: return AcquiringAuthHostPorts;
                    case TerminalReportColumn.DateTimeChanging: return DateTimeChanging;
                    case TerminalReportColumn.DateTimeLoading: return DateTimeLoading;
                    case TerminalReportColumn.LoadingSoftDateTime: return LoadingSoftDateTime;
                    case TerminalReportColumn.DateTimePublishing: return DateTimePublishing;
                    case TerminalReportColumn.InstallSoftFlag: return InstallSoftFlag;
                    case TerminalReportColumn.InstallSoft: return InstallSoftName;
                    case TerminalReportColumn.TerminalProfile: return TerminalProfile;
                    case TerminalReportColumn.AcquiringName: return AcquiringName;
                    case TerminalReportColumn.CombineFunctions: return CombineFunctions;
                    case TerminalReportColumn.ImageGroup: return ImageGroup;
                    case TerminalReportColumn.TerminalPort2: return TerminalPort2;
                    case TerminalReportColumn.OSVersion: return OSVersion;
                    case TerminalReportColumn.CTLSVersion: return CTLSVersion;
                    default: return EOSVersion;
                }
            }
        }

        /// <summary>
        /// What one export writes: the chosen columns and the rows, with the period and the
        /// document they come from.
        /// </summary>
        public class TerminalsInfo
        {
            /// <summary>
            /// Lower bound on a padded column width, so short captions such as "TID" still get ten
            /// characters.
            /// </summary>
            private const int minColumnWidth = 10;

            /// <summary>
            /// The lists are created here and have private setters, so callers fill them with Add
            /// instead of replacing them.
            /// </summary>
            public TerminalsInfo()
            {
                Columns = new List<TerminalReportColumn>();
                AddedColumns = new List<string>();
                Terminals = new List<TerminalInfo>();
            }

            public DateTime? From { get; set; }
            public DateTime? To { get; set; }
            public XmlSchemaElement TerminalNodeSchema { get; set; }
            public XmlWithSchemaDocument Document { get; set; }
            public List<TerminalReportColumn> Columns { get; private set; }
            public List<string> AddedColumns { get; private set; }
            public List<TerminalInfo> Terminals { get; private set; }

            /// <summary>
            /// The chosen fixed columns in the export order, then the added ones.
            /// </summary>
            private IEnumerable<TerminalReportColumn> FixedColumns
            {
                // Filtering the enum, rather than iterating Columns, fixes the order and drops
                // duplicates in Columns. A column listed twice is written once.
                get { return Enum.GetValues(typeof(TerminalReportColumn)).Cast<TerminalReportColumn>().Where(Columns.Contains); }
            }

            private List<string> GetCaptions()
            {
                // Must stay index-aligned with GetValues: same fixed columns in the same order,
                // then AddedColumns in list order.
                List<string> captions = FixedColumns.Select(c => Messages.Get(captionKeys[c])).ToList();
                captions.AddRange(AddedColumns);
                return captions;
            }

            private List<string> GetValues(TerminalInfo terminal)
            {
                // A null property becomes "", so Layout and the CSV quoting never see null.
                List<string> values = FixedColumns.Select(c => terminal.GetValue(c) ?? "").ToList();
                foreach (string column in AddedColumns)
                {
                    string value;
                    // A missing dictionary, a missing key or a null value all give "", which keeps
                    // one slot per added column.
                    values.Add(terminal.MarkedForReportColumns != null && terminal.MarkedForReportColumns.TryGetValue(column, out value) ? value ?? "" : "");
                }
                return values;
            }

            /// <summary>
            /// The title with the period, and the captions of the chosen columns laid out as the
            /// rows of GetRowText.
            /// </summary>
            public string GetReportHeader()
            {
                string caption = TerminalNodeSchema != null ? XmlWithSchemaDocument.GetCaption(TerminalNodeSchema, false) : Messages.Get("TerminalsReportDialog_BRAVADOR");
                // A null or DateTime.MinValue start and a null end each show as "...", for example
                // "01.02.2024 - ..." with a culture-dependent short date format.
                string period = string.Format("{0} - {1}", From.HasValue && From.Value != DateTime.MinValue ? From.Value.ToShortDateString() : "...", To.HasValue ? To.Value.ToShortDateString() : "...");
                // The captions go through the same Layout as the rows, so every caption and every
                // value in a column share one width.
                return string.Format("{0} ({1}){2}{3}", caption, period, Environment.NewLine, Layout(GetCaptions()));
            }

            /// <summary>
            /// The row in columns as wide as their captions (at least minColumnWidth), for the text,
            /// PDF, Word and printer exports.
            /// </summary>
            public string GetRowText(TerminalInfo terminal)
            {
                return Layout(GetValues(terminal));
            }

            /// <summary>
            /// Each value is padded to the larger of its caption length and 10, with one space
            /// between columns. For captions "TID" (3) and a 12-character caption, the widths are
            /// 10 and 12. A value longer than its width is not cut, which pushes later columns
            /// right on that line only. The values list must be no longer than the captions list.
            /// TrimEnd drops the padding after the last column.
            /// </summary>
            private string Layout(List<string> values)
            {
                List<string> captions = GetCaptions();
                var sb = new StringBuilder();
                for (int i = 0; i < values.Count; i++)
                {
                    if (i > 0)
                        sb.Append(' ');
                    sb.Append(values[i].PadRight(Math.Max(captions[i].Length, minColumnWidth)));
                }
                return sb.ToString().TrimEnd();
            }

            /// <summary>
            /// The terminal record as it stands in the document.
            /// </summary>
            public string GetRowXML(TerminalInfo terminal)
            {
                // Returns the stored record unchanged, so it is null when the row was built
                // without one.
                return terminal.xml;
            }

            /// <summary>
            /// The row's values separated by the delimiter; a value holding the delimiter, a quote
            /// or a line break is quoted.
            /// </summary>
            public string GetRowCSV(TerminalInfo terminal, string delimiter)
            {
                // && binds tighter than ||, so the delimiter test only applies when the delimiter
                // is non-empty, while a quote or "\n" always triggers quoting. With ";" as
                // delimiter, "x;y" becomes "\"x;y\"" and a"b becomes "a""b" inside quotes. A lone
                // "\r" does not trigger quoting.
                return string.Join(delimiter, GetValues(terminal).Select(v =>
                    !string.IsNullOrEmpty(delimiter) && v.Contains(delimiter) || v.Contains("\"") || v.Contains("\n") ? "\"" + v.Replace("\"", "\"\"") + "\"" : v));
            }
        }
    }
}
