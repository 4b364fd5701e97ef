/*
 * Builds an assembly-resolve handler that loads localization assemblies from resources embedded in
 * the executing assembly. Only names starting with "LocResources" are handled; others return null
 * so that other resolution can continue. The resource name is
 * namespaceName.Resources.[culture.]name.dll, and the culture is tried with hyphens and then with
 * underscores. For example, pt-PT is tried as pt-PT and then as pt_PT. The found resource is read
 * into memory and loaded with Assembly.Load.
 */
namespace Evvirel
{
    using Microsoft.Win32;
    using System;
    using System.IO;
    using System.Linq;
    using System.Reflection;
    using System.Security.Principal;

    public static class ResolveEmbeddedLocAssembly
    {
        public static ResolveEventHandler GetEventHandler(string namespaceName)
        {
            return delegate (object sender, ResolveEventArgs args) {
                string name = new AssemblyName(args.Name).Name;
                if (!name.StartsWith("LocResources"))
                {
                    return null;
                }
                Assembly executingAssembly = Assembly.GetExecutingAssembly();
                string cultureName = new AssemblyName(args.Name).CultureName;
                string[] manifestResourceNames = executingAssembly.GetManifestResourceNames();
                string resourceName = null;
                // With no culture, the handler looks for the neutral resource and does not check
                // whether it exists first.
                if (string.IsNullOrEmpty(cultureName))
                {
                    resourceName = $"{namespaceName}.Resources.{name}.dll";
                }
                else
                {
                    resourceName = $"{namespaceName}.Resources.{cultureName}.{name}.dll";
                    if (!manifestResourceNames.Contains<string>(resourceName))
                    {
                        // Manifest resource names may use underscores in culture folders, so the
                        // hyphenated name is retried in that form; if neither exists, the handler
                        // returns null.
                        cultureName = cultureName.Replace('-', '_');
                        resourceName = $"{namespaceName}.Resources.{cultureName}.{name}.dll";
                        if (!manifestResourceNames.Contains<string>(resourceName))
                        {
                            return null;
                        }
                    }
                }
                // Loads the assembly from raw bytes, so the loaded assembly has no file location.
                using (Stream stream = executingAssembly.GetManifestResourceStream(resourceName))
                {
                    byte[] rawAssembly = new byte[stream.Length];
                    stream.Read(rawAssembly, 0, rawAssembly.Length);
                    return Assembly.Load(rawAssembly);
                }
            };
        }
    }
}
