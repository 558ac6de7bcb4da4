// Stand-in for BepInEx 6 (IL2CPP), the plug-in loader: the plug-in attribute, BasePlugin and Paths.
using System;
using System.IO;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public static class Paths
    {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }
}

namespace BepInEx.Unity.IL2CPP
{
    /// <summary>
    /// As the loader does, the constructor names the log source and the config file after the
    /// type's BepInPlugin attribute.
    /// </summary>
    public abstract class BasePlugin
    {
        protected BasePlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plug-in has no BepInPlugin attribute");
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"), false);
        }

        public ManualLogSource Log { get; }
        public ConfigFile Config { get; }
        public abstract void Load();
        public T AddComponent<T>() where T : UnityEngine.MonoBehaviour => UnityEngine.Engine.Create<T>();
    }
}
