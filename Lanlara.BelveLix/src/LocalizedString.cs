/*
 * Holds one block of text tagged with a language and returns its characters in display order.
 * Blocks tagged Arabic come back reversed, with every digit moved to the front in its original
 * order; other blocks come back as stored. Characters are added one at a time, and U+0640 is
 * dropped as it arrives.
 */
using System;
using System.Collections.Generic;

namespace Lanlara.BelveLix
{
    /// <summary>
    /// Helper
    /// </summary>
    class LocalizedString
    {
        public enum LocalizedLanguage
        {
            Arabic,
            English,
            Unknown
        }

        private LocalizedLanguage localizedLanguage = LocalizedLanguage.Unknown;
        private List<Char> charList = new List<char>();

        public LocalizedString(LocalizedLanguage language)
        {
            this.localizedLanguage = language;
        }

        public LocalizedLanguage Language
        {
            get { return this.localizedLanguage; }
            set { this.localizedLanguage = value; }
        }

        public int Length
        {
            get { return this.charList.Count; }
        }

        public char[] GetChars()
        {
            if (this.localizedLanguage==LocalizedLanguage.Arabic)
            {
                List<char> list = new List<char>();
                // Walking backward and appending non-digits reverses them, while inserting digits
                // at 0 keeps their order: "a1b2" gives "12ba".
                for (int i = this.charList.Count - 1; i >= 0; i--)
                {
                    char ch = charList[i];
                    if (Char.IsDigit(ch)) list.Insert(0, ch); else list.Add(ch);
                }
                return list.ToArray();
            }
            else
            {
                return this.charList.ToArray();
            }
        }

        public void AddChar(char ch)
        {
            // Skipped characters are never stored, so Length does not count them.
            if (ch != '\u0640') this.charList.Add(ch);
        }

        public void AddString(string str)
        {
            Char[] chars = str.ToCharArray();
            foreach (Char ch in chars)
            {
                AddChar(ch);
            }
        }
    }
}
