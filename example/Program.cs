using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Landfall.TABS;
using StandIn;
using UnityEngine;

namespace Example
{
    // 宿主的那一部分：加载器载入插件，游戏随后加载内容，部署一局并开战。
    static class Program
    {
        static void Main()
        {
            PluginLoader.LoadPlugins(Assembly.Load("Wraith"));
            // 内容数据库几帧之后才就绪，插件先轮询等待
            Host.Run(1f);
            Host.LoadContent();
            Console.WriteLine("[Host] 内容数据库就绪（插件已等了 1 秒）");
            Host.Run(1f);

            Host.LoadScene();
            new GameObject("Main Camera").AddComponent<Camera>();
            var units = DM.ContentDatabase.Instance().GetAllUnitBlueprints().ToArray();
            var wraith = units.First(b => b.Entity.Name == "无头将领");
            var placed = Host.Place(wraith, Team.Red, Vector3.zero);
            for (int i = 0; i < 3; i++) { Host.Place(units[0], Team.Blue, new Vector3(-3f + 3f * i, 0f, 6f)); }
            Host.Run(1f);
            Console.WriteLine("[Host] 部署：" + placed.name + " 生命 " + placed.data.health + " 体型 " + placed.transform.localScale.x);

            var mode = Host.StartBattle();
            for (float t = 0f; t < 20f && mode.Winner == null; t += Host.Frame) { Host.Step(Host.Frame); }
            Console.WriteLine("[Host] 胜者：" + mode.Winner + "，胜利文本：" + mode.WinText);
            Host.EnterPlacement();
            Host.Run(0.5f);
        }
    }
}
