/*
 * Runs a boss unit's four timed abilities from Tick, all timed on Time.unscaledTime so they keep
 * firing when timeScale is near zero. The abilities are a rise-and-dive slam that kills enemies
 * near the landing point, a maim that hides a random body part, throws a physics copy of it and
 * zeroes the target's attack speed and control, a summon of timed allies, and an erase that
 * destroys two to four random enemies. All skill state sits in static fields shared by every
 * caller of Tick; Reset restores maimed units, removes summons and zeros every cooldown. Enemy
 * lists come from Enemies, which refills one shared buffer, so each caller must be done with a
 * list before the next call. A periodic clear check forces a win once enemies were seen and then
 * none remain, and small companion classes build the victory text, time out summons and fade a
 * line effect.
 */
using System.Collections.Generic;
using Landfall.TABS; // Unit, Team, UnitBlueprint
using UnityEngine;

namespace Wraith
{
    /// <summary>
    /// 影刃（Wraith）技能：
    ///  ① 天降践踏      — 起跳后俯冲到最近敌人处踩砸（无限伤害 + 强制0血 + 强制死亡）
    ///  ② 斩肢瘫痪      — 随机砍断目标肢体(断肢特效、隐藏原始部件、独立物理碎块)，刀速归零、赤手无控
    ///  ③ 影从构装      — 召唤无头将领（定时自毁）
    ///  ④ 拳王抹除      — 随机 2~4 个敌人，爆炸特效 + 直接销毁
    /// </summary>
    public static class WraithSkills
    {
        /// <summary>
        /// Cooldowns in seconds of unscaled time; Tick floors each at 1 second when it schedules
        /// the next cast.
        /// </summary>
        public const float SlamInterval = 6f;   // 天降践踏冷却
        public const float MaimInterval = 5f;   // 斩肢瘫痪冷却
        public const float SummonInterval = 8f; // 影从构装冷却
        public const float EraseInterval = 7f;  // 拳王抹除冷却

        // ---------------- ① 天降践踏 ----------------
        private const float StompScale    = 1.5f;  // 践踏特效缩放
        /// <summary>
        /// Compared as a squared distance in Land: 8 m gives 64, so an enemy 7.9 m from the landing
        /// point (62.4) is hit and one at 8.1 m (65.6) is not.
        /// </summary>
        private const float StompRadius   = 8f;    // 天降践踏作用范围（米）
        /// <summary>
        /// The rise lifts the caster 9 m above slamFrom over 0.55 s, then the fall covers the path
        /// from that apex to slamTo in 0.38 s, so a whole slam takes about 0.93 s.
        /// </summary>
        private const float SlamHeight    = 9f;    // 起跳高度
        private const float SlamRiseTime  = 0.55f; // 上升时间（秒）
        private const float SlamFallTime  = 0.38f; // 俯冲时间（秒）
        /// <summary>
        /// Metres per unscaled second that TimeStopMove slides the caster toward the nearest enemy
        /// while timeScale is at or below 0.05.
        /// </summary>
        private const float TimeStopSpeed = 8f;    // 时停中追逐速度
        private const DamageType StompDamageType = (DamageType)3;
        /// <summary>
        /// StartSlam only runs from Idle, TickSlam advances Rise to Fall to Idle, and TimeStopMove
        /// stays inactive unless Idle so the caster is not pushed sideways off the dive path;
        /// slamStart is restarted at the start of each phase.
        /// </summary>
        private static Phase slamPhase = Phase.Idle;
        private static float slamStart;
        private static Vector3 slamFrom, slamTo;
        /// <summary>
        /// Like the other *Next fields this is 0 after Reset, so the skill fires on the first Tick
        /// that follows.
        /// </summary>
        private static float slamNext;

