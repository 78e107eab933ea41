/*
 * Parses and builds 120-character key blocks: an 8-character ASCII header followed by 112 hex
 * characters that decode to 56 bytes. The constructor checks the header, and it can verify and
 * decrypt the payload with a key-encryption key. It then reads the mode of use, version and key
 * bytes into readonly fields. ToString reverses this, either as a plain block or, given a hex key,
 * encrypted and signed. The static hex helpers do the conversions for both directions and for
 * POSPinpad.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace COM_POS
{
    public class GiskeBlock
    {
        /// <summary>
        /// Each value matches a two-character code at header positions 5-6, from K0 and P0 through
        /// 00 to 60.
        /// </summary>
        public enum KeyUsage
        {
            Key_Encryption,
            Pin_Encryption,
            Mac_Algorithm1_56bits,
            Mac_Algorithm1_112bits,
            Mac_Algorithm2_112bits,
            Mac_Algorithm3_112bits,
            Mac_Algorithm4_112bits,
            Mac_Algorithm5_56bits,
            Mac_Algorithm5_112bits
        };

        /// <summary>
        /// Taken from the ASCII letter in payload byte 0: N, E, D, G or V.
        /// </summary>
        public enum ModeOfUse
        {
            NoSpecialRestrictions,
            EncryptOnly,
            DecryptOnly,
            MacGenerate,
            MacVerification
        };

        public readonly KeyUsage Usage = KeyUsage.Key_Encryption;
        public readonly ModeOfUse Mode = ModeOfUse.NoSpecialRestrictions;
        public readonly int Version = 0;
        /// <summary>
        /// Raw key bytes copied from the payload; the length checks allow only 8, 16 or 24 bytes.
        /// </summary>
        public readonly byte[] Key = new byte[0];
        /// <summary>
        /// Set when header character 7 is 'T'; a 'T' block cannot carry an 8-byte key.
        /// </summary>
        public readonly bool TDes = false;

        //
        // Constructor
        //
        // @param text
        // @param keyForEncryption
        //
        public GiskeBlock(string text, string keyForEncryption)
        {
            Log.Write(this, "Parsing GISKE block..." + 
                (keyForEncryption.Length > 0 ? "+" : ""));

            try
            {
                // 8 header characters plus 112 hex characters, which ToBytes turns into 56 payload
                // bytes.
                if (text.Length != 120) { throw new Exception("Invalid text length."); }

                string head = text.Substring(0, 8);

                byte[] bhead = Encoding.ASCII.GetBytes(head);

                // Payload byte layout: 0 mode letter, 1-16 filler, 17-18 version digits, 19 a
                // letter, 20-23 key length digits, 24-47 key, 48-55 signature area.
                byte[] bdata = ToBytes(text.Substring(8));

                // Header character 0 is not checked; ToString writes 'A' there.
                if (head.Substring(1, 4) != "0120") { throw new Exception("Invalid header (start)."); }

                if (head[7] != 'T' &&
                    head[7] != 'D') { throw new Exception("Invalid header (key encryption)."); }

                if (head[7] == 'T') { this.TDes = true; }

                // For example, header "A0120P0T" gives "P0", so Pin_Encryption, and TDes is set
                // from the 'T'.
                head = head.Substring(5, 2);
                if (head == "K0") { this.Usage = KeyUsage.Key_Encryption; }
                else if (head == "P0") { this.Usage = KeyUsage.Pin_Encryption; }
                else if (head == "00") { this.Usage = KeyUsage.Mac_Algorithm1_56bits; }
                else if (head == "10") { this.Usage = KeyUsage.Mac_Algorithm1_112bits; }
                else if (head == "20") { this.Usage = KeyUsage.Mac_Algorithm2_112bits; }
                else if (head == "30") { this.Usage = KeyUsage.Mac_Algorithm3_112bits; }
                else if (head == "40") { this.Usage = KeyUsage.Mac_Algorithm4_112bits; }
                else if (head == "50") { this.Usage = KeyUsage.Mac_Algorithm5_56bits; }
                else if (head == "60") { this.Usage = KeyUsage.Mac_Algorithm5_112bits; }
                else { throw new Exception("Invalid header (key usage)."); }

                // With no key, the payload is taken as plaintext and no signature is checked.
                if (keyForEncryption != null && keyForEncryption.Length > 0)
                {
                    Log.Write(this, "Parsing key for decryption...");
                    // 16 or 32 hex characters are a raw 8- or 16-byte key; 120 characters are
                    // another block that holds the key.
                    if (keyForEncryption.Length != 16 &&
                        keyForEncryption.Length != 32 &&
                        keyForEncryption.Length != 120) { throw new Exception("Key for encryption error."); }

                    byte[] KEY = new byte[0];
                    if (keyForEncryption.Length == 16 ||
                        keyForEncryption.Length == 32)
                    {
                        KEY = ToBytes(keyForEncryption);
                    }
                    else if (keyForEncryption.Length == 120)
                    {
                        // The wrapping block is parsed without a key, so it must be stored in
                        // plain form.
                        GiskeBlock encryptionKeyBlock = new GiskeBlock(keyForEncryption, "");
                        if (encryptionKeyBlock.Mode != ModeOfUse.DecryptOnly) { throw new Exception("Mode of use for key for encryption is not DecryptOnly."); }
                        if (encryptionKeyBlock.Usage != KeyUsage.Key_Encryption) { throw new Exception("Key Usage for key for encryption is not Key_Encryption."); }
                        KEY = encryptionKeyBlock.Key;
                    }
                    else { throw new Exception("Invalid key for decryption."); }
                    
                    // Two variants of the same key are derived: XOR with 0x45 for decryption and
                    // XOR with 0x4d for the signature. The copy keeps them apart.
                    byte[] macKey = new byte[KEY.Length];
                    Array.Copy(KEY, macKey, KEY.Length);
                    int i = 0;
                    for (; i < KEY.Length; i++)
                    {
                        KEY[i] ^= 0x45;
                        macKey[i] ^= 0x4d;
                    }

                    // The signature covers the 48 encrypted bytes; the last 8 payload bytes hold
                    // the expected value.
                    byte[] signedData = new byte[bdata.Length - 8];
                    Array.Copy(bdata, 0, signedData, 0, bdata.Length - 8);

                    string checkSign = ToHex(DesCalc.Calc(CipherMode.CBC, bhead, macKey, signedData, true));

                    // Only the last 8 bytes (16 hex characters) of the DesCalc output are compared
                    // with the stored 8 bytes.
                    if (checkSign.Substring(checkSign.Length - 16) != ToHex(bdata, bdata.Length - 8, 8))
                    {
                        throw new Exception("Signature error.");
                    }
                
                    // All 56 bytes are decrypted, but only bytes 0-47 are read afterwards.
                    bdata = DesCalc.Calc(CipherMode.CBC, bhead, KEY, bdata, false);
                }

                string usageMode = Encoding.ASCII.GetString(bdata, 0, 1);
                switch (usageMode)
                {
                    case "N": this.Mode = ModeOfUse.NoSpecialRestrictions; break;
                    case "E": this.Mode = ModeOfUse.EncryptOnly; break;
                    case "D": this.Mode = ModeOfUse.DecryptOnly; break;
                    case "G": this.Mode = ModeOfUse.MacGenerate; break;
                    case "V": this.Mode = ModeOfUse.MacVerification; break;
                    default: throw new Exception("Invalid mode of use.");
                }

                // int.Parse throws on non-digit characters, and the catch below logs and rethrows
                // that exception.
                this.Version = int.Parse(Encoding.ASCII.GetString(bdata, 17, 2));
                // The stored length counts hex characters, so 16, 32 or 48 become 8, 16 or 24 key
                // bytes after halving.
                int keyDataLength = int.Parse(Encoding.ASCII.GetString(bdata, 20, 4));
                if (keyDataLength != 16 && keyDataLength != 32 && keyDataLength != 48)
                {
                    throw new Exception("Invalid key len.");
                }
                keyDataLength /= 2;
                // A 'T' header with an 8-byte key is rejected, while a 'D' header accepts any
                // allowed length.
                if (keyDataLength == 8 && this.TDes) { throw new Exception("Invalid key for triple des."); }

                this.Key = new byte[keyDataLength];
                Array.Copy(bdata, 24, this.Key, 0, keyDataLength);
            }
            catch (Exception err) 
            {
                Log.Write(err);
                // Logged here, then rethrown so that callers such as POSPinpad see the failure and
                // turn it into a return code.
                throw err; 
            }
        }

        //
        // Convert to string
        //
        // @return
        //
        public override string ToString()
        {
            return ToString(string.Empty);
        }

        /// <summary>
        /// Builds the payload in the same byte layout the constructor reads. An empty key returns
        /// the plain form; a hex key returns the encrypted and signed form.
        /// </summary>
        public string ToString(string keyForEncryption)
        {
            string head = "A0120";
            switch (this.Usage)
            {
                case KeyUsage.Key_Encryption:  head += "K0"; break;
                case KeyUsage.Pin_Encryption:  head += "P0"; break;
                case KeyUsage.Mac_Algorithm1_56bits:  head += "00"; break;
                case KeyUsage.Mac_Algorithm1_112bits: head += "10"; break;
                case KeyUsage.Mac_Algorithm2_112bits: head += "20"; break;
                case KeyUsage.Mac_Algorithm3_112bits: head += "30"; break;
                case KeyUsage.Mac_Algorithm4_112bits: head += "40"; break;
                case KeyUsage.Mac_Algorithm5_56bits: head += "50"; break;
                case KeyUsage.Mac_Algorithm5_112bits: head += "60"; break;
            }

            // 'D' marks an 8-byte key; 16 and 24 bytes get 'T'.
            if (this.Key.Length == 8) { head += "D"; } else { head += "T"; }

            string data = string.Empty;

            switch (this.Mode)
            {
                case ModeOfUse.NoSpecialRestrictions: data += ToHex("N"); break;
                case ModeOfUse.EncryptOnly: data += ToHex("E"); break;
                case ModeOfUse.DecryptOnly: data += ToHex("D"); break;
                case ModeOfUse.MacGenerate: data += ToHex("G"); break;
                case ModeOfUse.MacVerification: data += ToHex("V"); break;
                default: throw new Exception("Ошибка параметра ModeOfUse.");
            }

            string keyData = ToHex(this.Key);

            // Each field is the hex of its ASCII text. Version 7 becomes "07", which is hex
            // "3037".
            data += ToHex("0000000000000000");
            data += ToHex(string.Format("{0:D2}", this.Version));
            data += ToHex("N");
            // A 16-byte key gives 32 hex characters, so the field is "0032", which the constructor
            // halves back to 16 bytes.
            data += ToHex(string.Format("{0:D4}", keyData.Length));
            // The key field always takes 48 hex characters; shorter keys are padded with 'F'.
            data += keyData.PadRight(48, 'F');

            string Result = head + data;

            // 8 + 96 characters are padded with '0' to 120, filling the 8-byte signature area with
            // zeros in the plain form.
            Result = Result.PadRight(120, '0');

            // Here keyForEncryption is a hex key. A nested 120-character block is not unwrapped as
            // it is in the constructor.
            if (keyForEncryption.Length > 0)
            {
                byte[] bhead = Encoding.ASCII.GetBytes(head);

                byte[] key = new byte[keyForEncryption.Length / 2];
                byte[] macKey = new byte[keyForEncryption.Length / 2];

                for (int i = 0; i < key.Length; i++)
                {
                    key[i] = (byte)(Convert.ToByte(keyForEncryption.Substring(i * 2, 2), 16) ^ 0x45);
                    macKey[i] = (byte)(Convert.ToByte(keyForEncryption.Substring(i * 2, 2), 16) ^ 0x4d);
                }

                byte[] dat = ToBytes(data);

                // The 48-byte payload is encrypted with the 0x45 variant, then the ciphertext is
                // run again with the 0x4d variant. The constructor computes its signature the same
                // way.
                byte[] e0 = DesCalc.Calc(CipherMode.CBC, bhead, key, dat, true);
                byte[] e1 = DesCalc.Calc(CipherMode.CBC, bhead, macKey, e0, true);

                // 8 header + 96 ciphertext characters, followed by the last 8 bytes of e1 as 16
                // hex characters, makes 120.
                Result = head + ToHex(e0);

                for (int i = e1.Length - 8; i < e1.Length; i++)
                {
                    Result += string.Format("{0:X2}", e1[i]);
                }
            }

            return Result;
        }

        /// <summary>
        /// Converts the string's bytes in the system default encoding; for the ASCII letters and
        /// digits used here, that is one byte per character.
        /// </summary>
        public static string ToHex(string text)
        {
            return ToHex(Encoding.Default.GetBytes(text));
        }

        public static string ToHex(byte[] data, int start, int count)
        {
            string Result = string.Empty;

            for (int i = start; i < start + count; i++)
            {
                Result += string.Format("{0:X2}", data[i]);
            }

            return Result;
        }

        public static string ToHex(byte[] data)
        {
            return ToHex(data, 0, data.Length);
        }

        /// <summary>
        /// Reads two hex characters per byte; an odd last character is ignored, and non-hex
        /// characters make Convert.ToByte throw.
        /// </summary>
        public static byte[] ToBytes(string text)
        {
            byte[] Result = new byte[text.Length / 2];

            for (int i = 0; i < Result.Length; i++)
            {
                Result[i] = Convert.ToByte(text.Substring(i * 2, 2), 16);
            }

            return Result;
        }
    }
}
