/*
 * Serves manifest resources of other assemblies. It answers first from a snapshot of assemblies
 * already loaded in the current domain, and otherwise through an AssemblyLoaderHelper. The helper
 * is created either locally or inside a new AppDomain; in the second case, the assemblies it loads
 * are released together when Unload unloads that domain. The snapshot is taken once in the
 * constructor, so assemblies loaded into the current domain later are not in it. After Unload the
 * helper reference is null, so the instance can serve no further lookups.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;

namespace Lanlara.Xml
{
  [Serializable]
  public class AssemblyResourceLoader
  {
    // Загрузка ресурсов из других сборок в отдельном AppDomain.
    // Необходимо для реализации возможности выгрузки сборок и освобождения ресурсов (файлов),
    // которые были загружены для постоения динамических сборок
    private AppDomain asmDomain;
    private AssemblyLoaderHelper asmLoader;
    private readonly Dictionary<string, Assembly> currentDomainAssemblies = new Dictionary<string, Assembly>();
    
    
    public AssemblyResourceLoader(bool useAnotherDomain)
    {
      if (useAnotherDomain)
      {
        // Создаем служебный AppDomain
        asmDomain = AppDomain.CreateDomain("CMDomainForAssemblies");
        // Creates the helper inside the new domain by type name, from this same assembly, and gets
        // back a proxy; the string must match the helper's full type name.
        asmLoader = (AssemblyLoaderHelper)asmDomain.CreateInstanceAndUnwrap(Assembly.GetExecutingAssembly().FullName, "Lanlara.Xml.AssemblyLoaderHelper");
      }
      else
        asmLoader = new AssemblyLoaderHelper();

      LoadAssembliesFromCurrentDomain();
    }

    public void Unload()
    {
      currentDomainAssemblies.Clear();
      asmLoader.Clear();
      asmLoader = null;

      // Unloading the domain drops every assembly the helper loaded there; with a local helper,
      // only its cache is emptied.
      if (asmDomain != null)
      {
        // Уничтожаем служебный AppDomain
        AppDomain.Unload(asmDomain);
        asmDomain = null;
      }
    }

    public bool IsAssemblyLoaded(string asmName)
    {
      return asmLoader.IsAssemblyLoaded(asmName) ||
             currentDomainAssemblies.ContainsKey(asmName);
    }

    private void LoadAssembliesFromCurrentDomain()
    {
      Assembly[] allAssemblies = AppDomain.CurrentDomain.GetAssemblies();

      string asmName;

      foreach (Assembly asm in allAssemblies)
      {
        asmName = null;

        try
        {
          // Keys are file names, so an assembly loaded from a byte image, whose Location is empty,
          // gets no entry. If reading Location throws, as it does for dynamic assemblies, the
          // simple name plus ".dll" is used instead.
          if (!string.IsNullOrEmpty(asm.Location))
            asmName = Path.GetFileName(asm.Location);
        }
        catch
        {
          asmName = asm.GetName().Name + ".dll";
        }

        if (!string.IsNullOrEmpty(asmName))
          if (!asmLoader.IsAssemblyLoaded(asmName))
          {
            // Remove before Add lets a later assembly with the same file name replace an earlier
            // one instead of throwing.
            currentDomainAssemblies.Remove(asmName);
            currentDomainAssemblies.Add(asmName, asm);
          }
      }
    }

    public Stream LoadAssemblyResource(string asmName, string resourceName, byte[] data)
    {
      // The snapshot is checked before the helper, so an assembly already in the current domain is
      // never loaded again from data or from a file.
      if (currentDomainAssemblies.ContainsKey(asmName))
        return currentDomainAssemblies[asmName].GetManifestResourceStream(resourceName);
      else
        return asmLoader.LoadResource(asmName, data, resourceName);
    }

    public Stream LoadAssemblyResource(string asmName, string folderName, string resourceName)
    {
      if (currentDomainAssemblies.ContainsKey(asmName))
        return currentDomainAssemblies[asmName].GetManifestResourceStream(resourceName);
      else
        return asmLoader.LoadResource(asmName, folderName, resourceName);
    }
  }

}
