/*
 * Times the four battle skills and the victory text on the plugin's unit. Begin places our unit,
 * starts battle and records unscaled time. RunTo then steps single frames until a given number of
 * unscaled seconds has passed, so each check sits at a known moment after the first battle frame,
 * when every skill fires once. Enemies are placed after 1 s, so that first volley has nothing to
 * hit, except in the erase test, which places them before battle. Scene objects are matched by
 * exact name through Named.
 */
using System.Linq;
using Landfall.Modding;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using StandIn;
using UnityEngine;
using Xunit;

namespace Wraith.Tests
{
    public class SkillTests
    {
        /// <summary>
        /// xUnit builds a new SkillTests instance for each test, so these fields start empty every
        /// time and are set by Begin.
        /// </summary>
        Unit ours;
        BaseGameMode mode;
        float started;

        static Unit Enemy(float x, float z) { return Host.Place(Plugin.Humanoid, Team.Blue, new Vector3(x, 0f, z)); }

        static Transform[] Named(string name) { return Object.FindObjectsOfType<Transform>().Where(t => t.name == name).ToArray(); }

        // 部署片刻后开战，开战第一帧四个技能同时出手
        void Begin()
        {
            Plugin.FreshScene();
            ours = Host.Place(WraithContent.Blueprint, Team.Red, Vector3.zero);
            Host.Run(0.5f);
            mode = Host.StartBattle();
            Host.Step(Host.Frame);
            // Unscaled time keeps RunTo and the measured moments valid while the time-stop test
            // lowers Time.timeScale.
            started = Time.unscaledTime;
        }

        void RunTo(float t) { while (Time.unscaledTime - started < t) { Host.Step(Host.Frame); } }

        [Fact]
        public void SkySlamLandsOnNearestEnemyAndKillsWithinEightMetres()
        {
            Begin();
            RunTo(1f);
            Assert.Equal(0f, ours.transform.position.y, 3);
            // near is 5 m from us, close 7 m from near, and far 25 m from near. The slam lands on
            // near, the nearest enemy, and its 8 m reach takes close but not far.
            var near = Enemy(5f, 0f);
            var close = Enemy(5f, 7f);
            var far = Enemy(30f, 0f);
            var d = close.data;
            RunTo(5.9f);
            float now = 0f, takeoff = -1f, peak = -1f;
            // Loops until near is destroyed or 7.2 s have passed. takeoff is the first frame above
            // ground, and peak is the first frame above 8.99 m.
            while (near != null && now < 7.2f)
            {
                Host.Step(Host.Frame);
                now = Time.unscaledTime - started;
                float y = ours.transform.position.y;
                if (takeoff < 0f && y > 0.001f) { takeoff = now; }
                if (peak < 0f && y > 8.99f) { peak = now; }
            }
            // Expected curve: takeoff 6 to 6.05 s after start, about 0.5 s to climb 9 m, then 0.36
            // to 0.42 s down before near is gone.
            Assert.InRange(takeoff, 6f, 6.05f);
            Assert.InRange(peak - takeoff, 0.5f, 0.56f);
            Assert.InRange(now - peak, 0.36f, 0.42f);
            Assert.True(near == null && close == null);
            Assert.Equal(0f, d.health);
            Assert.True(d.Dead && d.unit.dead);
            Assert.NotNull(far);
            Assert.Equal(5f, ours.transform.position.x, 3);
            Assert.Equal(0f, ours.transform.position.y, 3);
            // Exactly one stomp effect exists, with ground material and explosion damage off, so
            // the deaths come from the skill rather than the effect.
            var stomp = Assert.Single(Named("WraithStomp_E_ExplosionSamuraiGiantStomp"));
            Assert.False(stomp.GetComponent<ApplyMapGroundMaterial>().enabled);
            Assert.Equal(0f, stomp.GetComponent<Explosion>().damage);
        }

