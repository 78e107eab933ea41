/*
 * Loads assemblies from a raw byte image or from a file read fully into memory, caches each one
 * under the caller's name, and returns a named manifest resource stream from it. Because it
 * derives from MarshalByRefObject, an instance can live in another AppDomain and be called through
 * a proxy, so the loading happens in whichever domain the object was created in. Any failure gives
 * a null stream.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;


namespace Lanlara.Xml
{
  public class AssemblyLoaderHelper: MarshalByRefObject
  {
    /// <summary>
    /// Keyed by the name the caller passes, not by the assembly's identity; the ContainsKey checks
    /// before Add keep a key from being added twice.
    /// </summary>
    private readonly Dictionary<string, Assembly> assemblies = new Dictionary<string, Assembly>();

    public Stream LoadResource(string asmName, byte[] data, string resName)
    {
      Assembly asm = null;
      try
      {
        // A cached name wins even when new data is passed, and data is used only for a name not
        // seen yet; a null name or a bad image lands in the empty catch and yields null.
        if (assemblies.ContainsKey(asmName))
          asm = assemblies[asmName];
        else
          if (data != null)
          {
            asm = AppDomain.CurrentDomain.Load(data);
            assemblies.Add(asmName, asm);
          }
      }
      catch { }

      if (asm != null)
        return asm.GetManifestResourceStream(resName);
      else
        return null;
    }

    public Stream LoadResource(string asmName, string folderName, string resName)
    {
      Assembly asm = null;
      try
      {
        if (assemblies.ContainsKey(asmName))
          asm = assemblies[asmName];
        else
          if (folderName != null)
          {
            string fileName;
            if (!string.IsNullOrEmpty(folderName))
              fileName = Path.GetDirectoryName(folderName) + @"\" + Path.GetFileName(asmName);
            else
            {
              // With an empty folder, the file is looked for beside the executing assembly first.
              // If it is not there, asmName is used as given, which then resolves against the
              // current directory.
              fileName = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + @"\" + Path.GetFileName(asmName);
              if (!File.Exists(fileName))
                fileName = asmName;
            }

            if (!string.IsNullOrEmpty(fileName))
              using (BinaryReader reader = new BinaryReader(File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.Read)))
              {
                // Reading the whole file and loading from the bytes lets the using block close the
                // file at once, so the loaded assembly holds no handle on it.
                byte[] data = reader.ReadBytes((Int32)reader.BaseStream.Length);
                asm = AppDomain.CurrentDomain.Load(data);
                assemblies.Add(asmName, asm);
              }
          }
      }
      catch { }

      if (asm != null)
        return asm.GetManifestResourceStream(resName);
      else
        return null;
    }

    public bool IsAssemblyLoaded(string asmName)
    {
      return assemblies.ContainsKey(asmName);
    }

    public void Clear()
    {
      assemblies.Clear();
    }
  }

}
