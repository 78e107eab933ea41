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
            Log.Write("queued before start");
            Log.OnApplicationStarted("LogRouteTest", "1.0", folder, 7);
            Log.Write("line after start", Log.LogLevel.System);
            Log.Write("too detailed", Log.LogLevel.Debug + 1);
            Log.OnApplicationStopped();
            string text = File.ReadAllText(Log.LogFileName);
            Assert.Contains("queued before start", text);
            Assert.Contains("line after start", text);
            Assert.DoesNotContain("too detailed", text);
        }
    }
}