        // ---------------- ② 斩肢瘫痪 ----------------
        private const int   MaimTargets = 5;     // 每次砍几个敌人
        /// <summary>
        /// Passed to Object.Destroy for the severed chunk, so each clone is removed 3 s after it is
        /// thrown, whatever happens to its Maim record.
        /// </summary>
        private const float SeveredLife = 3f;   // 断肢碎块存活秒数（随后销毁）
        /// <summary>
        /// One record per maimed unit, holding what MaimOne changed so RestoreOne can undo it; U is
        /// also the key CastMaim checks so a unit with a record is not maimed again.
        /// </summary>
        private class Maim
        {
            public Unit U;
            /// <summary>
            /// Every renderer under the chosen part, inactive ones included, which RestoreOne
            /// re-enables.
            /// </summary>
            public Renderer[] Hidden;        // 被隐藏的原始部件（死亡后恢复）
            public GameObject[] Severed;     // 生成的独立物理碎块
            /// <summary>
            /// RestoreOne writes this back only when it is above zero, otherwise it uses 1.
            /// </summary>
            public float AttackSpeed;        // 原刀速（死亡后恢复）
            public float Ragdoll, Muscle;    // 原物理系数
            public bool HasControl;          // 原手部控制
        }
        /// <summary>
        /// Entries leave the list when TickMaims finds the unit or its data null, or all at once in
        /// RestoreAllMaims.
        /// </summary>
        private static readonly List<Maim> maims = new List<Maim>();
        private static float maimNext;

        // ---------------- ③ 影从构装 ----------------
        private const int   SummonCount = 3;     // 召唤数量
        public  const float SummonLife  = 8f;    // 存活时长（秒）
        private static readonly List<Unit> summons = new List<Unit>();
        private static float summonNext;

        // ---------------- ④ 拳王抹除 ----------------
        private static readonly string[] SlashFx = { "E_Shogun_Slash", "E_ColdSnap" };
        private static readonly string[] EraseFx = { "E_ExplosionBombDrop", "E_FireEffect", "E_Pharaoh" };
        private static readonly string[] SummonFx = { "E_Enrage", "E_FireEffect" };
        private static readonly string[] StompFx = { "E_ExplosionSamuraiGiantStomp", "E_ExplosionTreeGiant" };
        private static float eraseNext;

        // ---------------- 胜利检测 ----------------
        private static float nextClearCheck;
        private static bool sawEnemy;
        private static bool winFired;

        // ---------------- 公用缓存 ----------------
        private static readonly List<Unit> buf = new List<Unit>();
        private static readonly List<Vector3> before = new List<Vector3>();

        private enum Phase { Idle, Rise, Fall }

        /// <summary>
        /// Does nothing unless WraithDefense.Active is set and the caster has data. Movement and
        /// the slam trajectory run before the cooldown checks, so a slam that lands this frame has
        /// already set Idle by the time its cooldown is tested.
        /// </summary>
        public static void Tick(Unit me)
        {
            if (!WraithDefense.Active || me == null || me.data == null) return;
            float now = Time.unscaledTime;

            TimeStopMove(me);   // 时停中追逐，让天降践踏能命中敌方中心
            TickSlam(me);       // 推进天降践踏轨迹
            TickMaims();        // 持续压住被砍肢者的刀速/控制/物理

            CheckClear(me);     // 全部敌人死亡/消失 → 反拦截强制胜利（彩虹文本）

            // The slam timer is only checked while Idle: a slam begun at t flies for about 0.93 s
            // and the next may start at t+6.
            if (slamPhase == Phase.Idle && now >= slamNext)
            {
                slamNext = now + Mathf.Max(1f, SlamInterval); // 每个技能独立冷却
                StartSlam(me);
            }
            if (now >= maimNext)
            {
                maimNext = now + Mathf.Max(1f, MaimInterval);
                CastMaim(me);
            }
            if (now >= summonNext)
            {
                summonNext = now + Mathf.Max(1f, SummonInterval);
                CastSummon(me);
            }
            if (now >= eraseNext)
            {
                eraseNext = now + Mathf.Max(1f, EraseInterval);
                CastErase(me); // 拳王抹除
            }
        }

        /// <summary>
        /// Maims are restored before anything else is cleared so hidden renderers and control
        /// values go back on surviving units; timers then return to 0 so every skill fires on the
        /// next Tick.
        /// </summary>
        public static void Reset()
        {
            RestoreAllMaims();
            ClearSummons();
            WraithDefense.ClearForcedText();
            buf.Clear();
            slamPhase = Phase.Idle;
            slamNext = maimNext = summonNext = eraseNext = 0f;
            nextClearCheck = 0f; sawEnemy = false; winFired = false;
        }

        // ------------------------------------------------------------
        // 公用
        // ------------------------------------------------------------
        private static Vector3 P(Unit u) { return u.transform.position; }