        [Fact]
        public void MaimCutsOnePartOfFiveEnemiesAndHoldsThemDown()
        {
            Begin();
            RunTo(1f);
            // Seven enemies 20 m apart along x at z 40, from -60 to 60. The maim at about 5 s must
            // pick five of them.
            var enemies = Enumerable.Range(0, 7).Select(i => Enemy(20f * i - 60f, 40f)).ToArray();
            RunTo(5.05f);
            var maimed = enemies.Where(e => e.GetComponent<WeaponHandler>().attackSpeedMultiplier == 0f).ToArray();
            Assert.Equal(5, maimed.Length);
            foreach (var e in maimed)
            {
                Assert.Contains(e.GetComponentsInChildren<Renderer>(true), r => !r.enabled);
                // The locks are undone by hand here. One frame later all of them are back at zero
                // or off, which shows they are applied again every frame.
                e.GetComponent<WeaponHandler>().attackSpeedMultiplier = 1f;
                e.data.ragdollControl = 1f;
                e.data.input.hasControl = true;
            }
            var severed = Named("WraithSevered");
            Assert.Equal(5, severed.Length);
            // Each cut-off part is unparented and moving. There is one slash effect per maimed
            // enemy and two trails per slash.
            Assert.All(severed, s => Assert.True(s.GetComponent<Rigidbody>().velocity.sqrMagnitude > 0f && s.parent == null));
            Assert.Equal(5, Named("WraithSlash_E_Shogun_Slash").Length);
            Assert.Equal(10, Named("WraithSlashTrail").Length);
            Host.Step(Host.Frame);
            Assert.All(maimed, e =>
            {
                Assert.Equal(0f, e.GetComponent<WeaponHandler>().attackSpeedMultiplier);
                Assert.Equal(0f, e.data.ragdollControl);
                Assert.Equal(0f, e.data.muscleControl);
                Assert.False(e.data.input.hasControl);
            });
            // Trails are gone by 5.9 s and severed parts by 8.1 s.
            RunTo(5.9f);
            Assert.Empty(Named("WraithSlashTrail"));
            RunTo(8.1f);
            Assert.Empty(Named("WraithSevered"));
        }

        [Fact]
        public void SummonCallsThreeUnprotectedGeneralsForEightSeconds()
        {
            Begin();
            // Summons already exist on the first battle frame. Each is a Red unit of the same
            // blueprint, 2 to 4 m from the origin horizontally, with one Enrage effect each.
            var summons = Object.FindObjectsOfType<WraithSummon>().Select(s => s.GetComponent<Unit>()).ToArray();
            Assert.Equal(3, summons.Length);
            foreach (var s in summons)
            {
                Assert.Equal(Team.Red, s.Team);
                Assert.Equal("无头将领", s.unitBlueprint.Entity.Name);
                var p = s.transform.position;
                Assert.InRange(Mathf.Sqrt(p.x * p.x + p.z * p.z), 2f, 4f);
            }
            var fx = Named("WraithFx_E_Enrage");
            Assert.Equal(3, fx.Length);
            Assert.All(fx, f => Assert.True(f.GetComponent<UnitEffectBase>().ShouldSkipDeadTests && f.GetComponent<UnitEffectBase>().EffectsDone == 1));

            // A summon is not protected: DestroyUnit removes it within half a second and forces no
            // win. The other two last past 7.9 s and are gone by 8.1 s.
            summons[0].DestroyUnit();
            Host.Run(0.5f);
            Assert.True(summons[0] == null);
            Assert.Null(mode.Winner);
            RunTo(7.9f);
            Assert.True(summons[1] != null && summons[2] != null);
            RunTo(8.1f);
            Assert.True(summons[1] == null && summons[2] == null);
        }

        [Fact]
        public void EraseRemovesTwoToFourEnemiesWithExplosions()
        {
            Plugin.FreshScene();
            ours = Host.Place(WraithContent.Blueprint, Team.Red, Vector3.zero);
            // Eight enemies 20 m apart are placed before battle, so the erase on the first battle
            // frame can reach them. Each removed enemy leaves one bomb-drop effect.
            var enemies = Enumerable.Range(0, 8).Select(i => Enemy(20f * i - 80f, 40f)).ToArray();
            Host.Run(0.5f);
            Host.StartBattle();
            Host.Step(Host.Frame);
            int gone = enemies.Count(e => e == null);
            Assert.InRange(gone, 2, 4);
            Assert.Equal(gone, Named("WraithBoom_E_ExplosionBombDrop").Length);
        }

        [Fact]
        public void TimeStopChasesNearestEnemyLevelAtEightMetresPerSecond()
        {
            Begin();
            RunTo(1f);
            Enemy(20f, 0f);
            Enemy(-40f, 0f);
            // At time scale 0.05 the scene barely moves, yet our unit covers about 8 m in 1 s (8
            // m/s × 1 s, allowed 7.8 to 8.3), level, toward the nearer enemy at x 20 rather than
            // -40. The scale is reset before asserting.
            Time.timeScale = 0.05f;
            Host.Run(1f);
            Time.timeScale = 1f;
            Assert.InRange(ours.transform.position.x, 7.8f, 8.3f);
            Assert.Equal(0f, ours.transform.position.y, 3);
            Assert.Equal(0f, ours.transform.position.z, 3);
        }

        [Fact]
        public void VictoryComesWithRainbowTextOnlyAfterEnemiesWereSeen()
        {
            Begin();
            RunTo(1f);
            // No win at 1 s: while no enemy has been seen, an empty field does not count as
            // victory.
            Assert.Null(mode.Winner);
            var enemy = Enemy(40f, 40f);
            RunTo(1.5f);
            // The enemy was seen by 1.5 s and is then destroyed, so by 2 s Red wins with
            // WraithVictory.Text.
            enemy.DestroyUnit();
            RunTo(2f);
            Assert.Equal(Team.Red, mode.Winner);
            Assert.Equal(WraithVictory.Text, mode.WinText);
            Assert.StartsWith("<color=#FF0000>H</color>", mode.WinText);
        }

