/*
 * At plugin load, calls WraithDefense.Install, then creates a GameObject that persists across
 * scene loads and carries WraithHost, which performs the deferred registration.
 */
using BepInEx;
using Landfall.TABS;
using UnityEngine;

namespace Wraith
{
    [BepInPlugin(GUID, PluginName, Version)]
    public class Launcher : BaseUnityPlugin
    {
        public const string GUID = "wraith.tabs.mod";
        public const string PluginName = "Wraith";
        public const string Version = "1.12.1";

        void Awake()
        {
            WraithDefense.Install();

            var h = new GameObject(GUID);
            UnityEngine.Object.DontDestroyOnLoad(h);
            h.AddComponent<WraithHost>();
            Logger.LogInfo("[无头将领] 已加载（等待内容数据库）");
        }
    }
}
