/*
 * Runs one scripted match: plug-ins are attached before any content exists, and the content
 * database loads only after a second of frames. The scene is then loaded and both sides are
 * placed, and the battle is stepped frame by frame until it is settled, after which the game
 * returns to placement.
 */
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
            // 对面一排排散开的基础人形，够每个技能都出手
            for (int i = 0; i < 12; i++) { Host.Place(units[0], Team.Blue, new Vector3(-15f + 10f * (i % 4), 0f, 10f + 10f * (i / 4))); }
            Host.Run(1f);
            Console.WriteLine("[Host] 部署：" + placed.name + " 生命 " + placed.data.health + " 体型 " + placed.transform.localScale.x);

            var mode = Host.StartBattle();
            // 打到敌人全灭后再等 1 秒，最多 30 秒
            float cleared = 0f;
            for (float t = 0f; t < 30f && cleared < 1f; t += Host.Frame)
            {
                Host.Step(Host.Frame);
                // Only Team is tested here, so dead Blue units still hold the loop open until
                // their objects are destroyed.
                bool left = UnityEngine.Object.FindObjectsOfType<Unit>().Any(u => u.Team == Team.Blue);
                cleared = left ? 0f : cleared + Host.Frame;
            }
            Console.WriteLine("[Host] 胜者：" + mode.Winner + "，胜利文本：" + mode.WinText);
            Host.EnterPlacement();
            Host.Run(0.5f);
        }
    }
}