        /// <summary>
        /// Scans every loaded Unit and keeps those that are not the caster, have data, are not Dead
        /// and are on another team. An exception reading Dead counts the unit as alive, an
        /// exception comparing teams skips it, and if the caster's team can't be read the empty
        /// buffer is returned.
        /// </summary>
        private static List<Unit> Enemies(Unit me)
        {
            buf.Clear();
            Team myTeam;
            try { myTeam = me.Team; } catch { return buf; }
            var all = Object.FindObjectsOfType<Unit>();
            for (int i = 0; i < all.Length; i++)
            {
                Unit u = all[i];
                if (u == null || u == me || u.data == null) continue;
                bool dead; try { dead = u.data.Dead; } catch { dead = false; }
                if (dead) continue;
                bool sameTeam; try { sameTeam = (u.Team == myTeam); } catch { continue; }
                if (sameTeam) continue;
                buf.Add(u);
            }
            return buf;
        }

        /// <summary>
        /// Returns the enemy with the smallest squared distance in full 3D, or null when there are
        /// none; on ties the first one found is kept.
        /// </summary>
        private static Unit NearestEnemy(Unit me)
        {
            var es = Enemies(me);
            Unit best = null; float bd = float.MaxValue;
            Vector3 p = P(me);
            for (int i = 0; i < es.Count; i++)
            {
                if (es[i] == null) continue;
                float d = (P(es[i]) - p).sqrMagnitude;
                if (d < bd) { bd = d; best = es[i]; }
            }
            return best;
        }

        // 把单位及其所有刚体整体平移（避免刚体滞后穿模）
        private static void ShiftUnit(Unit u, Vector3 delta)
        {
            // Records each rigidbody's position, moves the transform, then sets each body to its
            // recorded spot plus delta, so every body ends exactly delta from where it started
            // whatever the transform move did to it. Deltas under 1e-4 m (squared 1e-8) are
            // ignored and any exception is swallowed.
            if (delta.sqrMagnitude < 1e-8f) return;
            try
            {
                var rbs = u.GetComponentsInChildren<Rigidbody>();
                before.Clear();
                for (int i = 0; i < rbs.Length; i++) before.Add(rbs[i] != null ? rbs[i].position : Vector3.zero);
                u.transform.position += delta;
                for (int i = 0; i < rbs.Length; i++) if (rbs[i] != null) rbs[i].position = before[i] + delta;
            }
            catch { }
        }

        private static void MoveTo(Unit u, Vector3 want)
        {
            // Turns an absolute target into a delta from the unit's transform and skips gaps under
            // 1 cm (squared 1e-4).
            Vector3 delta = want - P(u);
            if (delta.sqrMagnitude < 1e-4f) return;
            ShiftUnit(u, delta);
        }

        // ------------------------------------------------------------
        // ① 时停中追逐（影刃也能冲过去）
        // ------------------------------------------------------------
        private static void TimeStopMove(Unit me)
        {
            // Example: at 60 fps unscaledDeltaTime is about 0.0167 s, so each frame moves the
            // caster 8 × 0.0167 ≈ 0.13 m along the ground plane.
            if (Time.timeScale > 0.05f) return;
            if (slamPhase != Phase.Idle) return; // 天降期间不横移，落点固定
            Unit t = NearestEnemy(me);
            if (t == null) return;
            // The vertical difference is dropped so the chase stays horizontal; within 0.1 m
            // (squared 0.01) it stops instead of normalising a near-zero vector.
            Vector3 dir = P(t) - P(me); dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            dir.Normalize();
            ShiftUnit(me, dir * (TimeStopSpeed * Time.unscaledDeltaTime));
        }

        // ------------------------------------------------------------
        // ① 天降践踏
        // ------------------------------------------------------------
        private static void StartSlam(Unit me)
        {
            // Both endpoints are captured once; with no enemy slamTo equals slamFrom, so the
            // caster rises, drops back where it started and Land still runs there.
            Unit t = NearestEnemy(me);
            slamFrom = P(me);
            slamTo   = (t != null) ? P(t) : slamFrom;
            slamStart = Time.unscaledTime;
            slamPhase = Phase.Rise;
            WraithDefense.Log("天降践踏：起跳");
        }

