/*
 * Shared test harness. It loads the plugin into the host once per process and keeps the console
 * output of that load. It gives each test a fresh placement scene with a camera, and it captures
 * console output around any action.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using Landfall.TABS;
using StandIn;
using UnityEngine;
using Wraith;
using Xunit;

// 宿主与插件全进程共用一份，测试逐个执行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Wraith.Tests
{
    // 和游戏一样，每个进程只载入一次插件；内容数据库晚于插件就绪。
    static class Plugin
    {
        static bool loaded;
        public static string LoadLog;
        public static bool RegisteredBeforeContent;

        public static void Load()
        {
            if (loaded) { return; }
            loaded = true;
            LoadLog = Capture(() =>
            {
                PluginLoader.LoadPlugins(typeof(Launcher).Assembly);
                // The host runs 1.5 s before content loads, to record whether the plugin
                // registered too early. RegistrationTests expects RegisteredBeforeContent to be
                // false.
                Host.Run(1.5f);
                RegisteredBeforeContent = WraithContent.Blueprint != null;
                Host.LoadContent();
                Host.Run(1f);
            });
        }

        // 游戏的基础人形，对面摆的都是它
        public static UnitBlueprint Humanoid { get { return DM.ContentDatabase.Instance().GetAllUnitBlueprints().First(); } }

        // 新场景、部署期、相机就位
        public static void FreshScene()
        {
            Load();
            Host.LoadScene();
            new GameObject("Main Camera").AddComponent<Camera>();
            Host.Step(Host.Frame);
        }

        public static string Capture(Action a)
        {
            var old = Console.Out;
            var w = new StringWriter();
            Console.SetOut(w);
            try { a(); }
            finally { Console.SetOut(old); }
            return w.ToString();
        }
    }
}
