/*
 * xUnit tests for the smart-card library. They build APDUs and check status words, write and parse
 * DER and BER TLV data, and read a CAP file from a zip archive. They also round-trip INI values,
 * check GlobalPlatformTools and the SAM singleton when no reader is present, and open an SCP02
 * secure channel through a subclass that answers Apdu itself. Expected values are computed
 * separately with .NET's DES and TripleDES through the helpers at the end. Files written to the
 * temp or base directory get unique names and are deleted in finally blocks.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using ICSharpCode.SharpZipLib.Zip;
using Lanlara.SAM;
using Lanlara.SmartCard;
using Lanlara.SmartCard.CardReader;
using Lanlara.SmartCard.GlobalPlatform;
using Lanlara.SmartCard.GlobalPlatform.Exceptions;
using Lanlara.SmartCard.Security;
using Lanlara.SmartCard.TLV;
using Xunit;

namespace Lanlara.Tests
{
    public class SmartCardTests
    {
        [Fact]
        public void ApduCommandsAreBuiltAndStatusWordsChecked()
        {
            // SELECT by name: CLA 00, INS A4, P1 04 and P2 00, then Lc 07 for the seven-byte AID
            // and the AID itself, with no trailing Le byte.
            Assert.Equal(new byte[] { 0x00, 0xA4, 0x04, 0x00, 0x07, 0xA0, 0x00, 0x00, 0x00, 0x03, 0x00, 0x00 },
                APDU.Select("A0000000030000"));
            // DELETE wraps the AID in a 4F TLV, and Lc covers that TLV.
            Assert.Equal(new byte[] { 0x80, 0xE4, 0x00, 0x00, 0x07, 0x4F, 0x05, 0xF6, 0x43, 0x49, 0x4E, 0x50 },
                APDU.Delete(new byte[] { 0xF6, 0x43, 0x49, 0x4E, 0x50 }));
            // A four-byte AID throws, while the five-byte AID in the DELETE above is accepted.
            Assert.Throws<ArgumentOutOfRangeException>(() => APDU.Delete(new byte[] { 1, 2, 3, 4 }));
            // READ BINARY at offset 0000 in P1 P2, with 0x10 as Le, the number of bytes to read.
            Assert.Equal(new byte[] { 0x00, 0xB0, 0x00, 0x00, 0x10 }, APDU.ReadBinary(0x10));

            // A status word is split into SW1 SW2 and decoded; 63Cx carries the attempt counter.
            var sw = new StatusWordInfo(StatusWord.FileOrApplicationNotFound);
            // Binary is SW1 then SW2, so 6A82 becomes two bytes in that order.
            Assert.Equal(new byte[] { 0x6A, 0x82 }, sw.Binary);
            Assert.Equal(StatusWordClass.CheckingError, sw.Class);
            // The text joins the enum name, SW2 in hex as the diagnosis, and the full word in hex.
            Assert.Equal("FileOrApplicationNotFound (Diagnosis = 82) (6A82)", sw.ToString());
            // Built from a hex string; 63C3 maps to AttemptCounter whatever the low nibble is, and
            // that nibble, 3, becomes Counter.
            var counter = new StatusWordInfo("63C3");
            Assert.Equal(StatusWord.AttemptCounter, counter.Value);
            Assert.Equal(3, counter.Counter);

            // Only 9000 and the listed words pass; the message comes from the part's string resource.
            APDU.VerifyStatusWord(new byte[] { 0x6A, 0x88 }, "Delete", "6200 6A88");
            // With no command name the message names only the status word.
            var ex = Assert.Throws<APDUStatusWordException>(() => APDU.VerifyStatusWord(new byte[] { 0x6A, 0x82 }));
            Assert.Equal("Unexpected card answer. Status word = 6A82.", ex.Message);
            // With a command name the message also names the command and the card answer.
            ex = Assert.Throws<APDUStatusWordException>(() => APDU.VerifyStatusWord(new byte[] { 0x6A, 0x82 }, "Install"));
            Assert.Equal("Unexpeected card answer. This is not response APDU. Command = Install, card answer = 6A82.", ex.Message);
        }

        [Fact]
        public void TlvStructuresAreWrittenAndParsedByteByByte()
        {
            // 200 bytes is more than 127, so the octet string needs the long length form.
            var data = new byte[200];
            for (int i = 0; i < data.Length; i++) data[i] = (byte)i;
            var seq = new DER_TLV(new DER_TLV(TLVTags.INTEGER, new byte[] { 0x01 }), new DER_TLV(TLVTags.OCTET_STRING, data));
            byte[] der = seq.Write();
            // 3 + (3 + 200) = 206 value bytes: the long form 81 CE for the sequence, 81 C8 for the octet string.
            Assert.Equal(209, der.Length);
            // The first 11 bytes are the sequence header 30 81 CE, INTEGER 02 01 01, the octet
            // string header 04 81 C8, and the data's first two bytes.
            Assert.Equal(new byte[] { 0x30, 0x81, 0xCE, 0x02, 0x01, 0x01, 0x04, 0x81, 0xC8, 0x00, 0x01 }, Sub(der, 0, 11));
            Assert.Equal(new byte[] { 0x05, 0x00 }, DER_TLV.NULL.GetHeader());
            // 300 is 0x012C and needs two length bytes, so the long form is 82 01 2C.
            Assert.Equal(new byte[] { 0x04, 0x82, 0x01, 0x2C }, new DER_TLV(TLVTags.OCTET_STRING, new byte[300]).GetHeader());

            var parsed = new DER_TLV(der);
            Assert.Equal(TLVTags.SEQUENCE, parsed.Tag);
            // Length is the value length, 206, not the encoded total of 209.
            Assert.Equal(206u, parsed.Length);
            Assert.Equal(2, parsed.Sequence.Length);
            Assert.Equal(TLVTags.INTEGER, parsed.Sequence[0].Tag);
            Assert.Equal(new byte[] { 0x01 }, parsed.Sequence[0].Value);
            Assert.Equal(data, parsed.Sequence[1].Value);
            // A NULL or empty child is written as its tag and a zero length, and read back; a context tag keeps its class.
            der = new DER_TLV(new DER_TLV(TLVTags.OBJECT_IDENTIFIER, Hex("2A864886F70D010101")), DER_TLV.NULL,
                new DER_TLV(TLVTags.SEQUENCE, null), new DER_TLV(TLVTags.INTEGER, new byte[] { 0x01 })).Write();
            // 0x12 = 18 value bytes: 11 for the OID TLV, 2 for NULL, 2 for the empty sequence and
            // 3 for the integer.
            Assert.Equal("301206092A864886F70D01010105003000020101", StringConvert.ByteArrayToHexString(der));
            Assert.Equal(4, new DER_TLV(der).Sequence.Length);
            // A primitive TLV with context tag 84 is written back exactly as it was read.
            Assert.Equal(Hex("8401FF"), new DER_TLV(Hex("8401FF")).Write());

            // BER-TLV lookup descends into templates (6F, A5) and reads two-byte tags and long lengths.
            string fci = "6F1A" + "8407A0000000031010" + "A50F" + "500456495341" + "9F3803" + "9F1A02" + "BF0C00"
                + "DF01" + "8181" + new string('0', 0x81 * 2);
            // Tag 84 is a direct child of the 6F template, whose length 0x1A = 26 covers 84, A5
            // and A5's 15 bytes.
            Assert.Equal("A0000000031010", Tlv.GetValue(fci, "84"));
            Assert.Equal("56495341", Tlv.GetValue(fci, "50"));
            // 9F38 is a two-byte tag because the low five bits of 9F are all set; its value is the
            // next 3 bytes, returned as raw hex and not parsed as tags.
            Assert.Equal("9F1A02", Tlv.GetValue(fci, "9F38"));
            // DF01 follows the 6F template at top level; 81 81 means a one-byte long-form length
            // of 129 bytes.
            Assert.Equal(new string('0', 0x81 * 2), Tlv.GetValue(fci, "DF01"));
            // A tag found nowhere yields null.
            Assert.Null(Tlv.GetValue(fci, "5F2D"));
            // Only the tag of the first TLV is returned, here both bytes of 9F38.
            Assert.Equal("9F38", Tlv.ExtractTag("9F3803"));
        }

        [Fact]
        public void CapFile2ReadsTheComponentsOfACapFile()
        {
            byte[] packageAid = { 0xA0, 0x00, 0x00, 0x00, 0x62, 0x03, 0x01 };
            byte[] appletAid = { 0xA0, 0x00, 0x00, 0x00, 0x62, 0x03, 0x01, 0x0C };
            // Header: tag 1, size, DECAFFED, CAP version 2.1, flags, package version 1.0, AID.
            byte[] header = Concat(new byte[] { 0x01, 0x00, 0x11, 0xDE, 0xCA, 0xFF, 0xED, 0x01, 0x02, 0x04, 0x00, 0x01, 0x07 }, packageAid);
            // Applet: tag 3, size, one applet, its AID and install method offset.
            byte[] applet = Concat(new byte[] { 0x03, 0x00, 0x0C, 0x01, 0x08 }, appletAid, new byte[] { 0x00, 0x2A });
            // Each component is its tag, a big-endian two-byte size and that many body bytes; the
            // test only checks that they come back byte for byte.
            byte[] directory = { 0x02, 0x00, 0x02, 0x11, 0x12 };
            byte[] import = { 0x04, 0x00, 0x01, 0x00 };
            byte[] cls = { 0x06, 0x00, 0x02, 0x61, 0x62 };
            byte[] method = { 0x07, 0x00, 0x03, 0x71, 0x72, 0x73 };
            byte[] staticField = { 0x08, 0x00, 0x01, 0x81 };
            byte[] constantPool = { 0x05, 0x00, 0x02, 0x51, 0x52 };
            byte[] refLocation = { 0x09, 0x00, 0x01, 0x91 };
            // The descriptor component is stored in the archive but is not expected in the load
            // data below.
            byte[] descriptor = { 0x0B, 0x00, 0x01, 0xB1 };

            // A GUID in the name keeps runs from sharing files; the two other archives reuse it as
            // a prefix.
            string cap = Path.Combine(Path.GetTempPath(), "lanlara-test-" + Guid.NewGuid().ToString("N") + ".cap");
            string capNoHeader = cap + ".noheader.cap", capBadApplet = cap + ".badapplet.cap";
            try
            {
                // Disposing the stream writes the zip's central directory, which must happen
                // before CapFile2 opens the file.
                using (var zip = new ZipOutputStream(File.Create(cap)))
                {
                    // Stored in the order a converter writes them, under the package path, with the manifest.
                    AddEntry(zip, "META-INF/MANIFEST.MF", new byte[] { 0x4D, 0x3A });
                    AddEntry(zip, "com/lanlara/test/javacard/Header.cap", header);
                    AddEntry(zip, "com/lanlara/test/javacard/Directory.cap", directory);
                    AddEntry(zip, "com/lanlara/test/javacard/Applet.cap", applet);
                    AddEntry(zip, "com/lanlara/test/javacard/Import.cap", import);
                    AddEntry(zip, "com/lanlara/test/javacard/ConstantPool.cap", constantPool);
                    AddEntry(zip, "com/lanlara/test/javacard/Class.cap", cls);
                    AddEntry(zip, "com/lanlara/test/javacard/Method.cap", method);
                    AddEntry(zip, "com/lanlara/test/javacard/StaticField.cap", staticField);
                    AddEntry(zip, "com/lanlara/test/javacard/RefLocation.cap", refLocation);
                    AddEntry(zip, "com/lanlara/test/javacard/Descriptor.cap", descriptor);
                }

                var capFile = new CapFile2();
                capFile.Open(cap);
                // The components GlobalPlatformTools.LoadPacket asks for, in load order (no descriptor).
                Assert.Equal(0, capFile.ReadDataForLoading(new byte[] { 0, 1, 2, 3, 4, 5, 6, 7, 8, 9 }));
                // The expected data is in this order, not the order of the zip entries, so the
                // reader reorders the components.
                byte[] load = Concat(header, directory, import, applet, cls, method, staticField, constantPool, refLocation);
                Assert.Equal(load.Length, capFile.GetDataForLoadingLength());
                Assert.Equal(load, capFile.GetDataForLoading());
                // The packet AID comes with its length byte (7) in front; only those 8 bytes are
                // compared.
                Assert.Equal(Concat(new byte[] { 7 }, packageAid), Sub(capFile.GetPacketAID(), 0, 8));
                Assert.Equal(1, capFile.GetAppletAidAmount());
                // Likewise the applet AID has its length byte 8 in front, so 9 bytes are compared.
                Assert.Equal(Concat(new byte[] { 8 }, appletAid), Sub(capFile.GetAppletAidByIndex(0), 0, 9));
                capFile.Close();

                // A CAP file without a header component cannot be read for loading.
                using (var zip = new ZipOutputStream(File.Create(capNoHeader)))
                    AddEntry(zip, "com/lanlara/test/javacard/Applet.cap", applet);
                var noHeader = new CapFile2();
                noHeader.Open(capNoHeader);
                // The error enum is compared as a short because ReadDataForLoading returns a
                // short.
                Assert.Equal((short)CapFile2.ErrorCodes.UnknownError, noHeader.ReadDataForLoading(new byte[] { 0, 3 }));

                // An applet component that fails its checks is reported, not loaded as a package without applets.
                using (var zip = new ZipOutputStream(File.Create(capBadApplet)))
                {
                    AddEntry(zip, "com/lanlara/test/javacard/Header.cap", header);
                    // With the last byte cut off, the component's size field, 12, claims one byte
                    // more than the body holds.
                    AddEntry(zip, "com/lanlara/test/javacard/Applet.cap", Sub(applet, 0, applet.Length - 1));
                }
                var badApplet = new CapFile2();
                badApplet.Open(capBadApplet);
                Assert.Equal((short)CapFile2.ErrorCodes.WrongAppletComponent, badApplet.ReadDataForLoading(new byte[] { 0, 3 }));
                badApplet.Close();
            }
            finally
            {
                // File.Delete does not throw for a missing file, so cleanup still works if the
                // test stopped before creating all three.
                File.Delete(cap);
                File.Delete(capNoHeader);
                File.Delete(capBadApplet);
            }
        }

        [Fact]
        public void IniFileValuesRoundTrip()
        {
            string name = "lanlara-test-" + Guid.NewGuid().ToString("N") + ".ini";
            // The calls that take a bare name work on this file in the application's base
            // directory, which is why GetStringFullPath and the cleanup use this path.
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
            try
            {
                IniFile.SetString("Reader", "Name", "First", name);
                IniFile.SetString("SAM", "Aid", "A0000000030000", name);
                IniFile.SetString("Reader", "Port", "2", name);
                // Section and key differ only in case, so this overwrites the value written first
                // instead of adding a new key.
                IniFile.SetString("reader", "NAME", "Second", name);

                // The lookup ignores case and returns the value written last.
                Assert.Equal("Second", IniFile.GetString("Reader", "Name", "none", name));
                Assert.Equal("A0000000030000", IniFile.GetStringFullPath("SAM", "Aid", "none", path));
                // A key missing from an existing section gives back the default.
                Assert.Equal("none", IniFile.GetString("SAM", "Port", "none", name));
                // The section lists key=value strings in file order; the key keeps the spelling of
                // the last write, NAME.
                Assert.Equal(new[] { "NAME=Second", "Port=2" }, ToArray(IniFile.GetSection("Reader", name)));
                // A section written in the ANSI code page (1251) reads as GetString reads it.
                File.AppendAllText(path, "[Shop]\r\nName=Лавка\r\n", System.Text.Encoding.GetEncoding(1251));
                Assert.Equal("Лавка", IniFile.GetString("Shop", "Name", "none", name));
                Assert.Equal(new[] { "Name=Лавка" }, ToArray(IniFile.GetSection("Shop", name)));
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void GlobalPlatformToolsReportsThatNoReaderIsPresent()
        {
            System.Collections.Specialized.StringCollection readers;
            // The constructor returns the reader names through the out parameter; the test machine
            // has none.
            var gp = new GlobalPlatformTools(out readers);
            Assert.Empty(readers);
            // Opening a reader that does not exist returns false instead of throwing.
            Assert.False(gp.ReaderOpen("Reader 0"));
            var ex = Assert.Throws<SupportDllCardReaderException>(() => gp.Select("A0000000030000"));
            Assert.Equal("Reader is not open.", ex.Message);
            // Each card operation on an unopened reader throws the same exception type.
            Assert.Throws<SupportDllCardReaderException>(() => gp.IsCardInserted());
            // Card management needs a secure channel first.
            string packetAid;
            System.Collections.Specialized.StringCollection applets;
            // The authentication check comes before any use of the file, so a missing x.cap is
            // never reported.
            Assert.Equal("Authentication Needed",
                Assert.Throws<GlobalPlatformToolsException>(() => gp.LoadPacket("x.cap", "", out packetAid, out applets)).Message);

            // The PC/SC reader class fails in its constructor, not on first use.
            Assert.Equal("Cannot open reader", Assert.Throws<CardReaderException>(() => new PcscCardReader("Reader 0")).Message);
        }

        // A card that answers GlobalPlatformTools in SCP02; its cryptogram is computed with .NET's own TripleDES.
        class Scp02Card : GlobalPlatformTools
        {
            /// <summary>
            /// Four hex digits of sequence counter (0001) followed by the six-byte card challenge,
            /// as INITIALIZE UPDATE returns them.
            /// </summary>
            public const string CardChallenge = "0001A1A2A3A4A5A6";
            /// <summary>
            /// Derives the S-ENC session key from constant 0182 and sequence counter 0001, padded
            /// with zeros to 16 bytes, under the two-key 3DES ENC key with a zero IV.
            /// </summary>
            public static readonly byte[] SessionEnc = Crypt(TripleDES.Create(), Hex(EncKey), CipherMode.CBC, Hex("01820001" + new string('0', 24)));
            public string HostChallenge, ExternalAuthenticate;

            /// <summary>
            /// Every command gets 9000; EXTERNAL AUTHENTICATE (84 82) is recorded, and only
            /// INITIALIZE UPDATE (80 50) gets data back.
            /// </summary>
            public override string Apdu(string command, out string SW)
            {
                SW = "9000";
                if (command.StartsWith("8482")) ExternalAuthenticate = command;
                if (!command.StartsWith("8050")) return "";
                // Skipping 10 hex digits drops CLA, INS, P1, P2 and Lc, leaving the 8-byte host
                // challenge.
                HostChallenge = command.Substring(10);
                // The input is 24 bytes: host challenge, counter and card challenge, then 80
                // padding. The card cryptogram is the last CBC block, bytes 16 to 23.
                byte[] cipher = Crypt(TripleDES.Create(), SessionEnc, CipherMode.CBC, Hex(HostChallenge + CardChallenge + "8000000000000000"));
                // 10 zero bytes of key diversification data, key version 01, SCP identifier 02,
                // then counter, challenge and card cryptogram.
                return new string('0', 20) + "0102" + CardChallenge + StringConvert.ByteArrayToHexString(cipher, 16, 8);
            }
        }

        /// <summary>
        /// Each key is 16 bytes, which TripleDES takes as two-key 3DES.
        /// </summary>
        const string EncKey = "404142434445464748494A4B4C4D4E4F", MacKey = "505152535455565758595A5B5C5D5E5F", KekKey = "606162636465666768696A6B6C6D6E6F";

        [Fact]
        public void GlobalPlatformToolsOpensAnScp02ChannelWithTheSessionKeysAndRetailMacOfDes()
        {
            var gp = new Scp02Card();
            gp.Authenticate("A000000003000000", EncKey, MacKey, KekKey);

            // SCP02 session keys: 3DES-CBC of constant and sequence counter under each master key.
            byte[] sessionMac = Crypt(TripleDES.Create(), Hex(MacKey), CipherMode.CBC, Hex("01010001" + new string('0', 24)));
            // The KEK session key uses constant 0181 in the same scheme.
            byte[] sessionKek = Crypt(TripleDES.Create(), Hex(KekKey), CipherMode.CBC, Hex("01810001" + new string('0', 24)));
            Assert.Equal(StringConvert.ByteArrayToHexString(Scp02Card.SessionEnc), gp.EncSessionKey);
            Assert.Equal(StringConvert.ByteArrayToHexString(sessionMac), gp.MacSessionKey);
            Assert.Equal(StringConvert.ByteArrayToHexString(sessionKek), gp.KekSessionKey);

            // EXTERNAL AUTHENTICATE carries the host cryptogram and the ISO 9797-1 retail MAC (DES-CBC, then K2, K1).
            string hostCryptogram = StringConvert.ByteArrayToHexString(Crypt(TripleDES.Create(), Scp02Card.SessionEnc, CipherMode.CBC,
                Hex(Scp02Card.CardChallenge + gp.HostChallenge + "8000000000000000")), 16, 8);
            // 84 82 00 00 10 plus the 8-byte cryptogram is 13 bytes; 80 00 00 pads them to two DES
            // blocks, chained from a zero ICV under the first half of the MAC session key.
            byte[] chain = Crypt(DES.Create(), Sub(sessionMac, 0, 8), CipherMode.CBC, Hex("8482000010" + hostCryptogram + "800000"));
            // The last chained block, bytes 8 to 15, is decrypted under the key's second half and
            // then encrypted under the first half.
            byte[] mac = Crypt(DES.Create(), Sub(sessionMac, 0, 8), CipherMode.ECB,
                Crypt(DES.Create(), Sub(sessionMac, 8, 8), CipherMode.ECB, Sub(chain, 8, 8), true));
            Assert.Equal("8482000010" + hostCryptogram + StringConvert.ByteArrayToHexString(mac), gp.ExternalAuthenticate);

            // The concatenated keys, 32 bytes, are four blocks enciphered one by one in ECB under
            // the KEK session key.
            Assert.Equal(StringConvert.ByteArrayToHexString(Crypt(TripleDES.Create(), sessionKek, CipherMode.ECB, Hex(EncKey + MacKey))),
                gp.EncryptKekECB(EncKey + MacKey));
            // The input is hex, and the 20-byte digest comes back as uppercase hex.
            Assert.Equal("A9993E364706816ABA3E25717850C26C9CD0D89D", SupportDllCrypto.CalculateHashSHA1("616263"));
        }

        /// <summary>
        /// Padding is None, so data must be a whole number of 8-byte blocks; the zero IV is the
        /// SCP02 initial chaining value; decrypt is used only for the retail MAC step.
        /// </summary>
        static byte[] Crypt(SymmetricAlgorithm algorithm, byte[] key, CipherMode mode, byte[] data, bool decrypt = false)
        {
            algorithm.Mode = mode;
            algorithm.Padding = PaddingMode.None;
            algorithm.Key = key;
            algorithm.IV = new byte[8];
            using (var transform = decrypt ? algorithm.CreateDecryptor() : algorithm.CreateEncryptor())
                return transform.TransformFinalBlock(data, 0, data.Length);
        }

        static byte[] Hex(string hex)
        {
            return StringConvert.HexStringToByteArray(hex);
        }

        [Fact]
        public void SamReportsThatNoReaderIsPresentAndGrantsNoLicence()
        {
            var sam = Sam.Instance;
            sam.Silent = true;
            // The singleton lives until the process ends, when its finalizer would write to a console Mono has closed
            GC.SuppressFinalize(sam);
            string key = "404142434445464748494A4B4C4D4E4F";
            Assert.Empty(sam.ReaderNames);
            // Both Connect overloads return false rather than throwing when the reader is missing.
            Assert.False(sam.Connect("SAM Reader 0", "A0000000030000", key, key, key,
                GlobalPlatformTools.KeyDerivationSchema.None, GlobalPlatformTools.ExtAuthSecurityLevel.C_MAC));
            Assert.False(sam.Connect("SAM Reader 0", Sam.LicenseAppletType.LicAppType_Storage));
            Assert.False(sam.IsCardInserted("SAM Reader 0"));

            // No licence comes back without the card.
            var ex = Assert.Throws<Exception>(() => sam.GetEndEntityLicense());
            Assert.Equal("Getting End-Entity License error!", ex.Message);
            Exception inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            Assert.IsType<SupportDllCardReaderException>(inner);
        }

        /// <summary>
        /// Each entry is opened, written and closed before the next one is put.
        /// </summary>
        static void AddEntry(ZipOutputStream zip, string name, byte[] data)
        {
            zip.PutNextEntry(new ZipEntry(name));
            zip.Write(data, 0, data.Length);
            zip.CloseEntry();
        }

        static byte[] Concat(params byte[][] parts)
        {
            return APDU.Concat(parts);
        }

        /// <summary>
        /// Array.Copy throws if start plus length runs past the end of data.
        /// </summary>
        static byte[] Sub(byte[] data, int start, int length)
        {
            var result = new byte[length];
            Array.Copy(data, start, result, 0, length);
            return result;
        }

        /// <summary>
        /// StringCollection is copied out so that xUnit can compare it with a string array.
        /// </summary>
        static string[] ToArray(System.Collections.Specialized.StringCollection list)
        {
            var result = new string[list.Count];
            list.CopyTo(result, 0);
            return result;
        }
    }
}