        private static void TickSlam(Unit me)
        {
            if (slamPhase == Phase.Idle || me == null) return;
            float now = Time.unscaledTime;

            if (slamPhase == Phase.Rise)
            {
                // s runs 0 to 1 over SlamRiseTime and SmoothStep eases it: at s=0.5 the height is
                // 4.5 m, at s=1 the full 9 m, and on that frame the phase switches to Fall.
                float s = Mathf.Clamp01((now - slamStart) / SlamRiseTime);
                Vector3 risePos = slamFrom + Vector3.up * (SlamHeight * Mathf.SmoothStep(0f, 1f, s));
                MoveTo(me, risePos);
                if (s >= 1f) { slamStart = now; slamPhase = Phase.Fall; }
                return;
            }

            // Fall：高空俯冲到目标
            float f = Mathf.Clamp01((now - slamStart) / SlamFallTime);
            // Squaring f makes the dive accelerate: at half the fall time (f=0.5) only a quarter
            // of the path from the apex to slamTo is covered. The apex is rebuilt from slamFrom,
            // matching where the rise ended.
            Vector3 fallPos = Vector3.Lerp(slamFrom + Vector3.up * SlamHeight, slamTo, f * f);
            MoveTo(me, fallPos);
            if (f >= 1f)
            {
                // Idle is set before Land runs, so the cooldown check later in this same Tick can
                // already start a new slam.
                slamPhase = Phase.Idle;
                Land(me, slamTo);
            }
        }

        private static void Land(Unit me, Vector3 at)
        {
            // Works around the stored landing point, not the caster's current position; n counts
            // the enemies passed to ExecuteStomp for the log.
            WraithFxLib.StompAny(StompFx, at, StompScale, 3f);
            var es = Enemies(me);
            float r2 = StompRadius * StompRadius;
            int n = 0;
            // 天降践踏：命中范围内敌人，强制击杀
            for (int i = 0; i < es.Count; i++)
            {
                Unit e = es[i];
                if (e == null || e.data == null) continue;
                if ((P(e) - at).sqrMagnitude > r2) continue;
                ExecuteStomp(e, me);
                n++;
            }
            WraithDefense.Log("天降践踏：落地，" + StompRadius.ToString("F0") + " 米内 " + n + " 名敌人吃到 无限伤害 + 强制0血 + 强制死亡");
        }

        // 天降践踏的强制击杀：直接让单位归零并死亡
        private static void ExecuteStomp(Unit e, Unit me)
        {
            // ① 造成无限伤害（走游戏正常伤害接口）
            try
            {
                // Four independent steps, each in its own try so a failure in one still lets the
                // rest run: infinite damage through Damagable.TakeDamage with the caster as
                // source, health and maxHealth set to 0, Dead set and Die called, then
                // DestroyUnit.
                if (e.data.healthHandler != null)
                    ((Damagable)e.data.healthHandler).TakeDamage(float.PositiveInfinity, Vector3.up, me, StompDamageType);
            }
            catch { }
            // ② 强制血量归零
            try { e.data.health = 0f; e.data.maxHealth = 0f; } catch { }
            // ③ 强制标记死亡 + 走 Die 流程
            try { e.data.Dead = true; } catch { }
            try { if (e.data.healthHandler != null) e.data.healthHandler.Die(me); } catch { }
            // ④ 兜底强制销毁，确保不绕过
            try { e.DestroyUnit(); } catch { }
        }

        // ------------------------------------------------------------
        // ② 斩肢瘫痪
        // ------------------------------------------------------------
        private static void CastMaim(Unit me)
        {
            // Picks random enemies without a Maim record until five (or all enemies, if fewer)
            // succeed or 30 tries pass, so fewer may be maimed when most are already maimed or
            // MaimOne fails; with 3 enemies want is 3.
            var es = Enemies(me);
            if (es.Count == 0) return;
            int want = Mathf.Min(MaimTargets, es.Count);
            int n = 0;
            for (int tries = 0; tries < 30 && n < want; tries++)
            {
                Unit e = es[Random.Range(0, es.Count)];
                if (e == null || e.data == null) continue;
                bool already = false;
                for (int i = 0; i < maims.Count; i++) if (maims[i].U == e) { already = true; break; }
                if (already) continue;
                if (MaimOne(e)) n++;
            }
            if (n > 0) WraithDefense.Log("斩肢瘫痪：砍了 " + n + " 名敌人的随机部位");
        }

