/*
 * Prepares field text for publishing to a device. A language code taken from the first
 * '|'-separated field of Params selects one substitution method, and that method rewrites national
 * characters as code page 1251 characters. The result is then encoded with code page 1251 and
 * passed to HexCoder. Most substitution methods make a single pass of character switches. The
 * Arabic path works differently: it splits the text into lines, passes each line through
 * CombinedLanguageString.Convert, and picks a slot for each letter from its joining position as
 * classified by CheckSymbolPosition. The only state is the split parameter array, which the Params
 * setter writes and publishing reads, so Params has to be assigned before any publishing call.
 */
using Lanlara.Xml;
using Lanlara.Xml.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Xml.Schema;
using System.Xml.Serialization;
using System.Windows.Forms;


namespace Lanlara.BelveLix
{
	/// <summary>
	/// One-way converter: the stored value and its on-screen representation are left untouched, and
	/// only publishing maps national letters onto code page 1251 slots whose glyphs the device font
	/// redraws. The same 1251 slot stands for different letters depending on the language code, so
	/// the bytes are meaningful only together with the matching font.
	/// </summary>
	public class CodepageConverter : CustomValueConverter
	{
		/// <summary>
		/// Filled by the Params setter; only the first element, the language code, is read.
		/// </summary>
		string[] parametersConverter;

        #region CustomValueConverter Members

		/// <summary>
		/// The host can hand over the owning document here, but the setter keeps nothing, so no
		/// publishing result depends on document content.
		/// </summary>
		XmlWithSchemaDocument CustomValueConverter.Document
		{
			set { /*ignore*/ }
		}

		/// <summary>
		/// This is discarded as well, so a converter instance never knows which node it is
		/// converting.
		/// </summary>
		XmlNodeCM CustomValueConverter.Node
		{
			set { /*ignore*/ }
		}


		/// <summary>
		/// Schema information is dropped too, which leaves the language code in Params as the only
		/// per-field setting that affects output.
		/// </summary>
		XmlSchemaElement CustomValueConverter.NodeSchema
		{
			set { /*ignore*/ }
		}

		/// <summary>
		/// Parameters arrive as one '|'-separated string, e.g. "mn|x" gives { "mn", "x" }. Split
		/// always yields at least one element, so the Length check in publishing passes once Params
		/// has been set.
		/// </summary>
		string CustomValueConverter.Params
		{
			// Each assignment replaces the whole array, so only the most recent Params string is
			// in effect.
			set
			{
				// Split keeps empty fields. "" gives { "" } and "|mn" gives { "", "mn" }, and in
				// both cases the first element matches no language code, so publishing applies
				// only the 1251 encoding. A null value makes this line throw a
				// NullReferenceException.
				parametersConverter = value.Split('|');
			}
		}

		/// <summary>
		/// Returns its argument unchanged. With ConvertRepresentationToValue also returning its
		/// input, the editor round trip is lossless whatever language code Params holds.
		/// </summary>
		string CustomValueConverter.ConvertValueToRepresentation(string value)
		{
            return value;
		}

        /// <summary>
        /// Also returns its input, so substituted letters and 1251 bytes never reach the stored
        /// value; they exist only in the published hex.
        /// </summary>
        string CustomValueConverter.ConvertRepresentationToValue(string representation)
        {
            return representation;
        }

		/// <summary>
		/// Returns the value encoded as code page 1251 bytes and then turned to hex. An unknown
		/// language code skips substitution, so only the encoding step applies.
		/// </summary>
		string CustomValueConverter.ConvertValueToPublishing(string value)
		{
   			// parametersConverter stays null until Params is assigned, so publishing before that
   			// throws at this read.
   			if (parametersConverter.Length > 0)
                switch (parametersConverter[0].ToLower())
                {
                    // ToLower makes the code match case-insensitively: "MN" or "Mn" also select
                    // this branch. Each branch replaces value with its substituted string, and the
                    // encoding step after the switch always runs on whatever value then holds.
                    case "mn":
                        value = ConvertToMongolian(value);
                        break;
                    // Each language method is private and reached only from this switch.
                    // Supporting another language therefore takes a new case here plus its own
                    // table method.
                    case "ka":
                        value = ConvertToGeorgian(value);
                        break;
                    case "ab":
                        value = ConvertToAbkhazian(value);
                        break;
                    // The Azerbaijani and Turkmen tables share letters such as 'Ç' but send it to
                    // different slots ('Г' here, 'З' under "tk"). The same input therefore
                    // publishes to different bytes under the two codes.
                    case "az":
                        value = ConvertToAzerbaidjan(value);
                        break;
                    case "kz":
                        value = ConvertToKazakhstan(value);
                        break;
                    case "ar":
                        // Unlike the other branches, this one splits on line breaks and rejoins
                        // with "\r\n", so a lone "\n" in the input comes back as "\r\n". It can
                        // also throw, and nothing in this method catches the exception.
                        value = EncodingArabic(value);
                        break;
                    case "am":
                        value = ConvertToArmenian(value);
                        break;
                    case "kh":
                        value = ConvertToKhmer(value);
                        break;
                    case "tk":
                        value = ConvertToTurkmen(value);
                        break;
                    case "pl":
                        value = ConvertToPolish(value);
                        break;
                    case "ro":
                        value = ConvertToRomanian(value);
                        break;
                    case "ua":
                        value = ConvertToUkraine(value);
                        break;
                }
            // Characters with no code page 1251 byte are replaced by the encoder's fallback rather
            // than raising an error. For example, Cyrillic 'А' becomes byte 0xC0 before hex
            // conversion.
            return HexCoder.FromByteToHex(Encoding.GetEncoding(1251).GetBytes(value));
		}

        /// <summary>
        /// Each table below maps single UTF-16 characters one-for-one, so the output length equals
        /// the input length. Characters without a case pass through unchanged.
        /// </summary>
        private string ConvertToMongolian(string value)
        {
            // The four targets are the 1251 bytes 0xBC to 0xBF. Example: "Өвөл" becomes
            // 'ѕ','в','ї','л' and is written as 0xBE 0xE2 0xBF 0xEB. Ordinary Cyrillic letters
            // keep their usual 1251 bytes. A genuine 'ѕ' or 'ї' in the input yields the same byte
            // as the Mongolian letter mapped onto it.
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // The switch tests the character as it stood in the input, and each index is
                // visited once, so a target such as 'ѕ' written here is not looked up again.
                switch (chars[i])
                {
                    case 'Ө':
                        chars[i] = 'ѕ';
                        break;
                    case 'ө':
                        chars[i] = 'ї';
                        break;
                    case 'Ү':
                        chars[i] = 'ј';
                        break;
                    case 'ү':
                        chars[i] = 'Ѕ';
                        break;
                }
            }
            // ToCharArray made a copy, so the caller's string is untouched and a new string is
            // returned.
            return new string(chars);
        }

