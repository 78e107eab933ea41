using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Lanlara.UpdateHelper
{
    /// <summary>
    /// Started by Lanlara.Update.Update with /parentexecname:"program" /updatecmdargs:"args" and one /path:"file" for
    /// each update (or rollback) file: puts each file into the program's folder, in place of the program's own file
    /// of that name (matched ignoring case), then starts the program again with the given arguments.
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            string parentExec = null;
            string commandArgs = "";
            var paths = new List<string>();
            foreach (var arg in args)
            {
                if (arg.StartsWith("/parentexecname:")) parentExec = arg.Substring(16).Trim('"');
                else if (arg.StartsWith("/updatecmdargs:")) commandArgs = arg.Substring(15).Trim('"');
                else if (arg.StartsWith("/path:")) paths.Add(arg.Substring(6).Trim('"'));
            }
            if (parentExec == null) return 1;

            var folder = Path.GetDirectoryName(parentExec);
            foreach (var path in paths)
            {
                // The program's own file of that name, whatever its case (the database store upper-cases names)
                var name = Path.GetFileName(path);
                var target = Array.Find(Directory.GetFiles(folder), f => string.Equals(Path.GetFileName(f), name, StringComparison.OrdinalIgnoreCase))
                    ?? Path.Combine(folder, name);
                // The program may still hold its files while it closes
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        File.Copy(path, target, true);
                        break;
                    }
                    catch (IOException)
                    {
                        if (attempt == 60) return 2;
                        Thread.Sleep(500);
                    }
                }
            }
            Process.Start(parentExec, commandArgs);
            return 0;
        }
    }
}
