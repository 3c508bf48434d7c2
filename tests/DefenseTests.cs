/*
 * Exercises the defence layer around the plugin's own unit. Outside battle every hooked call
 * behaves normally. In battle the unit cannot be damaged, killed or destroyed, its body stays
 * visible and physical, nearby projectiles are flung away, and any winner is rewritten to
 * Team.Red. Each test builds a fresh scene through Plugin.FreshScene, places the plugin blueprint
 * at the origin for Team.Red and drives the shared host frame by frame. WraithDefense.Active and
 * Bypass are static and shared, which is why tests run one at a time and the Bypass test resets
 * its flag in a finally block.
 */
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using StandIn;
using UnityEngine;
using Xunit;

namespace Wraith.Tests
{
    public class DefenseTests
    {
        /// <summary>
        /// Places the base humanoid for Team.Blue at z 20, ahead of our unit at the origin, so x
        /// alone spaces several enemies apart, for example 0 and 5.
        /// </summary>
        static Unit Enemy(float x) { return Host.Place(Plugin.Humanoid, Team.Blue, new Vector3(x, 0f, 20f)); }

        // 开战并等到首次扫描完成、空场的天降践踏落回原地，且上一次强制胜利的 2 秒已过
        static Unit Battle(out BaseGameMode mode)
        {
            Plugin.FreshScene();
            var ours = Host.Place(WraithContent.Blueprint, Team.Red, Vector3.zero);
            mode = Host.StartBattle();
            // 2.1 s is just past the 2 s window, so a blocked destroy in the caller is free to
            // force a new win.
            Host.Run(2.1f);
            return ours;
        }

        [Fact]
        public void BattleSwitchesDefenceOnAndPlacementLetsTheUnitGo()
        {
            Plugin.FreshScene();
            var ours = Host.Place(WraithContent.Blueprint, Team.Red, Vector3.zero);
            // Half a second lets the periodic hosts find and dress the unit, so Capture below
            // records only the lines of the mode switch itself.
            Host.Run(0.5f);
            // The switch is noticed on the next frame, not inside StartBattle, so the frame step
            // has to sit inside the capture.
            Assert.Contains("[无头将领] 战斗开始", Plugin.Capture(() => { Host.StartBattle(); Host.Step(Host.Frame); }));
            Assert.True(WraithDefense.Active);
            Assert.Contains("[无头将领] 回到部署", Plugin.Capture(() => { Host.EnterPlacement(); Host.Step(Host.Frame); }));
            Assert.False(WraithDefense.Active);

            // Back in placement the renderer lock is off, so the disable sticks, and DestroyUnit
            // goes through once Unity finishes destruction at the end of the frame.
            var torso = ours.data.torso.GetComponent<Renderer>();
            torso.enabled = false;
            Assert.False(torso.enabled);
            ours.DestroyUnit();
            Host.Step(Host.Frame);
            Assert.True(ours == null);
        }

        [Fact]
        public void PlacementLetsEveryPatchedCallThrough()
        {
            Plugin.FreshScene();
            var ours = Host.Place(WraithContent.Blueprint, Team.Red, Vector3.zero);
            var mode = Host.StartBattle();
            // A battle is started and then left, so the test shows placement switches the patches
            // off, not merely that they were never on.
            Host.EnterPlacement();
            Host.Run(0.5f);
            var d = ours.data;
            d.health = 10f;
            // TakeDamage passes through here: 10 minus 3 leaves 7.
            d.healthHandler.TakeDamage(3f, Vector3.up, null, DamageType.Default);
            Assert.Equal(7f, d.health);
            var rb = d.torso.GetComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.detectCollisions = false;
            rb.useGravity = false;
            d.torso.GetComponent<Collider>().enabled = false;
            Assert.True(rb.isKinematic && !rb.detectCollisions && !rb.useGravity && !d.torso.GetComponent<Collider>().enabled);
            // Outside battle, DecideWinner keeps the caller's team and text.
            mode.DecideWinner(Team.Blue, "b");
            Assert.Equal(Team.Blue, mode.Winner);
            Assert.Equal("b", mode.WinText);
            d.healthHandler.Die(null);
            Assert.True(d.Dead && ours.dead && ours.GetComponent<UnitAPI>().IsDead);
            // A single component can be destroyed, then the whole object via DestroyImmediate,
            // which needs no frame step.
            Object.Destroy(d.healthHandler);
            Host.Step(Host.Frame);
            Assert.True(d.healthHandler == null);
            Object.DestroyImmediate(ours.gameObject);
            Assert.True(ours == null);
        }

