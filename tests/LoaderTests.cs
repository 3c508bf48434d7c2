/*
 * Checks the one-time plugin load. The log reports every defence patch group applied, and each of
 * the 19 hooked methods lists the plugin's Harmony id among its patch owners. The hidden hosts
 * that outlive scene loads keep dressing new units and noticing battle. The test ends back in
 * placement, so the shared static state carries no battle into the next test.
 */
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using StandIn;
using UnityEngine;
using Xunit;

namespace Wraith.Tests
{
    public class LoaderTests
    {
        [Fact]
        public void PluginLoadsPatchesAndKeepsItsHostsAcrossScenes()
        {
            // Load runs only once per process, so LoadLog holds the output of whichever test
            // triggered it first.
            Plugin.Load();
            Assert.Contains("防御补丁 19 组生效，失败 0 组", Plugin.LoadLog);
            Assert.Contains("[Info   :Wraith] [无头将领] 已加载", Plugin.LoadLog);

            var obj = typeof(UnityEngine.Object);
            // Nineteen entries, one per group counted in the log. The two Die overloads, the Dead
            // getter and setter, and the three Object destroy forms are each a separate patch.
            var members = new System.Reflection.MethodBase[]
            {
                AccessTools.Method(typeof(Unit), "DestroyUnit"),
                AccessTools.Method(typeof(HealthHandler), "Die", new[] { typeof(Unit) }),
                AccessTools.Method(typeof(HealthHandler), "Die", new[] { typeof(bool) }),
                AccessTools.Method(typeof(HealthHandler), "TakeDamage"),
                AccessTools.PropertySetter(typeof(DataHandler), "Dead"),
                AccessTools.PropertyGetter(typeof(DataHandler), "Dead"),
                AccessTools.Method(obj, "Destroy", new[] { obj }),
                AccessTools.Method(obj, "Destroy", new[] { obj, typeof(float) }),
                AccessTools.Method(obj, "DestroyImmediate", new[] { obj }),
                AccessTools.Method(typeof(UnitAPI), "SetIsDead"),
                AccessTools.Method(typeof(TeamSystem), "TriggerUnitDeathAction"),
                AccessTools.Method(typeof(UnitCreatorGameMode), "OnUnitDied"),
                AccessTools.PropertySetter(typeof(Collider), "enabled"),
                AccessTools.PropertySetter(typeof(Renderer), "enabled"),
                AccessTools.PropertySetter(typeof(Rigidbody), "isKinematic"),
                AccessTools.PropertySetter(typeof(Rigidbody), "detectCollisions"),
                AccessTools.PropertySetter(typeof(Rigidbody), "useGravity"),
                AccessTools.Method(typeof(BaseGameMode), "DecideWinner"),
                AccessTools.Method(typeof(BaseGameMode), "OnWinnerDecided"),
            };
            foreach (var m in members)
            {
                Assert.Contains(WraithDefense.HarmonyId, Harmony.GetPatchInfo(m).Owners);
            }

            // 换场景后两个常驻宿主仍在刷新：新摆的单位被挂上外观，开战被读到
            Plugin.FreshScene();
            // HideAndDontSave keeps the host's GameObject through Host.LoadScene, so the same host
            // still runs in the new scene.
            Assert.Contains(Resources.FindObjectsOfTypeAll<DefenseHost>(), h => h.gameObject.hideFlags == HideFlags.HideAndDontSave);
            var unit = Host.Place(WraithContent.Blueprint, Team.Red, Vector3.zero);
            Host.Run(0.5f);
            Assert.NotNull(unit.GetComponent<WraithBody>());
            Host.StartBattle();
            Host.Step(Host.Frame);
            Assert.True(WraithDefense.Active);
            Host.EnterPlacement();
            Host.Step(Host.Frame);
        }
    }
}
