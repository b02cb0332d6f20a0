// The host's part: what BepInEx and the game do to load the plugin and the world, and to unload them.
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace VelraVia.Example
{
    public static class Host
    {
        public static GameObject Manager;

        /// <summary>Loads the plugin as BepInEx does, beside the other plugins given, then the game's scene.</summary>
        public static Plugin Start(string configPath, params string[] otherPlugins)
        {
            Paths.ConfigPath = configPath;
            Chainloader.PluginInfos.Clear();
            Chainloader.PluginInfos[Plugin.Guid] = new PluginInfo();
            foreach (string guid in otherPlugins) Chainloader.PluginInfos[guid] = new PluginInfo();
            Manager = new GameObject("BepInEx_Manager");
            var plugin = Manager.AddComponent<Plugin>();
            GameScene.Build();
            return plugin;
        }

        /// <summary>Unloads the plugin and the world.</summary>
        public static void Stop()
        {
            Object.Destroy(Manager);
            Engine.Clear();
        }
    }
}