        /// <summary>
        /// Maps the 38 capital and 38 small Armenian letters, in Unicode order, onto the
        /// consecutive code page 1251 bytes 0xB4 to 0xFF. Capitals take 0xB4 to 0xD9 and small
        /// letters take 0xDA to 0xFF. For example, 'Ա' comes first and becomes 'ґ' (0xB4), and 'Խ'
        /// is thirteenth and becomes 'А' (0xC0). Because this range covers every Cyrillic letter
        /// slot, Cyrillic text mixed into the value encodes to the same bytes as Armenian letters.
        /// Armenian punctuation is not in the table and reaches the encoder unchanged.
        /// </summary>
        private string ConvertToArmenian(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    // Example: "Հայ" becomes 'Г','Ъ','о' and is written as 0xC3 0xDA 0xEE. 'Հ' is
                    // the sixteenth capital (0xB4 + 15), and 'յ' is the twenty-first small letter
                    // (0xDA + 20).
                    case 'Ա':
                        chars[i] = 'ґ';
                        break;
                    case 'Բ':
                        chars[i] = 'µ';
                        break;
                    case 'Գ':
                        chars[i] = '¶';
                        break;
                    case 'Դ':
                        chars[i] = '·';
                        break;
                    case 'Ե':
                        chars[i] = 'ё';
                        break;
                    case 'Զ':
                        chars[i] = '№';
                        break;
                    case 'Է':
                        chars[i] = 'є';
                        break;
                    case 'Ը':
                        chars[i] = '»';
                        break;
                    case 'Թ':
                        chars[i] = 'ј';
                        break;
                    case 'Ժ':
                        chars[i] = 'Ѕ';
                        break;
                    case 'Ի':
                        chars[i] = 'ѕ';
                        break;
                    case 'Լ':
                        chars[i] = 'ї';
                        break;
                    case 'Խ':
                        chars[i] = 'А';
                        break;
                    case 'Ծ':
                        chars[i] = 'Б';
                        break;
                    case 'Կ':
                        chars[i] = 'В';
                        break;
                    case 'Հ':
                        chars[i] = 'Г';
                        break;
                    case 'Ձ':
                        chars[i] = 'Д';
                        break;
                    case 'Ղ':
                        chars[i] = 'Е';
                        break;
                    case 'Ճ':
                        chars[i] = 'Ж';
                        break;
                    case 'Մ':
                        chars[i] = 'З';
                        break;
                    case 'Յ':
                        chars[i] = 'И';
                        break;
                    case 'Ն':
                        chars[i] = 'Й';
                        break;
                    case 'Շ':
                        chars[i] = 'К';
                        break;
                    case 'Ո':
                        chars[i] = 'Л';
                        break;
                    case 'Չ':
                        chars[i] = 'М';
                        break;
                    case 'Պ':
                        chars[i] = 'Н';
                        break;
                    case 'Ջ':
                        chars[i] = 'О';
                        break;
                    case 'Ռ':
                        chars[i] = 'П';
                        break;
                    case 'Ս':
                        chars[i] = 'Р';
                        break;
                    case 'Վ':
                        chars[i] = 'С';
                        break;
                    case 'Տ':
                        chars[i] = 'Т';
                        break;
                    case 'Ր':
                        chars[i] = 'У';
                        break;
                    case 'Ց':
                        chars[i] = 'Ф';
                        break;
                    case 'Ւ':
                        chars[i] = 'Х';
                        break;
                    case 'Փ':
                        chars[i] = 'Ц';
                        break;
                    case 'Ք':
                        chars[i] = 'Ч';
                        break;
                    case 'Օ':
                        chars[i] = 'Ш';
                        break;
                    case 'Ֆ':
                        chars[i] = 'Щ';
                        break;
                    case 'ա':
                        chars[i] = 'Ъ';
                        break;
                    case 'բ':
                        chars[i] = 'Ы';
                        break;
                    case 'գ':
                        chars[i] = 'Ь';
                        break;
                    case 'դ':
                        chars[i] = 'Э';
                        break;
                    case 'ե':
                        chars[i] = 'Ю';
                        break;
                    case 'զ':
                        chars[i] = 'Я';
                        break;
                    case 'է':
                        chars[i] = 'а';
                        break;
                    case 'ը':
                        chars[i] = 'б';
                        break;
                    case 'թ':
                        chars[i] = 'в';
                        break;
                    case 'ժ':
                        chars[i] = 'г';
                        break;
                    case 'ի':
                        chars[i] = 'д';
                        break;
                    case 'լ':
                        chars[i] = 'е';
                        break;
                    case 'խ':
                        chars[i] = 'ж';
                        break;
                    case 'ծ':
                        chars[i] = 'з';
                        break;
                    case 'կ':
                        chars[i] = 'и';
                        break;
                    case 'հ':
                        chars[i] = 'й';
                        break;
                    case 'ձ':
                        chars[i] = 'к';
                        break;
                    case 'ղ':
                        chars[i] = 'л';
                        break;
                    case 'ճ':
                        chars[i] = 'м';
                        break;
                    case 'մ':
                        chars[i] = 'н';
                        break;
                    case 'յ':
                        chars[i] = 'о';
                        break;
                    case 'ն':
                        chars[i] = 'п';
                        break;
                    case 'շ':
                        chars[i] = 'р';
                        break;
                    case 'ո':
                        chars[i] = 'с';
                        break;
                    case 'չ':
                        chars[i] = 'т';
                        break;
                    case 'պ':
                        chars[i] = 'у';
                        break;
                    case 'ջ':
                        chars[i] = 'ф';
                        break;
                    case 'ռ':
                        chars[i] = 'х';
                        break;
                    case 'ս':
                        chars[i] = 'ц';
                        break;
                    case 'վ':
                        chars[i] = 'ч';
                        break;
                    case 'տ':
                        chars[i] = 'ш';
                        break;
                    case 'ր':
                        chars[i] = 'щ';
                        break;
                    case 'ց':
                        chars[i] = 'ъ';
                        break;
                    case 'ւ':
                        chars[i] = 'ы';
                        break;
                    case 'փ':
                        chars[i] = 'ь';
                        break;
                    case 'ք':
                        chars[i] = 'э';
                        break;
                    case 'օ':
                        chars[i] = 'ю';
                        break;
                    case 'ֆ':
                        chars[i] = 'я';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Only one letter case is mapped. The final entry sends the lari sign to a control-range
        /// slot that code page 1251 still gives a byte.
        /// </summary>
        private string ConvertToGeorgian(string value)
        {
            // Taken in the order the cases are listed, the 33 targets occupy the consecutive bytes
            // 0xDF to 0xFF, from 'ქ' at 'Я' (0xDF) to 'მ' at 'я' (0xFF). This is not alphabet
            // order, so a letter's byte has to be read from the table. For example, 'ა' is listed
            // fourteenth and lands on 'м' (0xEC).
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    case 'ქ':
                        chars[i] = 'Я';
                        break;
                    case 'ჭ':
                        chars[i] = 'а';
                        break;
                    case 'წ':
                        chars[i] = 'б';
                        break;
                    case 'ე':
                        chars[i] = 'в';
                        break;
                    case 'ღ':
                        chars[i] = 'г';
                        break;
                    case 'რ':
                        chars[i] = 'д';
                        break;
                    case 'ტ':
                        chars[i] = 'е';
                        break;
                    case 'თ':
                        chars[i] = 'ж';
                        break;
                    case 'ყ':
                        chars[i] = 'з';
                        break;
                    case 'უ':
                        chars[i] = 'и';
                        break;
                    case 'ი':
                        chars[i] = 'й';
                        break;
                    case 'ო':
                        chars[i] = 'к';
                        break;
                    case 'პ':
                        chars[i] = 'л';
                        break;
                    case 'ა':
                        chars[i] = 'м';
                        break;
                    case 'შ':
                        chars[i] = 'н';
                        break;
                    case 'ს':
                        chars[i] = 'о';
                        break;
                    case 'დ':
                        chars[i] = 'п';
                        break;
                    case 'ფ':
                        chars[i] = 'р';
                        break;
                    case 'გ':
                        chars[i] = 'с';
                        break;
                    case 'ჰ':
                        chars[i] = 'т';
                        break;
                    case 'ჟ':
                        chars[i] = 'у';
                        break;
                    case 'ჯ':
                        chars[i] = 'ф';
                        break;
                    case 'კ':
                        chars[i] = 'х';
                        break;
                    case 'ლ':
                        chars[i] = 'ц';
                        break;
                    case 'ზ':
                        chars[i] = 'ч';
                        break;
                    case 'ძ':
                        chars[i] = 'ш';
                        break;
                    case 'ხ':
                        chars[i] = 'щ';
                        break;
                    case 'ჩ':
                        chars[i] = 'ъ';
                        break;
                    case 'ც':
                        chars[i] = 'ы';
                        break;
                    case 'ვ':
                        chars[i] = 'ь';
                        break;
                    case 'ბ':
                        chars[i] = 'э';
                        break;
                    case 'ნ':
                        chars[i] = 'ю';
                        break;
                    case 'მ':
                        chars[i] = 'я';
                        break;
                    case '₾':
                        chars[i] = '\u0098';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// The cases that only break leave these letters unchanged. Being outside code page 1251,
        /// they reach the encoder as is and take its fallback.
        /// </summary>
        private string ConvertToAbkhazian(string value)
        {
            // The letters that are replaced take each byte from 0xA1 to 0xBF exactly once. For
            // example, 'Ә' becomes 'Ў' (0xA1), 'Џ' becomes 'Ј' (0xA3) and 'ҷ' becomes 'ї' (0xBF).
            // Since 'Џ' and 'џ' are moved there, the bytes 0x8F and 0x9F that code page 1251
            // normally gives them never come out for them. Any plain character already in this
            // range, such as a real 'Ё', shares its byte with the letter mapped there, here 'Қ'.
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    case 'Џ':
                        chars[i] = 'Ј';
                        break;
                    case 'џ':
                        chars[i] = 'І';
                        break;
                    case 'Җ':
                        break;
                    case 'җ':
                        break;
                    case 'Ҝ':
                        break;
                    case 'ҝ':
                        break;
                    case 'Ҡ':
                        break;
                    case 'ҡ':
                        break;
                    case 'Ң':
                        break;
                    case 'ң':
                        break;
                    case 'Ҥ':
                        break;
                    case 'ҥ':
                        break;
                    // 'Ү' and 'ү' are mapped by the Mongolian and Kazakh tables, to different
                    // bytes in each, while this table leaves them as they are.
                    case 'Ү':
                        break;
                    case 'ү':
                        break;
                    case 'Ұ':
                        break;
                    case 'ұ':
                        break;
                    case 'Ҹ':
                        break;
                    case 'ҹ':
                        break;
                    case 'Һ':
                        break;
                    case 'һ':
                        break;
                    case 'Ә':
                        chars[i] = 'Ў';
                        break;
                    case 'Ҕ':
                        chars[i] = 'ў';
                        break;
                    case 'Ҽ':
                        chars[i] = '¤';
                        break;
                    case 'Ҿ':
                        chars[i] = 'Ґ';
                        break;
                    case 'Ҙ':
                        chars[i] = '¦';
                        break;
                    case 'Ӡ':
                        chars[i] = '§';
                        break;
                    // 'Қ' becomes 'Ё' (0xA8) here but 'Ў' (0xA1) in the Kazakh table, so the same
                    // letter publishes differently depending on the language code.
                    case 'Қ':
                        chars[i] = 'Ё';
                        break;
                    case 'Ҟ':
                        chars[i] = '©';
                        break;
                    case 'Ҩ':
                        chars[i] = 'Є';
                        break;
                    case 'Ҧ':
                        chars[i] = '«';
                        break;
                    case 'Ҫ':
                        chars[i] = '¬';
                        break;
                    case 'Ҭ':
                        chars[i] = '\u00AD';
                        break;
                    case 'Ҳ':
                        chars[i] = '®';
                        break;
                    case 'Ҵ':
                        chars[i] = 'Ї';
                        break;
                    case 'Ҷ':
                        chars[i] = '°';
                        break;
                    case 'ҕ':
                        chars[i] = '±';
                        break;
                    case 'ҽ':
                        chars[i] = 'і';
                        break;
                    case 'ҿ':
                        chars[i] = 'ґ';
                        break;
                    case 'ҙ':
                        chars[i] = 'µ';
                        break;
                    case 'ӡ':
                        chars[i] = '¶';
                        break;
                    case 'қ':
                        chars[i] = '·';
                        break;
                    case 'ҟ':
                        chars[i] = 'ё';
                        break;
                    case 'ҩ':
                        chars[i] = '№';
                        break;
                    case 'ҧ':
                        chars[i] = 'є';
                        break;
                    case 'ҫ':
                        chars[i] = '»';
                        break;
                    case 'ҭ':
                        chars[i] = 'ј';
                        break;
                    case 'ҳ':
                        chars[i] = 'Ѕ';
                        break;
                    case 'ҵ':
                        chars[i] = 'ѕ';
                        break;
                    case 'ҷ':
                        chars[i] = 'ї';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Replaces fourteen Latin letters outside ASCII with Cyrillic letters. Capitals land in
        /// 0xC0 to 0xDF and small letters in 0xE0 to 0xFF. Apart from 'İ', which becomes 'Н'
        /// (0xCD), and 'ı', which becomes 'м' (0xEC), each small letter's target sits 0x20 above
        /// its capital's, as with 'Ç' to 'Г' (0xC3) and 'ç' to 'г' (0xE3). Characters not listed,
        /// including plain ASCII letters, pass through and encode as their ASCII bytes.
        /// </summary>
        private string ConvertToAzerbaidjan(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    // Example: "Çay" becomes "Гay" and is written as 0xC3 followed by the ASCII
                    // bytes of 'a' and 'y'.
                    case 'Ç':
                        chars[i] = 'Г';
                        break;
                    case 'ç':
                        chars[i] = 'г';
                        break;
                    case 'Ə':
                        chars[i] = 'Ж';
                        break;
                    case 'ə':
                        chars[i] = 'ж';
                        break;
                    case 'Ğ':
                        chars[i] = 'Й';
                        break;
                    case 'ğ':
                        chars[i] = 'й';
                        break;
                    case 'İ':
                        chars[i] = 'Н';
                        break;
                    case 'ı':
                        chars[i] = 'м';
                        break;
                    case 'Ö':
                        chars[i] = 'Х';
                        break;
                    case 'ö':
                        chars[i] = 'х';
                        break;
                    case 'Ş':
                        chars[i] = 'Щ';
                        break;
                    case 'ş':
                        chars[i] = 'щ';
                        break;
                    case 'Ü':
                        chars[i] = 'Ь';
                        break;
                    case 'ü':
                        chars[i] = 'ь';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Maps eight capitals onto bytes between 0xC0 and 0xDD and each small form onto the byte
        /// 0x20 higher, for example 'Ž' to 'А' (0xC0) and 'ž' to 'а' (0xE0). 'Ö', 'Ü' and 'Ş' get
        /// the same targets as in the Azerbaijani table. 'Ç', however, goes to 'З' (0xC7) here
        /// instead of 'Г' (0xC3).
        /// </summary>
        private string ConvertToTurkmen(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    // Example: "Türkmen" becomes 'T','ь','r','k','m','e','n'. Only 'ü' changes,
                    // and it is written as 0xFC among ASCII bytes.
                    case 'Ž':
                        chars[i] = 'А';
                        break;
                    case 'Ň':
                        chars[i] = 'Б';
                        break;
                    case 'Ç':
                        chars[i] = 'З';
                        break;
                    case 'Ä':
                        chars[i] = 'Д';
                        break;
                    case 'Ö':
                        chars[i] = 'Х';
                        break;
                    case 'Ü':
                        chars[i] = 'Ь';
                        break;
                    case 'Ý':
                        chars[i] = 'Э';
                        break;
                    case 'Ş':
                        chars[i] = 'Щ';
                        break;
                    case 'ž':
                        chars[i] = 'а';
                        break;
                    case 'ň':
                        chars[i] = 'б';
                        break;
                    case 'ç':
                        chars[i] = 'з';
                        break;
                    case 'ä':
                        chars[i] = 'д';
                        break;
                    case 'ö':
                        chars[i] = 'х';
                        break;
                    case 'ü':
                        chars[i] = 'ь';
                        break;
                    case 'ý':
                        chars[i] = 'э';
                        break;
                    case 'ş':
                        chars[i] = 'щ';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Each capital lands in 0xA0 to 0xA7 and its small form on the byte 0x10 higher, for
        /// example 'Ғ' to a no-break space (0xA0) and 'ғ' to '°' (0xB0). The schwa pair is the one
        /// exception: 'Ә' goes to 'џ' (0x9F) and 'ә' to 'Ї' (0xAF). 'І' and 'і' already have 1251
        /// bytes (0xB2, 0xB3) but are moved to 0xA7 and 0xB7, and 'ң' and 'ө' take the bytes they
        /// leave. Characters that 1251 places in these slots, such as 'Ї' or 'Ў', encode to the
        /// same bytes as the letters mapped there.
        /// </summary>
        private string ConvertToKazakhstan(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    // The no-break space target is written by the 1251 encoder as 0xA0, the same
                    // byte as any real no-break space in the input.
                    case 'Ғ':
                        chars[i] = '\u00A0';
                        break;
                    case 'ғ':
                        chars[i] = '°';
                        break;
                    case 'Қ':
                        chars[i] = 'Ў';
                        break;
                    case 'қ':
                        chars[i] = '±';
                        break;
                    case 'Ң':
                        chars[i] = 'ў';
                        break;
                    case 'ң':
                        chars[i] = 'І';
                        break;
                    case 'Ұ':
                        chars[i] = '¤';
                        break;
                    case 'ұ':
                        chars[i] = 'ґ';
                        break;
                    case 'І':
                        chars[i] = '§';
                        break;
                    case 'і':
                        chars[i] = '·';
                        break;
                    case 'Ү':
                        chars[i] = 'Ґ';
                        break;
                    case 'ү':
                        chars[i] = 'µ';
                        break;
                    case 'Ә':
                        chars[i] = 'џ';
                        break;
                    case 'ә':
                        chars[i] = 'Ї';
                        break;
                    case 'Ө':
                        chars[i] = 'Ј';
                        break;
                    case 'ө':
                        chars[i] = 'і';
                        break;
                    case 'Һ':
                        chars[i] = '¦';
                        break;
                    case 'һ':
                        chars[i] = '¶';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Covers consonants, independent vowels, dependent vowel signs and signs in one table.
        /// Combining marks are converted as separate characters in their original order.
        /// </summary>
        private string ConvertToKhmer(string value)
        {
            // Apart from one letter, every character from U+1780 to U+17D8 lands on byte 0x90 plus
            // its offset from U+1780. So 'ក' (U+1780) becomes 'ђ' (0x90), 'ស' (U+179F) becomes 'Ї'
            // (0xAF) and '៘' (U+17D8) becomes 'и' (0xE8). The exception is 'ឈ' (U+1788), which
            // would land on 0x98 but is sent to 'й' (0xE9), one past the last sign. Khmer
            // characters above U+17D8, such as the Khmer digits, are not in the table and reach
            // the encoder unchanged.
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    // Example: "ក្ស" becomes 'ђ','в','Ї' and is written as 0x90 0xE2 0xAF, one
                    // byte per UTF-16 character in the stored order.
                    case 'ក':
                        chars[i] = 'ђ';
                        break;
                    case 'ខ':
                        chars[i] = '‘';
                        break;
                    case 'គ':
                        chars[i] = '’';
                        break;
                    case 'ឃ':
                        chars[i] = '“';
                        break;
                    case 'ង':
                        chars[i] = '”';
                        break;
                    case 'ច':
                        chars[i] = '•';
                        break;
                    case 'ឆ':
                        chars[i] = '–';
                        break;
                    case 'ជ':
                        chars[i] = '—';
                        break;
                    case 'ឈ':
                        chars[i] = 'й';
                        break;
                    case 'ញ':
                        chars[i] = '™';
                        break;
                    case 'ដ':
                        chars[i] = 'љ';
                        break;
                    case 'ឋ':
                        chars[i] = '›';
                        break;
                    case 'ឌ':
                        chars[i] = 'њ';
                        break;
                    case 'ឍ':
                        chars[i] = 'ќ';
                        break;
                    case 'ណ':
                        chars[i] = 'ћ';
                        break;
                    case 'ត':
                        chars[i] = 'џ';
                        break;
                    case 'ថ':
                        chars[i] = '\u00A0';
                        break;
                    case 'ទ':
                        chars[i] = 'Ў';
                        break;
                    case 'ធ':
                        chars[i] = 'ў';
                        break;
                    case 'ន':
                        chars[i] = 'Ј';
                        break;
                    case 'ប':
                        chars[i] = '¤';
                        break;
                    case 'ផ':
                        chars[i] = 'Ґ';
                        break;
                    case 'ព':
                        chars[i] = '¦';
                        break;
                    case 'ភ':
                        chars[i] = '§';
                        break;
                    case 'ម':
                        chars[i] = 'Ё';
                        break;
                    case 'យ':
                        chars[i] = '©';
                        break;
                    case 'រ':
                        chars[i] = 'Є';
                        break;
                    case 'ល':
                        chars[i] = '«';
                        break;
                    case 'វ':
                        chars[i] = '¬';
                        break;
                    case 'ឝ':
                        chars[i] = '\u00AD';
                        break;
                    case 'ឞ':
                        chars[i] = '®';
                        break;
                    case 'ស':
                        chars[i] = 'Ї';
                        break;
                    case 'ហ':
                        chars[i] = '°';
                        break;
                    case 'ឡ':
                        chars[i] = '±';
                        break;
                    case 'អ':
                        chars[i] = 'І';
                        break;
                    case 'ឣ':
                        chars[i] = 'і';
                        break;
                    case 'ឤ':
                        chars[i] = 'ґ';
                        break;
                    case 'ឥ':
                        chars[i] = 'µ';
                        break;
                    case 'ឦ':
                        chars[i] = '¶';
                        break;
                    case 'ឧ':
                        chars[i] = '·';
                        break;
                    case 'ឨ':
                        chars[i] = 'ё';
                        break;
                    case 'ឩ':
                        chars[i] = '№';
                        break;
                    case 'ឪ':
                        chars[i] = 'є';
                        break;
                    case 'ឫ':
                        chars[i] = '»';
                        break;
                    case 'ឬ':
                        chars[i] = 'ј';
                        break;
                    case 'ឭ':
                        chars[i] = 'Ѕ';
                        break;
                    case 'ឮ':
                        chars[i] = 'ѕ';
                        break;
                    case 'ឯ':
                        chars[i] = 'ї';
                        break;
                    case 'ឰ':
                        chars[i] = 'А';
                        break;
                    case 'ឱ':
                        chars[i] = 'Б';
                        break;
                    case 'ឲ':
                        chars[i] = 'В';
                        break;
                    case 'ឳ':
                        chars[i] = 'Г';
                        break;
                    // The two invisible inherent vowels U+17B4 and U+17B5 are written as escapes
                    // but follow the same rule, landing on 0xC4 and 0xC5.
                    case '\u17B4':
                        chars[i] = 'Д';
                        break;
                    case '\u17B5':
                        chars[i] = 'Е';
                        break;
                    case 'ា':
                        chars[i] = 'Ж';
                        break;
                    case 'ិ':
                        chars[i] = 'З';
                        break;
                    case 'ី':
                        chars[i] = 'И';
                        break;
                    case 'ឹ':
                        chars[i] = 'Й';
                        break;
                    case 'ឺ':
                        chars[i] = 'К';
                        break;
                    case 'ុ':
                        chars[i] = 'Л';
                        break;
                    case 'ូ':
                        chars[i] = 'М';
                        break;
                    case 'ួ':
                        chars[i] = 'Н';
                        break;
                    case 'ើ':
                        chars[i] = 'О';
                        break;
                    case 'ឿ':
                        chars[i] = 'П';
                        break;
                    case 'ៀ':
                        chars[i] = 'Р';
                        break;
                    case 'េ':
                        chars[i] = 'С';
                        break;
                    case 'ែ':
                        chars[i] = 'Т';
                        break;
                    case 'ៃ':
                        chars[i] = 'У';
                        break;
                    case 'ោ':
                        chars[i] = 'Ф';
                        break;
                    case 'ៅ':
                        chars[i] = 'Х';
                        break;
                    case 'ំ':
                        chars[i] = 'Ц';
                        break;
                    case 'ះ':
                        chars[i] = 'Ч';
                        break;
                    case 'ៈ':
                        chars[i] = 'Ш';
                        break;
                    case '៉':
                        chars[i] = 'Щ';
                        break;
                    case '៊':
                        chars[i] = 'Ъ';
                        break;
                    case '់':
                        chars[i] = 'Ы';
                        break;
                    case '៌':
                        chars[i] = 'Ь';
                        break;
                    case '៍':
                        chars[i] = 'Э';
                        break;
                    case '៎':
                        chars[i] = 'Ю';
                        break;
                    case '៏':
                        chars[i] = 'Я';
                        break;
                    case '័':
                        chars[i] = 'а';
                        break;
                    case '៑':
                        chars[i] = 'б';
                        break;
                    // The coeng sign (U+17D2) becomes 'в' (0xE2) like any other character. No
                    // subscript form of the following consonant is chosen here.
                    case '្':
                        chars[i] = 'в';
                        break;
                    case '៓':
                        chars[i] = 'г';
                        break;
                    case '។':
                        chars[i] = 'д';
                        break;
                    case '៕':
                        chars[i] = 'е';
                        break;
                    case '៖':
                        chars[i] = 'ж';
                        break;
                    case 'ៗ':
                        chars[i] = 'з';
                        break;
                    case '៘':
                        chars[i] = 'и';
                        break;
             }
            }
            return new string(chars);
        }

        /// <summary>
        /// Some targets overlap the Cyrillic letters themselves, so plain Cyrillic text in the same
        /// string yields the same bytes as the mapped letters.
        /// </summary>
        private string ConvertToPolish(string value)
        {
            // The 20 letters take the bytes 0xEC to 0xFF, alternating capital and small. They run
            // in alphabetical order from 'Ą' (0xEC) to 'ż' (0xFD), with 'É' and 'é' after them at
            // 0xFE and 0xFF.
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    // Example: "Łódź" becomes 'т','ч','d','ы' and is written as 0xF2 0xF7 0x64
                    // 0xFB.
                    case 'Ą':
                        chars[i] = 'м';
                        break;
                    case 'ą':
                        chars[i] = 'н';
                        break;
                    case 'Ć':
                        chars[i] = 'о';
                        break;
                    case 'ć':
                        chars[i] = 'п';
                        break;
                    // 'É' and 'é' also appear in the Romanian table, where they go to 'Й' (0xC9)
                    // and 'й' (0xE9) instead.
                    case 'É':
                        chars[i] = 'ю';
                        break;
                    case 'é':
                        chars[i] = 'я';
                        break;
                    case 'Ę':
                        chars[i] = 'р';
                        break;
                    case 'ę':
                        chars[i] = 'с';
                        break;
                    case 'Ł':
                        chars[i] = 'т';
                        break;
                    case 'ł':
                        chars[i] = 'у';
                        break;
                    case 'Ń':
                        chars[i] = 'ф';
                        break;
                    case 'ń':
                        chars[i] = 'х';
                        break;
                    case 'Ó':
                        chars[i] = 'ц';
                        break;
                    case 'ó':
                        chars[i] = 'ч';
                        break;
                    case 'Ś':
                        chars[i] = 'ш';
                        break;
                    case 'ś':
                        chars[i] = 'щ';
                        break;
                    case 'Ź':
                        chars[i] = 'ъ';
                        break;
                    case 'ź':
                        chars[i] = 'ы';
                        break;
                    case 'Ż':
                        chars[i] = 'ь';
                        break;
                    case 'ż':
                        chars[i] = 'э';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Maps six capital and small pairs. Five of them put the small target 0x20 above the
        /// capital's, for example 'Â' to 'В' (0xC2) and 'â' to 'в' (0xE2). The comma-below pair 'Ș'
        /// and 'ș' goes to 'Є' (0xAA) and 'є' (0xBA), which are 0x10 apart.
        /// </summary>
        private string ConvertToRomanian(string value)
        {
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    // Example: "Țară" becomes 'Ю','a','r','г' and is written as 0xDE 0x61 0x72
                    // 0xE3.
                    case 'Â':
                        chars[i] = 'В';
                        break;
                    case 'â':
                        chars[i] = 'в';
                        break;
                    case 'Ă':
                        chars[i] = 'Г';
                        break;
                    case 'ă':
                        chars[i] = 'г';
                        break;
                    case 'É':
                        chars[i] = 'Й';
                        break;
                    case 'é':
                        chars[i] = 'й';
                        break;
                    case 'Î':
                        chars[i] = 'О';
                        break;
                    case 'î':
                        chars[i] = 'о';
                        break;
                    case 'Ș':
                        chars[i] = 'Є';
                        break;
                    case 'ș':
                        chars[i] = 'є';
                        break;
                    case 'Ț':
                        chars[i] = 'Ю';
                        break;
                    case 'ț':
                        chars[i] = 'ю';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// 'Ѕ' and 'ѕ' are listed only to keep them unchanged, while other letters are mapped onto
        /// those same slots. Since each character is rewritten once, the result does not depend on
        /// case order.
        /// </summary>
        private string ConvertToUkraine(string value)
        {
            // All eight moved letters already have 1251 bytes, yet each is rewritten. For example,
            // 'І' (normally 0xB2) becomes 'є' and is written as 0xBA, and 'Ґ' (normally 0xA5)
            // becomes 'ѕ' (0xBE). Other Cyrillic letters pass through unchanged.
            char[] chars = value.ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                switch (chars[i])
                {
                    case 'Ѕ':
                        break;
                    case 'ѕ':
                        break;
                    case 'Ґ':
                        chars[i] = 'ѕ';
                        break;
                    case 'ґ':
                        chars[i] = 'ї';
                        break;
                    case 'Є':
                        chars[i] = 'ј';
                        break;
                    case 'є':
                        chars[i] = 'Ѕ';
                        break;
                    case 'І':
                        chars[i] = 'є';
                        break;
                    case 'і':
                        chars[i] = '»';
                        break;
                    case 'Ї':
                        chars[i] = '¶';
                        break;
                    // Example: in "їжак" the 'ї' becomes '·' and is written as 0xB7, while a 'ґ'
                    // elsewhere in the text would take 0xBF, the byte 'ї' normally has.
                    case 'ї':
                        chars[i] = '·';
                        break;
                }
            }
            return new string(chars);
        }

        /// <summary>
        /// Holds the joining position of an Arabic letter as decided by CheckSymbolPosition. The
        /// values are only compared for equality and never used as numbers.
        /// </summary>
        private enum ArabicSymbolPosition
        {
            StartPosition = 0,
            EndPosition = 1,
            MidlePosition = 2,
            SinglePosition = 3
        }

        /// <summary>
        /// Classifies a letter as start, middle, end or standalone from its two neighbours only.
        /// '\0' means a line boundary and ' ' a word break; any other character, including
        /// punctuation or digits, counts as a joining neighbour. The checks run in order and the
        /// first match wins, so reordering them changes results.
        /// </summary>
        private ArabicSymbolPosition CheckSymbolPosition(char currentPosition, char prevPosition, char nextPosition)
        {
            // Letters in this list do not join to a following letter. When one of them is the
            // neighbour passed as prevPosition, the current letter starts a new joined run: it
            // becomes Single where it would otherwise be End, and Start where it would otherwise
            // be Middle.
            char[] prevSymbolArr = new char[] { 'ﻮ', 'و', 'ز', 'ة', 'ر', 'ؤ', 'ء', 'د', 'ذ', 'ى', 'إ', 'ا', 'أ', 'آ' };
            // A word break or line boundary on both sides is tested first.
            if ((nextPosition == ' ' || nextPosition == '\0') && (prevPosition == ' ' || prevPosition == '\0'))
                return ArabicSymbolPosition.SinglePosition;
            // '\0' here means the letter is the last element of the line.
            if (nextPosition == ' ' || nextPosition == '\0')
            {
                // The body never reads currentPosition, so the result depends on the two
                // neighbours alone. Example: ('ب', 'ا', ' ') reaches this test with 'ا' in the
                // list and returns Single, while ('ب', 'ل', ' ') returns End. The list includes
                // the presentation-form waw as well as plain waw, so either form counts.
                if (prevPosition != '\0' && Array.IndexOf(prevSymbolArr, prevPosition) >= 0)
                    return ArabicSymbolPosition.SinglePosition;
                return ArabicSymbolPosition.EndPosition;
            }
            // This point is reached only when nextPosition is neither a space nor '\0'. A blank
            // prevPosition then means a start, whatever nextPosition holds, so ('ب', ' ', 'ل')
            // gives Start.
            if (prevPosition == ' ' || prevPosition == '\0')
                return ArabicSymbolPosition.StartPosition;
            // Both neighbours are non-space and non-'\0' at this point, so this condition always
            // holds and the final return below is reached only in no case the earlier checks
            // leave.
            if (prevPosition != '\0' && nextPosition != '\0')
            {
                // Example: ('ب', 'د', 'ل') returns Start because 'د' is listed, while ('ب', 'ل',
                // 'ل') returns Middle.
                if (Array.IndexOf(prevSymbolArr, prevPosition) >= 0)
                    return ArabicSymbolPosition.StartPosition;
                return ArabicSymbolPosition.MidlePosition;
            }
            return ArabicSymbolPosition.SinglePosition;
        }

        /// <summary>
        /// Maps Arabic text to the positional glyph slots of the device font. Each letter's
        /// substitute depends on its position in the word, and the result is later encoded as code
        /// page 1251. An empty input yields one empty line and an empty result.
        /// </summary>
        private string EncodingArabic(string stringMessage)
        {
            // Collects the converted characters of every line and the separators between lines.
            // Its contents become the returned string.
            List<char> arrayChars = new List<char>();
            // "\r\n" and a lone '\n' both separate lines.
            string[] lines = stringMessage.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
            // Each line is classified on its own. A letter at the start or end of a line sees '\0'
            // on that side, so joining never crosses a line break.
            for (int j = 0; j < lines.Length; j++)
            {
                string line = lines[j];
                // Positions are computed over the array returned here, not over the raw line, so
                // any reordering or shaping it does decides which neighbours each letter sees.
                char[] charSet = CombinedLanguageString.Convert(line);

                for (int i = 0; i < charSet.Length; i++)
                {
                    // The neighbours are passed crosswise: the element at i+1 goes into the
                    // prevPosition parameter and the element at i-1 into nextPosition. The loop
                    // writes charSet in place from left to right, so the i-1 neighbour has already
                    // been substituted when it is examined. Only its equality with ' ' or '\0'
                    // matters, so a preceding 'ٌ', already turned into a space, counts as a word
                    // break. The i+1 neighbour is still the original Arabic letter, which is what
                    // the prevSymbolArr lookup needs. At either end of the line the missing
                    // neighbour is '\0'.
                    ArabicSymbolPosition currentSymbolPos = CheckSymbolPosition(charSet[i], (i < (charSet.Length - 1)) ? charSet[i + 1] : '\0', (i > 0) ? charSet[i - 1] : '\0');
                    // The switch reads charSet[i] before anything is written at this index, so it
                    // tests the character Convert returned. Characters without a case, such as
                    // Latin letters, ASCII digits, spaces and Arabic-Indic digits U+0660 to
                    // U+0669, are left for the 1251 encoder, which gives ASCII its usual bytes.
                    switch (charSet[i])
                    {
                        // These characters are left as they are. Not being in code page 1251, they
                        // are replaced by the encoder's fallback when the result is encoded.
                        case 'ػ':
                        case 'ؼ':
                        case 'ؽ':
                        case 'ؾ':
                        case 'ؿ':
                        // 'ً' is passed through like the characters above, while the related mark
                        // 'ٌ' further down is turned into a space.
                        case 'ً':
                            break;
                        case 'ا': //'\u0627', 'Ё'
                            // Alef has only two slots: End and Middle share one, and Start and
                            // Single share the other.
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.MidlePosition)
                                charSet[i] = '\u0401';
                            else
                                charSet[i] = '\u0417';
                            break;
                        // Both hamza-alef forms always use the Start/Single alef slot, whatever
                        // their position.
                        case 'آ':
                        case 'أ':
                            charSet[i] = '\u0417';
                            break;
                        case 'ب': // '\u0628', '©'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u00A9';
                            else
                                charSet[i] = '\u0418';
                            break;
                        case 'ت':  //'\u062a', 'Є'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u0404';
                            else
                                charSet[i] = '\u041A';
                            break;
                        case 'ث': //'\u062b','«'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u00AB';
                            else
                                charSet[i] = '\u041B';
                            break;
                        // From here on, three letters pick the joined slot for Start/Middle and
                        // the detached slot for End/Single, the reverse test of the letters above
                        // but the same split.
                        case 'ج': // '\u062c', '\u00AD'
                            if (currentSymbolPos == ArabicSymbolPosition.MidlePosition || currentSymbolPos == ArabicSymbolPosition.StartPosition)
                                charSet[i] = '\u041C';
                            else
                                charSet[i] = '\u00AD';
                            break;
                        case 'ح': // '\u062d', '®'
                            if (currentSymbolPos == ArabicSymbolPosition.MidlePosition || currentSymbolPos == ArabicSymbolPosition.StartPosition)
                                charSet[i] = '\u041D';
                            else
                                charSet[i] = '\u00AE';
                            break;
                        case 'خ': // '\u062e', 'Ї'
                            if (currentSymbolPos == ArabicSymbolPosition.MidlePosition || currentSymbolPos == ArabicSymbolPosition.StartPosition)
                                charSet[i] = '\u041E';
                            else
                                charSet[i] = '\u0407';
                            break;
                        // Non-joining letters have a single slot regardless of position.
                        case 'د': // '\u062f', 'П'
                            // 'د', 'ذ', 'ر' and 'ز' are also in prevSymbolArr. A letter whose next
                            // array element is one of them is therefore classified Start or Single
                            // rather than Middle or End.
                            charSet[i] = '\u041F';
                            break;
                        case 'ذ': // '\u0630', 'Р'
                            charSet[i] = '\u0420';
                            break;
                        case 'ر': // '\u0631', 'С'
                            charSet[i] = '\u0421';
                            break;
                        case 'ز': // '\u0632',  'Т'
                            charSet[i] = '\u0422';
                            break;
                        case 'س': // '\u0633', 'ј'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u0458';
                            else
                                charSet[i] = '\u0423';
                            break;
                        case 'ش': // '\u0634', 'Ѕ'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u0405';
                            else
                                charSet[i] = '\u0424';
                            break;
                        case 'ص': // '\u0635', 'ѕ'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u0455';
                            else
                                charSet[i] = '\u0425';
                            break;
                        case 'ض': // '\u0636', 'л'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u043B';
                            else
                                charSet[i] = '\u0426';
                            break;
                        case 'ط': // '\u0637',  Ч
                            // 'ط' and 'ظ' keep one slot for every position, 0xD7 and 0xD8. Since
                            // they are not in prevSymbolArr, a letter whose next array element is
                            // one of them can still be classified End or Middle.
                            charSet[i] = '\u0427';
                            break;
                        case 'ظ': // '\u0638', 'Ш'
                            charSet[i] = '\u0428';
                            break;
                        // Letters with four distinct forms get one slot per position; the final
                        // else covers StartPosition.
                        case 'ع': // '\u0639', Я
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition)
                                charSet[i] = '\u0415';
                            else if (currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u042F';
                            else if (currentSymbolPos == ArabicSymbolPosition.MidlePosition)
                                charSet[i] = '\u043C';
                            else
                                charSet[i] = '\u0429';
                            break;
                        case 'غ': // '\u063a', 'Ъ'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition)
                                charSet[i] = '\u043D';
                            else if (currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u043E';
                            else if (currentSymbolPos == ArabicSymbolPosition.MidlePosition)
                                charSet[i] = '\u0447';
                            else
                                charSet[i] = '\u042A';
                            break;
                        case 'ف': // '\u0641', 'б'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u0454';
                            else
                                charSet[i] = '\u0431';
                            break;
                        case 'ق': // '\u0642', 'в'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u0448';
                            else
                                charSet[i] = '\u0432';
                            break;
                        case 'ك': // '\u0643', 'г'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u044C';
                            else
                                charSet[i] = '\u0433';
                            break;
                        case 'ل': // '\u0644', 'д'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u044B';
                            else
                                charSet[i] = '\u0434';
                            break;
                        case 'م': // '\u0645', 'е'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u043F';
                            else
                                charSet[i] = '\u0435';
                            break;
                        case 'ن':  //'\u0646', 'ж'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u0442';
                            else
                                charSet[i] = '\u0436';
                            break;
                        case 'ه':  //'\u0647', 'Ў'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition)
                                charSet[i] = '\u040E';
                            else if (currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u0443';
                            else if (currentSymbolPos == ArabicSymbolPosition.MidlePosition)
                                charSet[i] = '\u0444';
                            else
                                charSet[i] = '\u0437';
                            break;
                        case 'و': //'\u0648', 'и'
                            charSet[i] = '\u0438';
                            break;
                        case 'ي': // '\u064a', 'Ь'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition)
                                charSet[i] = '\u042C';
                            else if (currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u044D';
                            else if (currentSymbolPos == ArabicSymbolPosition.MidlePosition)
                                charSet[i] = '\u042D';
                            else
                                charSet[i] = '\u043A';
                            break;
                        case 'ء': // '\u0621', 'Б'
                            // 'ء' is in prevSymbolArr and has the single slot 0xC1.
                            charSet[i] = '\u0411';
                            break;
                        case 'إ': // '\u0625',  '§'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.MidlePosition)
                                charSet[i] = '\u00A7';
                            else
                                charSet[i] = '\u042B';
                            break;
                        case 'ؤ': // '\u0624', 'Д'
                            // 'ؤ' is in prevSymbolArr and has the single slot 0xC4.
                            charSet[i] = '\u0414';
                            break;
                        case 'ئ': // '\u0626', 'ц'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition || currentSymbolPos == ArabicSymbolPosition.SinglePosition)
                                charSet[i] = '\u0446';
                            else
                                charSet[i] = '\u0416';
                            break;
                        // Only EndPosition gets the final form here; Single, Start and Middle all
                        // share the other slot.
                        case 'ة': // '\u0629', 'Ј'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition)
                                charSet[i] = '\u0408';
                            else
                                charSet[i] = '\u0419';
                            break;
                        case 'ى': // '\u0649', 'х'
                            if (currentSymbolPos == ArabicSymbolPosition.EndPosition)
                                charSet[i] = '\u0445';
                            else
                                charSet[i] = '\u0439';
                            break;
                        // Extended Arabic-Indic digits map to ten consecutive code page 1251 slots
                        // that the font redraws as digits.
                        case '۰': // '\u06F0', '°'
                            // Each digit's byte is 0xB0 plus its value. For example, '۰' is
                            // written as 0xB0, '۵' as 0xB5 and '۹' as 0xB9.
                            charSet[i] = '\u00B0';
                            break;
                        case '۱': // '\u06F1', '±'
                            charSet[i] = '\u00B1';
                            break;
                        case '۲': // '\u06F2', 'І'
                            charSet[i] = '\u0406';
                            break;
                        case '۳': // '\u06F3', 'і'
                            charSet[i] = '\u0456';
                            break;
                        case '۴': // '\u06F4', 'ґ'
                            charSet[i] = '\u0491';
                            break;
                        case '۵': // '\u06F5', 'µ'
                            charSet[i] = '\u00B5';
                            break;
                        case '۶': // '\u06F6', '¶'
                            charSet[i] = '\u00B6';
                            break;
                        case '۷': // '\u06F7', '·'
                            charSet[i] = '\u00B7';
                            break;
                        case '۸': // '\u06F8', 'ё'
                            charSet[i] = '\u0451';
                            break;
                        case '۹': // '\u06F9', '№'
                            charSet[i] = '\u2116';
                            break;
                        // Replaced by a space rather than a glyph. Because the array is rewritten
                        // in place, the letter after it then sees a word break as its left
                        // neighbour.
                        case 'ٌ':
                            // The space also stays in the output, so each 'ٌ' publishes as byte
                            // 0x20.
                            charSet[i] = ' ';
                            break;

                        // Tatweel has no slot and aborts the whole conversion; for example, the
                        // message reads "Unsupported symbol - 0x0640".
                        case 'ـ':
                            // ConvertValueToPublishing has no try block, so the caller receives
                            // this exception instead of a hex string. Letters already rewritten in
                            // the local array are discarded with it.
                            throw new System.Exception(string.Format("Unsupported symbol - 0x{0:X4}", (int)charSet[i]));
                    }
                }
                // Lines are rejoined with "\r\n" after every line but the last, so the output has
                // exactly as many lines as the input.
                arrayChars.AddRange(charSet);
                // Example: "a\nb" splits into two lines and comes back as "a\r\nb". A trailing
                // line break produces a last empty line, so a separator is still written after the
                // text before it.
                if (j < lines.Length - 1)
                    arrayChars.AddRange(new char[] { '\r', '\n' });
            }
            // The list is copied into a new string, which ConvertValueToPublishing stores in value
            // before encoding.
            return new String(arrayChars.ToArray());
        }

        #endregion
        
    }
}