        [Fact]
        public void RainbowTextColoursEachCharacterAndWraps()
        {
            var tags = Rainbow.RainbowText("HAHAHAH", 0).Split("</color>", System.StringSplitOptions.RemoveEmptyEntries);
            // Splitting on the closing tag leaves one colour-prefixed character per element. With
            // offset 0, character 0 is red and character 6 is #00BFFF; with offset 6, character 0
            // takes #00BFFF.
            Assert.Equal(7, tags.Length);
            Assert.Equal("<color=#FF0000>H", tags[0]);
            Assert.Equal("<color=#FFEB04>H", tags[2]);
            Assert.Equal("<color=#00FF00>H", tags[4]);
            Assert.Equal("<color=#00FFFF>A", tags[5]);
            Assert.Equal("<color=#00BFFF>H", tags[6]);
            // 偏移让色相循环：第 2 个字符回到红色
            Assert.StartsWith("<color=#00BFFF>H</color><color=#FF0000>A", Rainbow.RainbowText("HAHAHAH", 6));
        }

        [Fact]
        public void PlacementRestoresMaimedUnitsRemovesSummonsAndReadiesSkills()
        {
            Begin();
            RunTo(1f);
            var enemies = Enumerable.Range(0, 6).Select(i => Enemy(20f * i - 60f, 40f)).ToArray();
            RunTo(5.05f);
            // Maimed enemies are those still present with ragdollControl at 0.
            var maimed = enemies.Where(e => e != null && e.data.ragdollControl == 0f).ToArray();
            Assert.NotEmpty(maimed);
            var summons = Object.FindObjectsOfType<WraithSummon>();

            // Two frames into placement, the summons are removed and the maimed enemies are fully
            // restored, with every renderer back on.
            Host.EnterPlacement();
            Host.Step(Host.Frame);
            Host.Step(Host.Frame);
            Assert.All(summons, s => Assert.True(s == null));
            Assert.All(maimed.Where(e => e != null), e =>
            {
                Assert.All(e.GetComponentsInChildren<Renderer>(true), r => Assert.True(r.enabled, "renderer " + r.name));
                Assert.Equal(1f, e.GetComponent<WeaponHandler>().attackSpeedMultiplier);
                Assert.Equal(1f, e.data.ragdollControl);
                Assert.Equal(1f, e.data.muscleControl);
                Assert.True(e.data.input.hasControl, "control");
            });

            // 强制胜利留下的文本在部署期被清掉
            WraithDefense.ForceWinHard("x");
            // The next battle must summon three fresh generals and rewrite a Blue decision to
            // 6767, not keep x.
            Host.Step(Host.Frame);
            mode = Host.StartBattle();
            Host.Step(Host.Frame);
            Assert.Equal(3, Object.FindObjectsOfType<WraithSummon>().Length);
            mode.DecideWinner(Team.Blue, "b");
            Assert.Equal("6767", mode.WinText);
        }

        [Fact]
        public void EffectLookupTakesSdicThenResourcesThenLoadedRootsAndAlwaysDrawsSlash()
        {
            Plugin.FreshScene();
            var db = DM.ContentDatabase.Instance().LandfallContentDatabase;
            // Scene objects with the same names as the prefabs are created first. The Assert.Same
            // checks therefore show that SDic and Resources are searched before loaded root
            // objects.
            new GameObject("E_ExplosionTreeGiant");
            new GameObject("E_ColdSnap");
            Assert.Same(db.Prefabs["effects"].First(g => g.name == "E_ExplosionTreeGiant"), WraithFxLib.Prefab("E_ExplosionTreeGiant"));
            Assert.Same(Resources.Load<GameObject>("Effects/E_ColdSnap"), WraithFxLib.Prefab("E_ColdSnap"));
            // E_Pharaoh is absent from Resources, so it has to come from a loaded root object.
            var pharaoh = WraithFxLib.Prefab("E_Pharaoh");
            Assert.True(pharaoh != null && pharaoh.transform.parent == null);
            Assert.Null(Resources.Load<GameObject>("Effects/E_Pharaoh"));

            // An unknown effect name still yields a slash of two fading trails, and both are gone
            // within 0.9 s.
            WraithFxLib.SlashAny(new[] { "E_Nowhere" }, Vector3.zero, 1f);
            var trails = Named("WraithSlashTrail");
            Assert.Equal(2, trails.Length);
            Assert.All(trails, t => Assert.NotNull(t.GetComponent<WraithSlashFade>()));
            Host.Run(0.9f);
            Assert.Empty(Named("WraithSlashTrail"));
        }
    }
}