        private static bool MaimOne(Unit e)
        {
            try
            {
                // ---- 选一个随机部位 ----
                var cand = new List<Transform>();
                var d = e.data;
                // Candidate parts are the non-null body transforms on the unit's data, chosen
                // uniformly; with none the method returns false before changing anything.
                Transform[] roots = { d.head, d.torso, d.leftArm, d.rightArm, d.leftHand, d.rightHand, d.legLeft, d.legRight, d.footLeft, d.footRight };
                for (int i = 0; i < roots.Length; i++) if (roots[i] != null) cand.Add(roots[i]);
                if (cand.Count == 0) return false;
                Transform part = cand[Random.Range(0, cand.Count)];
                Vector3 pos = part.position;

                // ---- ① 断肢特效 ----
                WraithFxLib.SlashAny(SlashFx, pos, 2f);

                // ---- ② 隐藏原始部件 ----
                var rends = part.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rends.Length; i++)
                    if (rends[i] != null) { try { rends[i].enabled = false; } catch { } }

                // ---- ③ 生成独立物理肢体碎块（克隆它 + 刚体独立物理）----
                GameObject src = part.gameObject;
                // The clone is made after the originals were hidden, so its renderers are copies
                // in the disabled state and are switched back on below.
                GameObject chunk = Object.Instantiate(src, pos, part.rotation);
                chunk.name = "WraithSevered";
                chunk.transform.SetParent(null, true);

                // 去掉克隆里所有脚本组件、碰撞体，只留纯视觉
                var comps = chunk.GetComponentsInChildren<MonoBehaviour>(true);
                // Scripts and colliders on the clone are destroyed so it does not behave as part
                // of the unit or collide with anything; only its renderers and a rigidbody matter.
                for (int i = 0; i < comps.Length; i++) if (comps[i] != null) { try { Object.Destroy(comps[i]); } catch { } }
                var cols = chunk.GetComponentsInChildren<Collider>(true);
                for (int i = 0; i < cols.Length; i++) if (cols[i] != null) { try { Object.Destroy(cols[i]); } catch { } }
                var rnds = chunk.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rnds.Length; i++) if (rnds[i] != null) { try { rnds[i].enabled = true; } catch { } }

                // 加刚体组件，保证独立运动
                var rb = chunk.GetComponent<Rigidbody>();
                if (rb == null) rb = chunk.AddComponent<Rigidbody>();
                // Launches the chunk in a random direction at 6 m/s plus 4 m/s upward, spinning at
                // 9 rad/s about a random axis.
                rb.velocity = Random.onUnitSphere * 6f + Vector3.up * 4f;
                rb.angularVelocity = Random.onUnitSphere * 9f;

                Object.Destroy(chunk, SeveredLife);

