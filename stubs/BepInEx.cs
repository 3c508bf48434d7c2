// Stand-in for the BepInEx plug-in loader: the plug-in attribute, the plug-in base class with its
// logger, and the loader's part that adds each plug-in to one persistent object.
using System;
using System.Reflection;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = new Version(Version);
        }

        public string GUID { get; private set; }
        public string Name { get; private set; }
        public Version Version { get; private set; }
    }

    public class ManualLogSource
    {
        readonly string sourceName;
        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }
        public void LogInfo(object data) { Console.WriteLine("[Info   :" + sourceName + "] " + data); }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info != null ? info.Name : GetType().Name);
        }

        protected ManualLogSource Logger { get; private set; }
    }

    // 加载器：程序集里每个带 BepInPlugin 的类型都挂到同一个常驻物体上
    public static class PluginLoader
    {
        public static GameObject LoadPlugins(Assembly assembly)
        {
            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            // Plug-ins are added in the order GetTypes returns, with no sorting by dependency,
            // unlike the BepInEx chainloader.
            foreach (var type in assembly.GetTypes())
            {
                var info = type.GetCustomAttribute<BepInPlugin>();
                if (info == null) { continue; }
                Console.WriteLine("[Info   :   BepInEx] Loading [" + info.Name + " " + info.Version + "]");
                manager.AddComponent(type);
            }
            return manager;
        }
    }
}
