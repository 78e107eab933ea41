/*
 * Tests that the static Log class routes lines into its log file. Each test starts logging in a
 * fresh temporary folder, writes, stops logging and then reads the whole file named by
 * Log.LogFileName. The tests check that lines written before the start are kept, that lines past
 * the level given at start are dropped, how format strings with missing or stray placeholders come
 * out, and which bytes a binary dump shows.
 */
using System;
using System.IO;
using Lanlara.LogRoute;
using Xunit;

namespace Lanlara.Tests
{
    public class LogRouteTests
    {
        [Fact]
        public void LineReachesLogFileOnceLoggingIsStarted()
        {
            string folder = Path.Combine(Path.GetTempPath(), "logroute_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // This line is written before OnApplicationStarted, yet it is expected in the file, so
            // lines are held until logging starts.
            Log.Write("queued before start");
            Log.OnApplicationStarted("LogRouteTest", "1.0", folder, 7);
            Log.Write("line after start", Log.LogLevel.System);
            // A level one past Debug is expected to be filtered out under the level passed at
            // start.
            Log.Write("too detailed", Log.LogLevel.Debug + 1);
            Log.OnApplicationStopped();
            string text = File.ReadAllText(Log.LogFileName);
            Assert.Contains("queued before start", text);
            Assert.Contains("line after start", text);
            Assert.DoesNotContain("too detailed", text);
        }

        /// <summary>
        /// Runs write between a start in a fresh folder and a stop, and returns the text of the log
        /// file that results.
        /// </summary>
        private static string LogOf(Action write)
        {
            string folder = Path.Combine(Path.GetTempPath(), "logroute_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Log.OnApplicationStarted("LogRouteTest", "1.0", folder, 7);
            write();
            Log.OnApplicationStopped();
            return File.ReadAllText(Log.LogFileName);
        }

        [Fact]
        public void TextWithASinglePercentIsLoggedWhole()
        {
            Assert.Contains("Loaded 50% of records", LogOf(() => Log.Write("Loaded 50% of records")));
        }

        [Fact]
        public void MessageWithMorePlaceholdersThanParametersIsLoggedAsItsText()
        {
            string text = LogOf(() =>
            {
                // The text has two placeholders but only one parameter: the raw text must be
                // logged, and the logger must still take the next line.
                Log.Write("Copied {0} of {1} files", new[] { "3" });
                Log.Write("line after it", Log.LogLevel.System);
            });
            Assert.Contains("Copied {0} of {1} files", text);
            Assert.Contains("line after it", text);
        }

        [Fact]
        public void BinaryDumpTakesDataSizeBytesFromTheOffset()
        {
            byte[] data = new byte[40];
            // Byte i holds 0x41 + i, so the dump of offset 10, length 20 covers 0x4B to 0x5E, and
            // its last four bytes, 26 to 29, are 0x5B to 0x5E.
            for (int i = 0; i < data.Length; i++) data[i] = (byte)('A' + i);
            string text = LogOf(() => Log.Write(data, 10, 20, Log.LogLevel.System));
            // bytes 10..29: K..^, the 17th to 20th on the second row of the dump
            Assert.Contains("5B 5C 5D 5E", text);
        }
    }
}