                // ---- ④ 瘫痪：刀无速度 + 手无控制 ----
                var wh = e.GetComponent<WeaponHandler>();
                // Original values are read before being zeroed so the Maim record can restore
                // them; without a WeaponHandler 1 is stored, without input false.
                float oldAS = wh != null ? wh.attackSpeedMultiplier : 1f;
                float ragdoll = d.ragdollControl, muscle = d.muscleControl;
                bool hasControl = d.input != null && d.input.hasControl;
                if (wh != null) wh.attackSpeedMultiplier = 0f;
                d.ragdollControl = 0f; d.muscleControl = 0f;
                if (d.input != null) d.input.hasControl = false;
                maims.Add(new Maim {
                    U = e, Hidden = rends, Severed = new[] { chunk },
                    AttackSpeed = oldAS, Ragdoll = ragdoll, Muscle = muscle, HasControl = hasControl
                });
                return true;
            }
            catch { return false; }
        }

        // 每帧维持被砍肢者的压制（刀速/物理系数/控制别被游戏恢复）
        private static void TickMaims()
        {
            // Walks backward so RemoveAt doesn't skip entries. Each frame it zeros attack speed
            // and control again and clears every rigidbody's velocity and angular velocity, which
            // holds the unit in place.
            for (int i = maims.Count - 1; i >= 0; i--)
            {
                Maim m = maims[i];
                if (m.U == null || m.U.data == null) { maims.RemoveAt(i); continue; }
                try
                {
                    var wh = m.U.GetComponent<WeaponHandler>();
                    if (wh != null) wh.attackSpeedMultiplier = 0f;          // 刀没速度
                    m.U.data.ragdollControl = 0f;                            // 无物理控制
                    m.U.data.muscleControl = 0f;                             // 肌肉失效
                    if (m.U.data.input != null) m.U.data.input.hasControl = false; // 手部失控（无法再出刀）
                    // 让被砍者的刚体也定身
                    var rbs = m.U.GetComponentsInChildren<Rigidbody>();
                    for (int k = 0; k < rbs.Length; k++)
                    {
                        if (rbs[k] == null) continue;
                        rbs[k].velocity = Vector3.zero;
                        rbs[k].angularVelocity = Vector3.zero;
                    }
                }
                catch { }
            }
        }

        private static void RestoreAllMaims()
        {
            // Restores every record, then empties the list so no record is restored twice.
            for (int i = 0; i < maims.Count; i++) RestoreOne(maims[i]);
            maims.Clear();
        }

        private static void RestoreOne(Maim m)
        {
            // Renderers and chunks are handled even when the unit is gone; unit stats are written
            // back only if it still has data.
            if (m == null) return;
            if (m.Hidden != null) for (int i = 0; i < m.Hidden.Length; i++) if (m.Hidden[i] != null) { try { m.Hidden[i].enabled = true; } catch { } }
            if (m.Severed != null) for (int i = 0; i < m.Severed.Length; i++) if (m.Severed[i] != null) { try { Object.Destroy(m.Severed[i]); } catch { } }
            if (m.U == null || m.U.data == null) return;
            try
            {
                var wh = m.U.GetComponent<WeaponHandler>();
                if (wh != null) wh.attackSpeedMultiplier = (m.AttackSpeed > 0f) ? m.AttackSpeed : 1f;
                m.U.data.ragdollControl = m.Ragdoll;
                m.U.data.muscleControl = m.Muscle;
                if (m.U.data.input != null) m.U.data.input.hasControl = m.HasControl;
            }
            catch { }
        }

        // ------------------------------------------------------------
        // ③ 影从构装（召唤3个，定时自毁）
        // ------------------------------------------------------------
        private static void CastSummon(Unit me)
        {
            // Needs WraithContent.Blueprint and the caster's team, otherwise nothing spawns. Each
            // of the three spawns lands at a random angle 2–4 m from the caster on the ground
            // plane: angle 0 with radius 3 gives p + (3, 0, 0). A spawn that throws or returns
            // null is skipped.
            UnitBlueprint bp = WraithContent.Blueprint;
            if (bp == null) return;
            Team team; try { team = me.Team; } catch { return; }
            Vector3 p = P(me);
            int made = 0;
            for (int k = 0; k < SummonCount; k++)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                Vector3 sp = p + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * Random.Range(2f, 4f);
                Unit spawned = null;
                try
                {
                    bp.Spawn(sp, Quaternion.identity, team, ref spawned, 1f, false, true, 0, null);
                    if (spawned == null) continue;
                    // The WraithSummon timer ends the unit on its own; the summons list lets Reset
                    // remove it sooner.
                    spawned.gameObject.AddComponent<WraithSummon>();
                    summons.Add(spawned);
                    WraithFxLib.SpawnAny(SummonFx, sp, StompScale);
                    made++;
                }
                catch { }
            }
            if (made > 0) WraithDefense.Log("影从召唤：召出 " + made + " 名无头将领，各存活 " + SummonLife.ToString("F0") + " 秒");
        }

        private static void ClearSummons()
        {
            // Calls DestroyUnit and also destroys the GameObject; entries already destroyed
            // compare equal to null and are skipped.
            for (int i = 0; i < summons.Count; i++)
            {
                Unit u = summons[i];
                if (u == null) continue;
                try { u.DestroyUnit(); } catch { }
                try { Object.Destroy(u.gameObject); } catch { }
            }
            summons.Clear();
        }

        // ------------------------------------------------------------
        // ④ 拳王抹除
        // 随机 2~4 个敌人 → 爆炸特效 + 直接销毁
        // ------------------------------------------------------------
        private static void CastErase(Unit me)
        {
            var es = Enemies(me);
            if (es.Count == 0) return;

            // 随机抽 2~4 个不重复的敌人
            int want = Mathf.Min(Random.Range(2, 5), es.Count);
            var picked = new List<Unit>();
            for (int tries = 0; tries < 40 && picked.Count < want; tries++)
            {
                Unit e = es[Random.Range(0, es.Count)];
                if (e == null || e.data == null) continue;
                if (picked.Contains(e)) continue;
                picked.Add(e);
            }

            int n = 0;
            for (int i = 0; i < picked.Count; i++)
            {
                Unit e = picked[i];
                // 爆炸特效
                try { WraithFxLib.BoomAny(EraseFx, P(e), 1.2f, 2f); } catch { }
                // n counts every picked unit, whether or not EraseUnit's steps succeeded.
                EraseUnit(e, me);
                n++;
            }
            if (n > 0) WraithDefense.Log("拳王抹除：销毁 " + n + " 名敌人（2~4 随机）");
        }

        // 强制把目标直接销毁：视觉上即是"被直接删没"
        private static void EraseUnit(Unit e, Unit me)
        {
            // The same forced-death sequence as ExecuteStomp without the damage call, finished by
            // destroying the GameObject as well.
            if (e == null || e.data == null) return;
            try { e.data.Dead = true; } catch { }
            try { if (e.data.healthHandler != null) e.data.healthHandler.Die(me); } catch { }
            try { e.DestroyUnit(); } catch { }
            try { Object.Destroy(e.gameObject); } catch { }
        }

        // ------------------------------------------------------------
        // 胜利检测
        // ------------------------------------------------------------
        private static void CheckClear(Unit me)
        {
            // A win needs one scan that saw an enemy and a later scan that sees none: if enemies
            // were seen at t=1.0 and the last dies at 3.1, the first scan after that fires the win
            // once.
            if (winFired) return;
            if (Time.unscaledTime < nextClearCheck) return;
            nextClearCheck = Time.unscaledTime + 0.4f; // 每 0.4s 检一次
            int n = Enemies(me).Count;
            if (n > 0) { sawEnemy = true; return; } // 出现过敌人就记下来
            if (!sawEnemy) return;                   // 一开始就清空，不触发（不是胜利）
            winFired = true;
            WraithDefense.ForceWinHard(WraithVictory.Text);        // 反拦截：彩虹文本，不可拦截
            WraithDefense.Log("敌人全灭 → 反拦截强制胜利（彩虹文本）");
        }
    }

    /// <summary>
    /// 彩虹胜利文本。
    /// </summary>
    public static class WraithVictory
    {
        public const string Plain = "HAHAHAHAHAHAHAHAHA";

        /// <summary>当前彩虹文本。</summary>
        public static string Text => Rainbow.RainbowText(Plain, 0);
    }

    /// <summary>
    /// 召唤出来的无头将领：存活 SummonLife 秒后自毁。
    /// </summary>
    public class WraithSummon : MonoBehaviour
    {
        /// <summary>
        /// The deadline is set in Start from SummonLife on unscaled time, so summons still expire
        /// while timeScale is 0; done stops repeated destruction in the frames before the object is
        /// removed.
        /// </summary>
        private float dieAt;
        private bool done;
        private void Start() { dieAt = Time.unscaledTime + WraithSkills.SummonLife; }
        private void Update()
        {
            if (done) return;
            if (Time.unscaledTime < dieAt) return;
            done = true;
            try { var u = GetComponent<Unit>(); if (u != null) u.DestroyUnit(); } catch { }
            Object.Destroy(gameObject);
        }
    }

    /// <summary>劈砍特效短时淡出驱动（纯视觉，不碰数据）。</summary>
    public class WraithSlashFade : MonoBehaviour
    {
        private LineRenderer lr;
        private float life;
        private float t;
        private Color c0, c1;

        // 直接在添加时绑定参数（避免 AddComponent 后再设置的时序问题）
        public void Init(LineRenderer line, float seconds)
        {
            // life is floored at 0.1 s so the division in Update stays finite; the line's current
            // colours are kept as the full-alpha start and end values.
            lr = line;
            life = Mathf.Max(0.1f, seconds);
            if (lr != null) { c0 = lr.startColor; c1 = lr.endColor; }
        }

        private void Update()
        {
            t += Time.unscaledDeltaTime; // 不受时停影响
            // Example with life 0.5 s: at t=0.25 alpha is 0.5, colours keep half their alpha and
            // width is 0.2 × (0.35 + 0.325) = 0.135; width ends at 0.07 just before destruction.
            float u = Mathf.Clamp01(t / life);
            float alpha = 1f - u;
            if (lr != null)
            {
                Color a = c0; a.a *= alpha;
                Color b = c1; b.a *= alpha;
                lr.startColor = a;
                lr.endColor = b;
                try { lr.startWidth = 0.2f * (0.35f + 0.65f * alpha); } catch { }
            }
            if (u >= 1f) Destroy(gameObject);
        }
    }
}
