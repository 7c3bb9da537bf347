using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Valdano.Utility.Log;

namespace Valdano.Utility.Plugins
{
    /// <summary>
    /// Finds plug-in assemblies: the DLLs in a folder whose assembly carries a given attribute.
    /// </summary>
    public static class TalriTroPluginManager
    {
        /// <summary>
        /// Returns the full paths of the DLLs in folder whose assembly carries the attribute type.
        /// Each file is only inspected, in the reflection-only context, so no code of it runs and
        /// loading the plug-ins stays with the caller. A file that is no assembly is skipped.
        /// </summary>
        public static IEnumerable<string> FindPlugins(Type attribute, string folder)
        {
            List<string> plugins = new List<string>();
            // The attribute's arguments may name types of assemblies beside the plug-in.
            ResolveEventHandler resolve = delegate(object sender, ResolveEventArgs args)
            {
                return ReflectionOnlyLoad(args.Name, folder);
            };
            AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve += resolve;
            try
            {
                foreach (string file in Directory.GetFiles(folder, "*.dll"))
                {
                    try
                    {
                        Assembly assembly = Assembly.ReflectionOnlyLoadFrom(file);
                        foreach (CustomAttributeData data in CustomAttributeData.GetCustomAttributes(assembly))
                        {
                            if (data.Constructor.DeclaringType.AssemblyQualifiedName == attribute.AssemblyQualifiedName)
                            {
                                plugins.Add(Path.GetFullPath(file));
                                break;
                            }
                        }
                    }
                    catch (BadImageFormatException)
                    {
                        // A native library or other file that is not an assembly.
                    }
                    catch (Exception ex)
                    {
                        Logging.Add(string.Format("TalriTroPluginManager.FindPlugins: {0}: {1}", file, ex.Message), MessageLevel.Warning);
                    }
                }
            }
            finally
            {
                AppDomain.CurrentDomain.ReflectionOnlyAssemblyResolve -= resolve;
            }
            return plugins;
        }

        private static Assembly ReflectionOnlyLoad(string name, string folder)
        {
            try
            {
                return Assembly.ReflectionOnlyLoad(name);
            }
            catch (FileNotFoundException)
            {
                string file = Path.Combine(folder, new AssemblyName(name).Name + ".dll");
                return File.Exists(file) ? Assembly.ReflectionOnlyLoadFrom(file) : null;
            }
        }
    }
}
