/*
 * Converts date-time strings between three forms (a stored value, an on-screen representation and
 * published output), each with its own format string. Params sets the three formats, and any that
 * is not given stays "g". Each conversion method parses its input through TryParseDateTime by
 * trying a fixed list of formats in order. On success it rewrites the value in the target format.
 * On empty or unparseable input, or when the target format is empty, it returns the input string
 * unchanged.
 */
namespace Lanlara.Xml
{
    using System;
    using System.Globalization;
    using System.Xml.Schema;
    using Lanlara.Xml.UI;

    internal class DateTimeCustomConverter : CustomValueConverter
    {
        /// <summary>
        /// Picks which formats TryParseDateTime accepts, based on which form the incoming string is
        /// expected to be in.
        /// </summary>
        private enum ConvertDirection
        {
            ToRepresentation,
            ToSaving,
            ToPublishing
        }

        /// <summary>
        /// Each format defaults to "g" and keeps that default unless Params supplies a replacement
        /// in its slot.
        /// </summary>
        private string formatterStringForRepresentation = "g";
        private string formatterStringForPublishing = "g";
        private string formatterStringForSaving = "g";

        private XmlSchemaElement nodeSchema;
        private XmlNodeCM node;
        private XmlWithSchemaDocument document;

        #region CustomValueConverter Members
        XmlWithSchemaDocument CustomValueConverter.Document
        {
            set { this.document = value; }
        }

        XmlNodeCM CustomValueConverter.Node
        {
            set { this.node = value; }
        }

        XmlSchemaElement CustomValueConverter.NodeSchema
        {
            set { this.nodeSchema = value; }
        }

        /// <summary>
        /// Slots are representation|saving|publishing. For example, "d|yyyy-MM-dd" sets the first
        /// two and leaves publishing at "g". An empty slot, as in "d||D", sets saving to an empty
        /// string, which makes ConvertRepresentationToValue return its input unchanged.
        /// </summary>
        string CustomValueConverter.Params
        {
            set
            {
                if (!string.IsNullOrEmpty(value))
                {
                    string[] strs = value.Split(new char[] { '|' });
                    if (strs.Length > 0)
                    {
                        this.formatterStringForRepresentation = strs[0];
                    }
                    if (strs.Length > 1)
                    {
                        this.formatterStringForSaving = strs[1];
                    }
                    if (strs.Length > 2)
                    {
                        this.formatterStringForPublishing = strs[2];
                    }
                }
            }
        }

        /// <summary>
        /// Turns a stored value into display text. A value that cannot be parsed is shown as it is
        /// rather than raising an error.
        /// </summary>
        string CustomValueConverter.ConvertValueToRepresentation(string value)
        {
            DateTime dateTime;
            if (!string.IsNullOrEmpty(this.formatterStringForRepresentation) && this.TryParseDateTime(value, DateTimeCustomConverter.ConvertDirection.ToRepresentation, out dateTime))
            {
                return dateTime.ToString(this.formatterStringForRepresentation);
            }
            return value;
        }

        /// <summary>
        /// Turns display text back into the stored form, using the saving format.
        /// </summary>
        string CustomValueConverter.ConvertRepresentationToValue(string representation)
        {
            DateTime dateTime;
            if (!string.IsNullOrEmpty(this.formatterStringForSaving) && this.TryParseDateTime(representation, DateTimeCustomConverter.ConvertDirection.ToSaving, out dateTime))
            {
                return dateTime.ToString(this.formatterStringForSaving);
            }
            return representation;
        }

        /// <summary>
        /// Formats a stored value for publishing.
        /// </summary>
        string CustomValueConverter.ConvertValueToPublishing(string value)
        {
            DateTime dateTime;
            if (!string.IsNullOrEmpty(this.formatterStringForPublishing) && this.TryParseDateTime(value, DateTimeCustomConverter.ConvertDirection.ToPublishing, out dateTime))
            {
                return dateTime.ToString(this.formatterStringForPublishing);
            }
            return value;
        }
        #endregion        

        /// <summary>
        /// Returns true only when one of the attempted formats parses the input. Because the
        /// attempts are joined with ||, the first success stops the chain and its result stays in
        /// dateTime.
        /// </summary>
        private bool TryParseDateTime(string val, ConvertDirection direction, out DateTime dateTime)
        {
            bool parseResult = true;
            // An out parameter must be assigned on every path. On failure the callers ignore this
            // value and fall back to the raw string.
            dateTime = DateTime.MinValue;
            if (!string.IsNullOrEmpty(val))
            {
                switch (direction)
                {
                    case ConvertDirection.ToRepresentation:
                        {
                            // Stored values are expected in the saving format, so that format is
                            // tried first. Next comes the current culture's short date and short
                            // time patterns joined by a space (for example "M/d/yyyy h:mm tt"
                            // under en-US), and finally Util.TryParseDateTime.
                            if ((!string.IsNullOrEmpty(this.formatterStringForSaving) && DateTime.TryParseExact(val, this.formatterStringForSaving, null, DateTimeStyles.None, out dateTime)) ||
                                DateTime.TryParseExact(val, string.Format("{0} {1}", CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern), null, DateTimeStyles.None, out dateTime) ||
                                Util.TryParseDateTime(val, out dateTime))
                            {
                                break;
                            }
                            parseResult = false;
                            break;
                        }

                    case ConvertDirection.ToSaving:
                        {
                            // Input here comes from the display side, so the representation format
                            // is tried before the shared culture pattern and the Util fallback.
                            if ((!string.IsNullOrEmpty(this.formatterStringForRepresentation) && DateTime.TryParseExact(val, this.formatterStringForRepresentation, null, DateTimeStyles.None, out dateTime)) ||
                                DateTime.TryParseExact(val, string.Format("{0} {1}", CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern), null, DateTimeStyles.None, out dateTime) ||
                                Util.TryParseDateTime(val, out dateTime))
                            {
                                break;
                            }
                            parseResult = false;
                            break;
                        }
                    case ConvertDirection.ToPublishing:
                        {
                            // Publishing input may be in either the saved or the displayed form,
                            // so the saving format is tried before the representation format.
                            if ((!string.IsNullOrEmpty(this.formatterStringForSaving) && DateTime.TryParseExact(val, this.formatterStringForSaving, null, DateTimeStyles.None, out dateTime)) ||
                                (!string.IsNullOrEmpty(this.formatterStringForRepresentation) && DateTime.TryParseExact(val, this.formatterStringForRepresentation, null, DateTimeStyles.None, out dateTime)) ||
                                DateTime.TryParseExact(val, string.Format("{0} {1}", CultureInfo.CurrentCulture.DateTimeFormat.ShortDatePattern, CultureInfo.CurrentCulture.DateTimeFormat.ShortTimePattern), null, DateTimeStyles.None, out dateTime) ||
                                Util.TryParseDateTime(val, out dateTime))
                            {
                                break;
                            }
                            parseResult = false;
                            break;
                        }
                }
            }
            else
            {
                // A null or empty string counts as a failed parse, so every caller returns it
                // untouched.
                parseResult = false;
            }
            return parseResult;
        }
    }
}