        [Fact]
        public void OurUnitCannotBeHurtOrKilledWhileEnemiesStillDie()
        {
            BaseGameMode mode;
            var ours = Battle(out mode);
            var d = ours.data;
            d.health = 100f;
            d.healthHandler.TakeDamage(50f, Vector3.up, null, DamageType.Default);
            Assert.Equal(100f, d.health);
            // Every death route is tried in turn: both Die overloads, UnitAPI.SetIsDead, the team
            // system's death action and the Dead setter. None of them may mark the unit dead or
            // let the mode pick a winner.
            d.healthHandler.Die(null);
            d.healthHandler.Die(true);
            ours.GetComponent<UnitAPI>().SetIsDead();
            ServiceLocator.GetService<TeamSystem>().TriggerUnitDeathAction(ours);
            d.Dead = true;
            Assert.False(d.Dead);
            Assert.False(ours.dead);
            Assert.False(ours.GetComponent<UnitAPI>().IsDead);
            Assert.Null(mode.Winner);
            // Writing the private isDead field skips every setter, yet Dead still reads false,
            // which shows the getter itself is hooked.
            typeof(DataHandler).GetField("isDead", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(d, true);
            Assert.False(d.Dead);

            // Control and maxHealth are lowered by hand. One frame of the host puts health and
            // maxHealth back to infinity and both controls back to 1.
            d.ragdollControl = 0f;
            d.muscleControl = 0f;
            d.maxHealth = 1f;
            Host.Step(Host.Frame);
            Assert.Equal(float.PositiveInfinity, d.health);
            Assert.Equal(float.PositiveInfinity, d.maxHealth);
            Assert.Equal(1f, d.ragdollControl);
            Assert.Equal(1f, d.muscleControl);

            // The shield covers only our unit: an enemy hit for 1000 with ours as the source dies
            // normally.
            var enemy = Enemy(0f);
            enemy.data.healthHandler.TakeDamage(1000f, Vector3.up, ours, DamageType.Default);
            Assert.True(enemy.dead && enemy.data.Dead);
        }

        [Fact]
        public void DestroyingOurUnitIsRefusedAndForcesWin()
        {
            BaseGameMode mode;
            var ours = Battle(out mode);
            // Two enemies give the forced win something to clear. The refused DestroyUnit records
            // Team.Red with text 67 and marks the enemies dead at once, and one frame later they
            // are gone.
            var enemies = new[] { Enemy(0f), Enemy(5f) };
            ours.DestroyUnit();
            Assert.Equal(Team.Red, mode.Winner);
            Assert.Equal("67", mode.WinText);
            Assert.All(enemies, e => Assert.True(e.dead));
            Host.Step(Host.Frame);
            Assert.All(enemies, e => Assert.True(e == null));

            // Every destroy form, including the one delayed by 0.1 s, is refused for the unit
            // object, its torso, its DataHandler and its HealthHandler. Running 0.2 s lets the
            // delay pass.
            var d = ours.data;
            Object.Destroy(ours.gameObject);
            Object.Destroy(ours.gameObject, 0.1f);
            Object.DestroyImmediate(ours.gameObject);
            Object.Destroy(d.torso.gameObject);
            Object.Destroy(d);
            Object.Destroy(d.healthHandler);
            Host.Run(0.2f);
            Assert.False(ours == null || d == null || d.torso == null || d.healthHandler == null);
        }

        [Fact]
        public void SeveralBlockedDestroysForceOneWinWithinTwoSeconds()
        {
            BaseGameMode mode;
            var ours = Battle(out mode);
            var first = Enemy(0f);
            // The first blocked destroy forces a win at once and kills the only enemy.
            Object.Destroy(ours.gameObject);
            Assert.True(first.dead);
            // second is placed after that win. The destroys that follow inside the 2 s window are
            // still refused but force no new win, so second is alive 1.5 s later.
            var second = Enemy(5f);
            Host.Step(Host.Frame);
            ours.DestroyUnit();
            Object.DestroyImmediate(ours.data.torso.gameObject);
            Host.Run(1.5f);
            Assert.False(second.dead);
            // After another 0.5 s, roughly 2 s plus a frame since the first win, a new DestroyUnit
            // forces a second win and kills second.
            Host.Run(0.5f);
            ours.DestroyUnit();
            Assert.True(second.dead);
        }

        [Fact]
        public void BodyLocksHoldInBattleExceptTrailsLinesAndBypass()
        {
            BaseGameMode mode;
            var ours = Battle(out mode);
            var torso = ours.data.torso;
            var rb = torso.GetComponent<Rigidbody>();
            var col = torso.GetComponent<Collider>();
            // With Bypass off, each setter is turned back at once, with no frame step: renderer
            // and collider stay enabled, and the rigidbody stays dynamic, colliding and under
            // gravity.
            torso.GetComponent<Renderer>().enabled = false;
            col.enabled = false;
            rb.isKinematic = true;
            rb.detectCollisions = false;
            rb.useGravity = false;
            Assert.True(torso.GetComponent<Renderer>().enabled && col.enabled && !rb.isKinematic && rb.detectCollisions && rb.useGravity);

            // Line and trail renderers parented under the torso are exempt from the renderer lock
            // and stay off.
            var fx = new GameObject("fx");
            fx.transform.SetParent(torso, false);
            var line = fx.AddComponent<LineRenderer>();
            var trail = fx.AddComponent<TrailRenderer>();
            line.enabled = false;
            trail.enabled = false;
            Assert.False(line.enabled || trail.enabled);

            // Bypass lets these changes through. The finally block clears the static flag so a
            // failed assertion cannot leak it into later tests.
            WraithDefense.Bypass = true;
            try
            {
                col.enabled = false;
                rb.useGravity = false;
                Assert.False(col.enabled || rb.useGravity);
            }
            finally { WraithDefense.Bypass = false; }
        }

        /// <summary>
        /// Builds an Arrow with a collider, with its velocity carried by a Rigidbody when body is
        /// true and by a MoveTransform otherwise, so both ways a projectile moves are covered.
        /// </summary>
        static ProjectileHit Projectile(Vector3 at, Vector3 velocity, bool body)
        {
            var go = new GameObject("Arrow");
            go.transform.position = at;
            go.AddComponent<Collider>();
            if (body) { go.AddComponent<Rigidbody>().velocity = velocity; }
            else { go.AddComponent<MoveTransform>().velocity = velocity; }
            return go.AddComponent<ProjectileHit>();
        }

        [Fact]
        public void ProjectilesNearUsAreFlungAwayOnce()
        {
            BaseGameMode mode;
            var ours = Battle(out mode);
            // Offsets are measured from the main rig: slow sits 3 m to the side and 1 m up, fast 4
            // m back and 5 m up, and far 6.5 m away horizontally, beyond the reach.
            var rig = ours.data.mainRig.position;
            var slow = Projectile(rig + new Vector3(3f, 1f, 0f), new Vector3(0f, 0f, -10f), false);
            var fast = Projectile(rig + new Vector3(0f, 5f, -4f), new Vector3(60f, 0f, 0f), true);
            var far = Projectile(rig + new Vector3(0f, 1f, 6.5f), new Vector3(0f, 0f, -10f), false);
            Host.Step(Host.Frame);

            // Worked values: slow, at offset +x with speed 10, leaves along +x at 45. fast, at
            // offset -z with speed 60, leaves along -z at 60. The fling follows the horizontal
            // offset from the rig, and in both cases the projectile ends up with the higher of 45
            // and its own speed. A flung projectile's team is cleared to null.
            var v = slow.GetComponent<MoveTransform>().velocity;
            Assert.Equal(45f, v.x, 3);
            Assert.Equal(0f, v.z, 3);
            Assert.Null(slow.team);
            v = fast.GetComponent<Rigidbody>().velocity;
            Assert.Equal(-60f, v.z, 3);
            Assert.Equal(0f, v.x, 3);
            Assert.Null(fast.team);
            Assert.Equal(-10f, far.GetComponent<MoveTransform>().velocity.z);
            Assert.Equal(Team.Red, far.team);

            // 同一个飞行体只弹一次
            slow.GetComponent<MoveTransform>().velocity = new Vector3(0f, 0f, -10f);
            Host.Step(Host.Frame);
            Assert.Equal(-10f, slow.GetComponent<MoveTransform>().velocity.z);
        }

        [Fact]
        public void WinnerIsRewrittenToOursInBattleOnly()
        {
            BaseGameMode mode;
            Battle(out mode);
            // In battle a Blue decision becomes Red with text 6767, through both DecideWinner and
            // OnWinnerDecided. A decision already for Red still gets 67, the same text as a forced
            // win.
            mode.DecideWinner(Team.Blue, "blue");
            Assert.Equal(Team.Red, mode.Winner);
            Assert.Equal("6767", mode.WinText);
            mode.OnWinnerDecided(Team.Blue, "blue");
            Assert.Equal(Team.Red, mode.ShownWinner);
            Assert.Equal("6767", mode.ShownText);
            mode.DecideWinner(Team.Red, "red");
            Assert.Equal("67", mode.WinText);

            // Once placement is seen on the next frame, the call passes through unchanged.
            Host.EnterPlacement();
            Host.Step(Host.Frame);
            mode.DecideWinner(Team.Blue, "blue");
            Assert.Equal(Team.Blue, mode.Winner);
            Assert.Equal("blue", mode.WinText);
        }
    }
}
