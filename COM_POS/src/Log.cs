/*
 * Writes diagnostic text to the console and to a log file beside the executing assembly, named
 * like it but with the extension .log. Exceptions are always passed on, in red on the console and,
 * on Windows NT, also to the debugger output. Text sent with a sender is written only when that
 * sender's runtime type was registered through Debug first. The file is opened once, on the first
 * write. If opening it fails, nothing more reaches the file or the console.
 */
using System;
using System.IO;
using System.Text;
using System.Reflection;
using System.Runtime.InteropServices;

namespace COM_POS
{
	public class Log
	{
        #region Logging

        static TextWriter file = null;
        static bool init = false;

        static Type[] debugTypes = new Type[0];

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern void OutputDebugString(string message);

        public static void Debug(Type type)
        {
            // The type is added only once, and the match is on the exact type, so a class derived
            // from a registered type is not matched.
            if (Array.IndexOf(debugTypes, type) < 0)
            {
                Array.Resize(ref debugTypes, debugTypes.Length + 1);
                debugTypes[debugTypes.Length - 1] = type;
            }
        }

        public static void Write(Exception e)
        {
            // kernel32 exists on Windows only; elsewhere the debugger output is left out.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                OutputDebugString(e.Message + "\r\n" + e.StackTrace);
            }
            // Saves the current colour so it can be put back after the red exception text.
            ConsoleColor consoleColor = Console.ForegroundColor;
            Console.ForegroundColor = ConsoleColor.Red;
            Write(e.Message + "\r\n" + e.StackTrace);
            Console.ForegroundColor = consoleColor;
        }

        public static void Write(object sender, string text)
        {
            bool bDebug = false;

            // ищем отладку для конкретного типа данных
            bDebug = Array.IndexOf(debugTypes, sender.GetType()) >= 0;

            if (bDebug)
            {
                Write(text);
            }
        }

        private static void Write(string text)
        {
            if (!init)
            {
                // Set before trying to open, so a failed open is never retried and every later
                // write is skipped.
                init = true;
                try
                {
                    // Append keeps earlier runs' lines, and FileShare.Read lets other programs
                    // read the log while it is open.
                    file = new StreamWriter(
                        new FileStream(
                        Path.ChangeExtension(Assembly.GetExecutingAssembly().Location, ".log"),
                        FileMode.Append, FileAccess.Write, FileShare.Read), Encoding.Default);
                }
                catch { }
            }

            if (file != null)
            {
                try
                {
                    DateTime now = DateTime.Now;
                    // The stamp has no year: 7 March 14:05:09 gives "03.07 14:05:09 ".
                    string str = String.Format("{0:d2}.{1:d2} {2:d2}:{3:d2}:{4:d2} ", now.Month, now.Day, now.Hour, now.Minute, now.Second);
                    Console.WriteLine(str + text);
                    file.WriteLine(str + text);
                    // Flushing after each line puts the text on disk even if the process ends
                    // abruptly.
                    file.Flush();
                }
                catch { }
            }
        }

        #endregion
    }
}
