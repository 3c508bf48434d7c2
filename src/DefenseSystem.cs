/*
 * Keeps the mod's own units alive during battle and forces a win when something tries to remove
 * them. Each frame, DefenseHost.Update calls Refresh and then TickAll. Refresh reads the game
 * state into the active flag that the hooks consult and, every 0.4 s, rebuilds the list of our
 * units and the instance-ID set the hooks use. TickAll resets death and health on each listed
 * unit, deflects nearby projectiles and drives WraithSkills. A blocked destruction goes through
 * OnDestroyBlocked to ForceWinHard, which decides the winner for our team and kills units on other
 * teams. Install must run once to apply the patches and create the host.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.GameMode;
using Landfall.TABS.GameState;
using Landfall.TABS.AI.Systems;
using UnityEngine;

namespace Wraith
{
    // ===================================================================================
    //  无头将领的一整套防御系统
    //
    //  设计原则：
    //    删除兵种必须在「战斗」阶段才拦截。部署期一律放行，否则玩家卸不下来（铁律）。
    // ===================================================================================
    public static class WraithDefense
    {
        /// <summary>
        /// Identifier passed to the Harmony instance that ApplyPatches creates.
        /// </summary>
        public const string HarmonyId = "wraith.tabs.mod.defense";

        // 置位时放行伤害与组件开关类补丁
        public static bool Bypass;

        /// <summary>
        /// Instance IDs of protected objects. It is cleared and refilled on every Scan, so an
        /// object stays protected only until the first scan that no longer finds its unit.
        /// </summary>
        static readonly HashSet<int> ids = new HashSet<int>();
        /// <summary>
        /// Units protected by the last Scan. The first entry drives skills, forced wins and winner
        /// rewriting.
        /// </summary>
        static readonly List<Unit> ours = new List<Unit>();
        /// <summary>
        /// Reused buffer for the overlap query. Once 64 colliders are found, any others in range
        /// are not seen on that tick.
        /// </summary>
        static readonly Collider[] hits = new Collider[64];
        /// <summary>
        /// IDs of projectiles already flung, so each one is pushed only once until the set is
        /// cleared.
        /// </summary>
        static readonly HashSet<int> deflected = new HashSet<int>();

        /// <summary>
        /// Radius of the deflection sphere in metres, and the minimum time between scans in
        /// seconds.
        /// </summary>
        const float DeflectRange = 6f;
        const float ScanInterval = 0.4f;

        /// <summary>
        /// Persistent object that carries DefenseHost. A non-null value also marks Install as
        /// already done.
        /// </summary>
        static GameObject host;

        // 当前战斗状态（从游戏自身读）
        static GameStateManager gsm;
        /// <summary>
        /// The battle flag that every hook reads. Only Refresh writes it.
        /// </summary>
        static bool active;
        /// <summary>
        /// Unscaled times before which the next scan and the next forced win are held back, and the
        /// time of the last printed log line.
        /// </summary>
        static float nextScan;
        static float nextDestroyWin;
        static float logTime;
        /// <summary>
        /// Re-entry guard, so a ForceWinHard call made while a forced win is running returns at
        /// once.
        /// </summary>
        static bool forcingWin;
        /// <summary>
        /// Set while ForceWin calls DecideWinner, so the DecideWinner prefix leaves that call's
        /// arguments alone.
        /// </summary>
        static bool suppressRewrite;

        // 强制胜利时使用的子文本
        static string forcedText;

        // 当前战场上的第一个我方单位
        public static Unit Ours { get { return ours.Count > 0 ? ours[0] : null; } }

        /// <summary>
        /// Read-only view of the battle flag for the hook classes.
        /// </summary>
        public static bool Active { get { return active; } }

        // ------------------------------------------------------------------
        //  战斗状态 —— 这一条就是「部署期 / 战斗期」的开关（铁律）
        // ------------------------------------------------------------------
        static bool ReadBattleState()
        {
            // The GameStateManager is fetched lazily and fetched again while it is null. Any
            // exception reads as "not in battle", which switches every hook off.
            try
            {
                if (gsm == null) gsm = ServiceLocator.GetService<GameStateManager>();
                return gsm != null && gsm.GameState == Landfall.TABS.GameState.GameState.BattleState;
            }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        //  安装
        // ------------------------------------------------------------------
        public static void Install()
        {
            // Calling Install again after the host exists does nothing, so the patches are applied
            // only once.
            if (host != null) return;
            ApplyPatches();

            // HideAndDontSave together with DontDestroyOnLoad keeps the host alive across scene
            // loads and out of the saved hierarchy.
            host = new GameObject("WraithDefense");
            host.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(host);
            host.AddComponent<DefenseHost>();
        }

        // 逐个应用带 [HarmonyPatch] 特性的类，单个失败不影响其余。
        static void ApplyPatches()
        {
            // Each class is patched separately, rather than all at once, so a class whose target
            // is missing fails alone and the rest still apply.
            var harmony = new Harmony(HarmonyId);
            int okCount = 0, failCount = 0;
            foreach (var type in typeof(WraithDefense).Assembly.GetTypes())
            {
                if (!type.IsClass) continue;
                // Classes without a HarmonyPatch attribute, inherited ones included, are skipped.
                if (type.GetCustomAttributes(typeof(HarmonyPatch), true).Length == 0) continue;
                try { harmony.CreateClassProcessor(type).Patch(); okCount++; }
                catch (Exception e) { failCount++; Debug.LogWarning("[无头将领] 补丁 " + type.Name + " 没打上：" + e.Message); }
            }
            Debug.Log("[无头将领] 防御补丁 " + okCount + " 组生效，失败 " + failCount + " 组（仅战斗期生效）");
        }

        public static void Log(string msg)
        {
            // Messages inside the one-second window are dropped, not queued. For example, calls at
            // 10.0, 10.5 and 11.2 print only the ones at 10.0 and 11.2.
            if (Time.unscaledTime - logTime < 1f) return;   // 限频（Harmony 补丁会高频触发）
            logTime = Time.unscaledTime;
            Debug.Log("[无头将领] " + msg);
        }

        // ------------------------------------------------------------------
        //  判定
        // ------------------------------------------------------------------
        public static bool IsOurs(Unit u)
        {
            // Three tests in order: the exact blueprint, membership in the faction's Units array,
            // then a match on the entity name. Each later test is guarded separately, so a failure
            // in one does not hide the others.
            if (u == null || u.unitBlueprint == null) return false;
            if (WraithContent.Blueprint != null && u.unitBlueprint == WraithContent.Blueprint) return true;

            // 用所属派系自身的蓝图表判定
            try
            {
                var f = WraithContent.Faction;
                if (f != null && f.Units != null && Array.IndexOf(f.Units, u.unitBlueprint) >= 0) return true;
            }
            catch { }

            try
            {
                if (u.unitBlueprint.Entity != null && u.unitBlueprint.Entity.Name == WraithContent.UnitName) return true;
            }
            catch { }
            return false;
        }

        // 组件属于我们的单位（按组件所在层级向上找 Unit）
        public static bool IsOurComponent(Component c)
        {
            // Walks up from the component to the nearest Unit, and if that gives no match falls
            // back to the GameObject's ID in the protected set.
            if (c == null) return false;
            try
            {
                var u = c.GetComponentInParent<Unit>();
                if (u != null && IsOurs(u)) return true;
            }
            catch { }
            return IsOursGo(c.gameObject);
        }

        static bool IsOursGo(GameObject go)
        {
            // An empty set means nothing has been protected yet, so the lookup is skipped.
            if (go == null || ids.Count == 0) return false;
            try { return ids.Contains(go.GetInstanceID()); }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        //  保护集合
        // ------------------------------------------------------------------
        public static bool IsOursObject(UnityEngine.Object o)
        {
            // Checks the object's own ID only. Destroy hooks use this, so only the objects
            // recorded by Protect are matched.
            if (o == null || ids.Count == 0) return false;
            try { return ids.Contains(o.GetInstanceID()); }
            catch { return false; }
        }

        // ------------------------------------------------------------------
        //  扫描：给战场上每一个我们的单位补保护
        // ------------------------------------------------------------------
        public static void Refresh()
        {
            // The battle flag is refreshed every frame even though scans are throttled, so the
            // hooks switch on or off in the same frame the game state changes.
            bool now = ReadBattleState();
            if (now != active)
            {
                active = now;
                Debug.Log(now ? "[无头将领] 战斗开始 —— 怨念V2 + 外星农民防御已启用" : "[无头将领] 回到部署 —— 防御已关闭，可正常删除兵种");
            }

            // With a 0.4 s interval, a scan at 5.0 blocks further scans until 5.4 of unscaled
            // time.
            if (Time.unscaledTime < nextScan) return;
            nextScan = Time.unscaledTime + ScanInterval;
            Scan();
        }

        static void Scan()
        {
            // Both collections are rebuilt from scratch, so units that are gone drop out of
            // protection here.
            ids.Clear();
            ours.Clear();
            var all = UnityEngine.Object.FindObjectsOfType<Unit>();
            for (int i = 0; i < all.Length; i++)
            {
                var u = all[i];
                // Units without data are skipped before the more expensive ownership test.
                if (u == null || u.data == null) continue;              // 跳过已清理的单位
                if (!IsOurs(u)) continue;
                if (u.GetComponent<WraithSummon>() != null)             // 召唤物不纳入保护
                    continue;
                ours.Add(u);
                Protect(u);
            }
        }

        /// <summary>
        /// Records the IDs the Destroy hooks compare against. Child transforms are gathered with
        /// inactive ones included, so disabled parts are covered too.
        /// </summary>
        static void Protect(Unit u)
        {
            try
            {
                ids.Add(u.gameObject.GetInstanceID());
                ids.Add(u.GetInstanceID());
                if (u.data != null)
                {
                    ids.Add(u.data.GetInstanceID());
                    if (u.data.healthHandler != null) ids.Add(u.data.healthHandler.GetInstanceID());
                }
                var ts = u.GetComponentsInChildren<Transform>(true);
                for (int i = 0; i < ts.Length; i++)
                    if (ts[i] != null) ids.Add(ts[i].gameObject.GetInstanceID());
            }
            catch { }
        }

        // ------------------------------------------------------------------
        //  每帧：复位死亡与生命，弹开附近的飞行体
        // ------------------------------------------------------------------
        public static void TickAll()
        {
            // Outside battle, the skill state is reset every frame and nothing else runs.
            if (!active)
            {
                // 非战斗期复位技能状态
                WraithSkills.Reset();
                return;
            }

            // The loop runs backwards, so RemoveAt does not shift entries that are still waiting
            // to be visited.
            for (int i = ours.Count - 1; i >= 0; i--)
            {
                var u = ours[i];
                // Unity's null check also catches units destroyed since the last scan.
                if (u == null) { ours.RemoveAt(i); continue; }   // 外部已销毁：移除
                Tick(u);
            }

            // 角色技能
            if (ours.Count > 0) WraithSkills.Tick(ours[0]);
        }

        static void Tick(Unit u)
        {
            // Each assignment has its own try, so one failing setter does not stop the ones after
            // it.
            if (u == null || u.data == null) return;
            var data = u.data;

            // ---- 生命 / 死亡 ----
            try { u.dead = false; } catch { }
            // Clearing the flag goes through because the setter hook only blocks writes of true.
            try { if (data.Dead) data.Dead = false; } catch { }
            try
            {
                // Both values are set to infinity, so any damage that gets past the hooks still
                // leaves the unit with infinite health.
                data.maxHealth = float.PositiveInfinity;
                data.health = float.PositiveInfinity;
            }
            catch { }

            // ---- 关节/平衡：强行拉满 ----
            try { data.ragdollControl = 1f; } catch { }
            // Ragdoll and muscle control are held at 1 every frame.
            try { data.muscleControl = 1f; } catch { }

            // ---- 飞行体弹射 ----
            Deflect(u);
        }

        /// <summary>
        /// Uses the main rig's position when it exists, because the rig can move away from the
        /// unit's root transform.
        /// </summary>
        static Vector3 Pos(Unit u)
        {
            var rig = u.data != null ? u.data.mainRig : null;
            return rig != null ? rig.position : u.transform.position;
        }

        static void Deflect(Unit me)
        {
            Vector3 anchor = Pos(me);
            // The sphere is raised one metre above the anchor, but push directions are still
            // measured from the anchor itself.
            Vector3 center = anchor + Vector3.up; // 判定中心上抬 1m

            int n;
            // ~0 searches every layer, and trigger colliders are ignored.
            try { n = Physics.OverlapSphereNonAlloc(center, DeflectRange, hits, ~0, QueryTriggerInteraction.Ignore); }
            catch { return; }

            for (int i = 0; i < n; i++)
            {
                var c = hits[i];
                if (c == null) continue;

                ProjectileHit ph;
                // The ProjectileHit is looked up from the parent, because the collider may sit on
                // a child of the projectile.
                try { ph = c.GetComponentInParent<ProjectileHit>(); }
                catch { continue; }
                if (ph == null) continue;

                int id = ph.GetInstanceID();
                if (deflected.Contains(id)) continue;

                var go = ph.gameObject;
                if (go == null) continue;

                // 水平方向推离自身，速度至少 45
                Vector3 dir = go.transform.position - anchor;
                dir.y = 0f;
                // A projectile directly above or below the anchor has no horizontal offset, so it
                // is sent along world forward.
                if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
                dir.Normalize();

                bool flung = false;
                try
                {
                    var mt = go.GetComponent<MoveTransform>();
                    // Speed is kept but turned away, with a floor of 45. For example, a magnitude
                    // of 30 becomes 45 outward, and a magnitude of 60 stays 60 outward.
                    if (mt != null) { mt.velocity = dir * Mathf.Max(mt.velocity.magnitude, 45f); flung = true; }
                }
                catch { }

                try
                {
                    var rb = go.GetComponent<Rigidbody>();
                    if (rb != null) { rb.velocity = dir * Mathf.Max(rb.velocity.magnitude, 45f); flung = true; }
                }
                catch { }

                // A projectile with neither MoveTransform nor Rigidbody is not marked, so it is
                // checked again on the next frame.
                if (flung)
                {
                    // 队伍归属一并重置
                    try { ph.ResetTeam(); } catch { }
                    deflected.Add(id);
                }
            }

            // After a clear, a projectile that is still in range can be flung again.
            if (deflected.Count > 256) deflected.Clear();   // 防止长局无限膨胀
        }

        // ------------------------------------------------------------------
        //  拦截到「要销毁我们」时的善后
        // ------------------------------------------------------------------
        public static void OnDestroyBlocked(string reason)
        {
            // Outside battle nothing is done. Within battle, further calls inside two seconds
            // return before logging.
            if (!active) return;                       // 部署期放行，铁律
            if (Time.unscaledTime < nextDestroyWin) return;
            nextDestroyWin = Time.unscaledTime + 2f;

            Log("拦截到销毁（" + reason + "）→ 强制胜利 + 清场");
            ForceWinHard();
        }

        /// <summary>
        /// Without this, a text from an earlier forced win would keep replacing winner texts in
        /// later rewrites.
        /// </summary>
        public static void ClearForcedText()              // 对局切换时复位
        {
            forcedText = null;
        }

        public static void ForceWinHard()
        {
            // Default sub text used when no text is given.
            ForceWinHard("67");
        }

        public static void ForceWinHard(string text)
        {
            if (forcingWin) return;
            forcingWin = true;
            try { ForceWin(text); KillAllEnemies(); }
            catch { }
            finally { forcingWin = false; }
        }

        /// <summary>
        /// The text is stored in forcedText, so RewriteWinner reuses it for any later winner
        /// decision until ClearForcedText runs.
        /// </summary>
        static void ForceWin(string text)
        {
            forcedText = text;
            suppressRewrite = true;  // 这里调 DecideWinner，不能再被自己的 Prefix 改写
            try
            {
                var u = Ours;
                // With no protected unit there is no team to declare, so nothing happens.
                if (u == null) return;
                var gmsvc = ServiceLocator.GetService<GameModeService>();
                if (gmsvc == null || gmsvc.CurrentGameMode == null) return;
                // 真胜：胜者 = 我方自己。
                gmsvc.CurrentGameMode.DecideWinner(u.Team, text);
            }
            catch { }
            finally { suppressRewrite = false; }
        }

        /// <summary>
        /// Every unit not on our team first gets 1e9 Killing damage and is then removed with
        /// DestroyUnit. Each step is attempted on its own, so a failure in one does not skip the
        /// other.
        /// </summary>
        static void KillAllEnemies()
        {
            var me = Ours;
            if (me == null || me.data == null) return;
            Team myTeam;
            try { myTeam = me.Team; } catch { return; }

            var all = UnityEngine.Object.FindObjectsOfType<Unit>();
            for (int i = 0; i < all.Length; i++)
            {
                var u = all[i];
                if (u == null || u == me || u.data == null) continue;
                bool otherTeam;
                try { otherTeam = u.Team != myTeam; }
                catch { continue; }
                if (!otherTeam) continue;

                try
                {
                    if (u.data.healthHandler != null)
                        u.data.healthHandler.TakeDamage(1e9f, Vector3.up, me, DamageType.Killing);
                }
                catch { }

                try { u.DestroyUnit(); } catch { }
            }
        }

        // 战斗期改写胜者与胜利子文本：胜者总是我方
        public static void RewriteWinner(ref Team winningTeam, ref string text)
        {
            // Both calls from ForceWin and the inactive phase leave the arguments untouched.
            if (suppressRewrite) return;
            if (!active) return;

            var me = Ours;
            if (me == null) return;
            try
            {
                // If our team has already won, only the text is replaced. Otherwise the winner is
                // switched to our team and a different default text is used, unless a forced text
                // is stored.
                if (winningTeam == me.Team)
                    text = forcedText != null ? forcedText : "67";   // 我方自己赢 = 真胜
                else
                {
                    winningTeam = me.Team;
                    text = forcedText != null ? forcedText : "6767";
                }
            }
            catch { }
        }
    }

    // ===================================================================================
    //  防御宿主：每帧刷新战斗状态并维持防御
    // ===================================================================================
    public class DefenseHost : MonoBehaviour
    {
        /// <summary>
        /// Refresh runs first, so TickAll sees this frame's battle flag and the latest unit list.
        /// </summary>
        void Update()
        {
            WraithDefense.Refresh();
            WraithDefense.TickAll();
        }
    }
}
