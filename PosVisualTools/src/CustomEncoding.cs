/*
 * Resolves an Encoding by code page or name, handing back the one shared ArabicEncoder on a match
 * and otherwise deferring to the framework's lookup.
 */
using System.Text;

namespace PosVisualTools {
    public sealed class CustomEncoding {

        private static ArabicEncoder arabicEncoder = new ArabicEncoder();

        // Disable the default constructor.
        private CustomEncoding(){ }

        public static Encoding GetEncoding(int codepage) {
            Encoding e = null;
            // Only the shared encoder's code page is intercepted; any other value goes to
            // Encoding.GetEncoding.
            if (arabicEncoder.CodePage == codepage) {
                e = arabicEncoder;
            } else {
                e = Encoding.GetEncoding(codepage);
            }
            return e;
        }

        public static Encoding GetEncoding(string name) {
            Encoding e = null;
            // The match uses exact, case-sensitive string equality against EncodingName.
            if (arabicEncoder.EncodingName == name) {
                e = arabicEncoder;
            } else {
                e = Encoding.GetEncoding(name);
            }
            return e;
        }
    }
}
