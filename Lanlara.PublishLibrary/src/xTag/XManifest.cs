/*
 * Keeps one process-wide registry of 16-bit tag codes and their names, held in both directions in
 * two maps, plus a text log that Save writes to the manifest file and Load reads back. Each new
 * name adds a line holding the encoded code in four characters, a dot, and the name. FilesCache
 * adds lines starting with "=", which Load skips. All state is static and shared, and Load
 * replaces data with the file text, so lines appended before Load are lost from what Save later
 * writes.
 */
using System;
using System.Text;
using Lanlara.Xml;
using System.IO;

namespace xTag
{
    class XManifest
    {
        class S2N : System.Collections.Specialized.NameObjectCollectionBase
        {
            public S2N() { }
            /// <summary>
            /// The lookup scans every key. A missing name yields 0, which GetNext reads as
            /// unregistered, so 0 never works as a code.
            /// </summary>
            internal short this[string index]
            {
                get
                {
                    string[] aKeys = BaseGetAllKeys();
                    if (aKeys == null || aKeys.Length < 1) return 0;
                    for (int i = 0; i < aKeys.Length; i++)
                    {
                        string key = aKeys[i];
                        if (key != null && key == index) return (short)BaseGet(index);
                    }
                    return 0;
                }
                set
                {
                    string[] aKeys = BaseGetAllKeys();
                    if (aKeys != null && aKeys.Length > 0)
                    {
                        for (int i = 0; i < aKeys.Length; i++)
                        {
                            string key = aKeys[i];
                            if (key != null && key == index)
                            {
                                BaseSet(index, value);
                                return;
                            }
                        }
                    }
                    BaseSet(index, value);
                }
            }
        }

        class N2S : System.Collections.Specialized.NameObjectCollectionBase
        {
            public N2S() { }
            /// <summary>
            /// Keys are the code's decimal text. A missing code yields "", which GetName replaces
            /// with a fallback.
            /// </summary>
            internal string this[short index]
            {
                get
                {
                    string indexKey = index.ToString();
                    string[] aKeys = BaseGetAllKeys();
                    if (aKeys == null || aKeys.Length < 1) return "";
                    for (int i = 0; i < aKeys.Length; i++)
                    {
                        string key = aKeys[i];
                        if (key != null && key == indexKey) return (string)BaseGet(indexKey);
                    }
                    return "";
                }
                set
                {
                    string indexKey = index.ToString();
                    string[] aKeys = BaseGetAllKeys();
                    if (aKeys != null && aKeys.Length > 0)
                    {
                        for (int i = 0; i < aKeys.Length; i++)
                        {
                            string key = aKeys[i];
                            if (key != null && key == indexKey)
                            {
                                BaseSet(indexKey, value);
                                return;
                            }
                        }
                    }
                    BaseSet(indexKey, value);
                }
            }
        }

        /// <summary>
        /// Holds the last code handed out automatically.
        /// </summary>
        private static short id = 0;

        private static readonly S2N mapS2N = new S2N();
        private static readonly N2S mapN2S = new N2S();

        private static string data = "";
        private static string fileName = "XManifest.txt";

        internal static short GetNext(string name)
        {
            // An already registered name keeps its code, so repeated calls add no log line.
            if (mapS2N[name] != 0) return mapS2N[name];
            id++;
            // Without checked arithmetic, 32767 + 1 wraps to -32768 and counting goes on through
            // the negatives, so the throw comes only after 65535 codes.
            if (id == 0) throw new NotSupportedException("Identificators is overflow \"" + name + "\"");
            mapS2N[name] = id;
            mapN2S[id] = name;
            // The high byte is written first, matching how Load rebuilds the code.
            data += Text.Byte2Str((byte)((id >> 8) & 0xff));
            data += Text.Byte2Str((byte)((id & 0xff)));
            data += "." + name + "\r\n";
            return id;
        }

        /// <summary>
        /// Registers a code chosen by the caller and does not advance id.
        /// </summary>
        internal static short GetNext(string name, short tagId)
        {
            if (mapS2N[name] != 0) return mapS2N[name];
            mapS2N[name] = tagId;
            mapN2S[tagId] = name;
            data += Text.Byte2Str((byte)((tagId >> 8) & 0xff));
            data += Text.Byte2Str((byte)((tagId & 0xff)));
            data += "." + name + "\r\n";
            return tagId;
        }

        internal static string GetName(short tagId) 
        {
            string name = mapN2S[tagId];
            // The fallback is "Node_" followed by the two bytes of the code, high byte first.
            if (name == "") name = "Node_" + Text.Bytes2Str(new byte[] { (byte)((tagId>>8)&0xff), (byte)(tagId & 0xff) });
            return name;
        }

        public static string FilesCache
        {
            set { data += "=" + value + "\r\n"; }
        }

        internal static void Save() 
        {
			// Writes with Encoding.Default, the same encoding Load reads with.
			if (File.Exists(fileName)) File.Delete(fileName);
			using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.Default))
			{
				sw.Write(data);
			}
        }

        /// <summary>
        /// Replaces data with the file contents and adds the listed names to the maps. id is
        /// advanced to the latest loaded code, so numbering continues after it.
        /// </summary>
        internal static void Load()
        {
            if (File.Exists(fileName))
            {
                data = "";
                using (StreamReader sr = new StreamReader(fileName, Encoding.Default))
                {
                    data = sr.ReadToEnd();
                }
                if (data != "")
                {
                    string buf = data;
                    while (buf != "")
                    {
                        string line = "";
                        int i = buf.IndexOf("\r\n");
                        // Blank lines are skipped.
                        if (i == 0) buf = buf.Substring(2);
                        else if (i < 0) { line = buf;buf = ""; }
                        else
                        {
                            line = buf.Substring(0, i);
                            buf = buf.Substring(i + 2);
                        }
                        if (!line.StartsWith("=")) 
                        {
                            i = line.IndexOf(".");
                            // The dot must follow exactly four characters, with at least one name
                            // character after it.
                            if (i == 4 && line.Length>5)
                            {
                                byte[] b = Text.Str2Bytes(line.Substring(0, 4));
                                if (b != null && b.Length == 2)
                                {
                                    line = line.Substring(5);
                                    // A high byte of 0x80 or more makes the code negative as a
                                    // short.
                                    short id = b[0];
                                    id <<= 8;
                                    id += b[1];
                                    // The local id hides the static field, hence the
                                    // class-qualified name below. Code 0 is skipped.
                                    if (id != 0)
                                    {
                                        mapS2N[line] = id;
                                        mapN2S[id] = line;
                                        // Comparing as ushort ranks negative codes above positive
                                        // ones, so a loaded 0xFFFE beats 0x0005 and later codes
                                        // continue from the highest one.
                                        if ((ushort)id > (ushort)XManifest.id) XManifest.id = id;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Changes the file that both Save and Load use.
        /// </summary>
        public static string ManifestName
        {
            get { return fileName; }
            set { fileName = value; }
        }
 
        public static string Data { get { return data; } }
    }
}
