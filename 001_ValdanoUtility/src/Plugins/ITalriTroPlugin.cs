/*
 * Contract for a plugin: Load and Unload calls with matching events, two loaded-state flags, its
 * assembly and a Guid.
 */
using System;
using System.Reflection;

namespace Valdano.Utility.Plugins {
    public interface ITalriTroPlugin {
        event EventHandler PluginLoaded;
        event EventHandler PluginUnloaded;

        void Load();
        void Unload();

        Boolean IsLoaded { get; }
        Boolean AssemblyLoaded { get; }
        Assembly PluginAssembly { get; }
        Guid PluginGuid { get; }
    }
}
