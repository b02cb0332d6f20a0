// Stands in for BepInEx's Chainloader: the plugins that are loaded.
using System.Collections.Generic;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        /// <summary>Loaded plugins by GUID. stand-in only: filled by the host.</summary>
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    }
}
