// Stand-in for the game: the BepInEx mod loader, as far as it loads a plug-in and gives it a log.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        public string DependencyGUID { get; }
        public BepInDependency(string guid) { DependencyGUID = guid; }
    }

    public sealed class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public PluginInfo Info { get; }
        public ManualLogSource Logger { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = new PluginInfo { Metadata = metadata, Location = GetType().Assembly.Location, Instance = this };
            Logger = new ManualLogSource(metadata?.Name ?? GetType().Name);
        }
    }

    /// <summary>Loads the plug-ins of an assembly file: each on the loader's own object, kept across scenes.</summary>
    public static class Chainloader
    {
        public static BaseUnityPlugin[] Load(string path)
        {
            var assembly = Assembly.LoadFrom(Path.GetFullPath(path));
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plug-ins are added in the order GetTypes gives and BepInDependency is never read
            // here, unlike BepInEx, which sorts plug-ins by their dependencies and skips one whose
            // dependency is missing.
            return assembly.GetTypes().Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && t.IsDefined(typeof(BepInPlugin)))
                .Select(t => (BaseUnityPlugin)manager.AddComponent(t)).ToArray();
        }
    }
}

namespace BepInEx.Logging
{
    public sealed class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string name) { SourceName = name; }
        void Log(string level, object data) => Debug.Write($"[{level,-7}:{SourceName}] {data}");
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}
