/*
 * Harmony prefixes and postfixes that, while WraithDefense.Active reports the battle phase, stop
 * the game from damaging, killing, destroying or switching off the units WraithDefense recognises,
 * and that rewrite a decided winner to their team. A prefix returning true lets the original run
 * and false skips it. Every hook body is wrapped so that an exception falls back to running the
 * original. Ownership is checked either by walking up to the parent Unit or by looking up instance
 * IDs that WraithDefense.Scan collects every 0.4 s of unscaled time.
 */
using System;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.GameMode;
using UnityEngine;

namespace Wraith
{
    // ===================================================================================
    //  统一兜底补丁
    //
    //  拦截规则（为了卸不下来）：
    //    - 只在 WraithDefense.Active == true（战斗期）时生效
    //    - 部署期一律放行 ── 否则右键兵种的「卸载」就永远删不掉了
    // ===================================================================================

    // ---- 兵种自己的移除入口 ----
    [HarmonyPatch(typeof(Unit), "DestroyUnit")]
    static class WD_PatchDestroyUnit
    {
        /// <summary>
        /// Skipping the original DestroyUnit keeps the unit in play. Units carrying WraithSummon
        /// may still be removed, which matches Scan leaving them out of the protected list.
        /// </summary>
        static bool Prefix(Unit __instance)
        {
            // The catch returns true, so a failure inside the hook lets the normal removal go
            // ahead instead of blocking it.
            try
            {
                if (!WraithDefense.Active || !WraithDefense.IsOurs(__instance)) return true;
                if (__instance.GetComponent<WraithSummon>() != null) return true;  // 召唤物允许销毁
                // A blocked removal is reported to OnDestroyBlocked, which forces a win at most
                // once every 2 seconds of unscaled time.
                WraithDefense.OnDestroyBlocked("DestroyUnit");
                return false;
            }
            catch { return true; }
        }
    }

    // Die(Unit)  /  Die(bool) —— 两个重载都拦
    [HarmonyPatch(typeof(HealthHandler), "Die", new Type[] { typeof(Unit) })]
    static class WD_PatchDieUnit
    {
        // Handles the Die(Unit) overload. IsOurComponent finds the owning Unit from the
        // HealthHandler and falls back to the ID set. Log drops messages that come within a second
        // of the last one printed.
        static bool Prefix(HealthHandler __instance, Unit damager)
        {
            try
            {
                if (!WraithDefense.Active) return true;
                if (!WraithDefense.IsOurComponent(__instance)) return true;
                WraithDefense.Log("拦住了死亡判定");
                return false;
            }
            catch { return true; }
        }
    }

    /// <summary>
    /// The Die(bool) overload gets the same ownership test, without logging. Returning the negation
    /// skips the original only for our units.
    /// </summary>
    [HarmonyPatch(typeof(HealthHandler), "Die", new Type[] { typeof(bool) })]
    static class WD_PatchDieBool
    {
        static bool Prefix(HealthHandler __instance)
        {
            try
            {
                if (!WraithDefense.Active) return true;
                return !WraithDefense.IsOurComponent(__instance);
            }
            catch { return true; }
        }
    }

    // ---- 免疫伤害：我方单位受到的伤害归零 ----
    [HarmonyPatch(typeof(HealthHandler), "TakeDamage",
        new Type[] { typeof(float), typeof(Vector3), typeof(Unit), typeof(DamageType) })]
    static class WD_PatchTakeDamage
    {
        // Setting the ref damage to 0 and skipping the original means no damage reaches our units
        // during battle, whoever dealt it.
        static bool Prefix(HealthHandler __instance, ref float damage)
        {
            try
            {
                if (!WraithDefense.Active) return true;
                // While Bypass is set, our units take damage like any other unit.
                if (WraithDefense.Bypass) return true;   // Bypass 期间让伤害照过去

                // 只认「我们的」HealthHandler。
                if (!WraithDefense.IsOurs(__instance.GetComponentInParent<Unit>())) return true;

                damage = 0f;
                return false;
            }
            catch { return true; }
        }
    }

    // ---- 死亡状态的读/写：只对我们生效，其他单位照旧 ----
    [HarmonyPatch(typeof(DataHandler), "set_Dead")]
    static class WD_PatchSetDead
    {
        /// <summary>
        /// Only writes of true are ever blocked, so the dead flag can always be cleared. During
        /// deployment even true goes through, so a placed unit can still be removed.
        /// </summary>
        static bool Prefix(DataHandler __instance, bool value)
        {
            try
            {
                if (!value) return true;                 // 解除死亡一律放行
                if (!WraithDefense.Active) return true;  // 部署期：照旧写，用来兼容卸下兵种
                return !WraithDefense.IsOurComponent(__instance);
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(DataHandler), "get_Dead")]
    static class WD_PatchGetDead
    {
        /// <summary>
        /// This is a postfix: the real getter runs first, and a true result is then turned to false
        /// for our DataHandlers in battle. Readers therefore see the unit as alive even if the flag
        /// was stored while the setter hook was letting writes through.
        /// </summary>
        static void Postfix(DataHandler __instance, ref bool __result)
        {
            try
            {
                // The cheap checks come first, so the hierarchy lookup runs only when the result
                // could actually change.
                if (!__result) return;
                if (!WraithDefense.Active) return;
                if (WraithDefense.IsOurComponent(__instance))
                    __result = false;
            }
            catch { }
        }
    }

    // ---- 销毁：直接拦 UnityEngine.Object.Destroy(Object)，最源头 ----
    [HarmonyPatch(typeof(UnityEngine.Object), "Destroy", new Type[] { typeof(UnityEngine.Object) })]
    static class WD_PatchDestroy
    {
        // All three Destroy variants go through WD_Destroy.Allow. The delayed overload's time
        // argument is not bound, because only obj is declared.
        static bool Prefix(UnityEngine.Object obj) { return WD_Destroy.Allow(obj); }
    }

    [HarmonyPatch(typeof(UnityEngine.Object), "Destroy", new Type[] { typeof(UnityEngine.Object), typeof(float) })]
    static class WD_PatchDestroyDelayed
    {
        static bool Prefix(UnityEngine.Object obj) { return WD_Destroy.Allow(obj); }
    }

    [HarmonyPatch(typeof(UnityEngine.Object), "DestroyImmediate", new Type[] { typeof(UnityEngine.Object) })]
    static class WD_PatchDestroyImmediate
    {
        static bool Prefix(UnityEngine.Object obj) { return WD_Destroy.Allow(obj); }
    }

    /// <summary>
    /// Allow blocks an object only when its own instance ID is in the protected set, and it does
    /// not walk the hierarchy. Protect records the Unit, its DataHandler, its HealthHandler and
    /// every child GameObject, so other components on those objects are not covered here.
    /// </summary>
    static class WD_Destroy
    {
        internal static bool Allow(UnityEngine.Object obj)
        {
            try
            {
                // Unity's overloaded null check also treats already destroyed objects as null, so
                // they pass straight through.
                if (!WraithDefense.Active || obj == null) return true;
                if (!WraithDefense.IsOursObject(obj)) return true;
                WraithDefense.OnDestroyBlocked("Destroy");
                return false;
            }
            catch { return true; }
        }
    }

    // ---- 废掉「设为死亡」 ----
    [HarmonyPatch(typeof(UnitAPI), "SetIsDead")]
    static class WD_PatchSetIsDead
    {
        /// <summary>
        /// Skipping UnitAPI.SetIsDead keeps our units from being marked dead through this path
        /// during battle.
        /// </summary>
        static bool Prefix(UnitAPI __instance)
        {
            try
            {
                if (!WraithDefense.Active) return true;
                return !WraithDefense.IsOurComponent(__instance);
            }
            catch { return true; }
        }
    }

    // ---- 废掉「死亡事件广播」 ----
    [HarmonyPatch(typeof(TeamSystem), "TriggerUnitDeathAction")]
    static class WD_PatchTriggerUnitDeath
    {
        /// <summary>
        /// The death broadcast from TeamSystem is skipped for our units, so listeners hooked to it
        /// never receive their death.
        /// </summary>
        static bool Prefix(Unit unit)
        {
            try
            {
                if (!WraithDefense.Active) return true;
                return !WraithDefense.IsOurs(unit);
            }
            catch { return true; }
        }
    }

    // ---- 游戏模式自己的死亡回调 ----
    [HarmonyPatch(typeof(UnitCreatorGameMode), "OnUnitDied")]
    static class WD_PatchOnUnitDied
    {
        /// <summary>
        /// The game mode's own death callback is skipped in the same way, so it does not count our
        /// units as lost.
        /// </summary>
        static bool Prefix(Unit unit)
        {
            try
            {
                if (!WraithDefense.Active) return true;
                return !WraithDefense.IsOurs(unit);
            }
            catch { return true; }
        }
    }

    // ---- 碰撞体 ----
    [HarmonyPatch(typeof(UnityEngine.Collider), "set_enabled")]
    static class WD_PatchColliderEnabled
    {
        /// <summary>
        /// Only disabling is blocked: a value of true always passes. Bypass also lets disabling
        /// through.
        /// </summary>
        static bool Prefix(UnityEngine.Collider __instance, bool value)
        {
            try
            {
                if (value || !WraithDefense.Active || WraithDefense.Bypass) return true;
                return !WraithDefense.IsOurComponent(__instance);
            }
            catch { return true; }
        }
    }

    // ---- 渲染 / 刚体 ----
    [HarmonyPatch(typeof(UnityEngine.Renderer), "set_enabled")]
    static class WD_PatchRendererEnabled
    {
        static bool Prefix(UnityEngine.Renderer __instance, bool value)
        {
            try
            {
                // The same rule applies to renderers, so our units cannot be hidden by switching
                // their renderers off.
                if (value || !WraithDefense.Active || WraithDefense.Bypass) return true;
                // 拖尾和连线渲染器照常放行
                if (__instance is TrailRenderer || __instance is LineRenderer) return true;
                return !WraithDefense.IsOurComponent(__instance);
            }
            catch { return true; }
        }
    }

    [HarmonyPatch(typeof(Rigidbody), "set_isKinematic")]
    static class WD_PatchKinematic
    {
        /// <summary>
        /// The direction is reversed here: setting isKinematic to true is what gets blocked,
        /// because a kinematic body no longer responds to forces.
        /// </summary>
        static bool Prefix(Rigidbody __instance, bool value)
        {
            try
            {
                if (!value || !WraithDefense.Active || WraithDefense.Bypass) return true;
                return !WraithDefense.IsOurComponent(__instance);
            }
            catch { return true; }
        }
    }

    // 刚体的碰撞检测同样不许关
    [HarmonyPatch(typeof(Rigidbody), "set_detectCollisions")]
    static class WD_PatchDetectCollisions
    {
        /// <summary>
        /// Turning collision detection off is refused for our rigidbodies during battle.
        /// </summary>
        static bool Prefix(Rigidbody __instance, bool value)
        {
            try
            {
                if (value || !WraithDefense.Active || WraithDefense.Bypass) return true;
                return !WraithDefense.IsOurComponent(__instance);
            }
            catch { return true; }
        }
    }

    // 重力同样不许关
    [HarmonyPatch(typeof(Rigidbody), "set_useGravity")]
    static class WD_PatchUseGravity
    {
        /// <summary>
        /// Turning gravity off is refused for our rigidbodies during battle.
        /// </summary>
        static bool Prefix(Rigidbody __instance, bool value)
        {
            try
            {
                if (value || !WraithDefense.Active || WraithDefense.Bypass) return true;
                return !WraithDefense.IsOurComponent(__instance);
            }
            catch { return true; }
        }
    }

    // ---- 胜利兜底 ----
    [HarmonyPatch(typeof(BaseGameMode), "DecideWinner")]
    static class WD_PatchDecideWinner
    {
        /// <summary>
        /// The team is bound by name, while the sub text is bound by position through
        /// HarmonyArgument(1). RewriteWinner can change both values before the original
        /// DecideWinner reads them.
        /// </summary>
        static void Prefix(ref Team winningTeam, [HarmonyArgument(1)] ref string subText)
        {
            WraithDefense.RewriteWinner(ref winningTeam, ref subText);
        }
    }

    // 胜利结算回调同样改写
    [HarmonyPatch(typeof(BaseGameMode), "OnWinnerDecided")]
    static class WD_PatchOnWinnerDecided
    {
        /// <summary>
        /// Running the rewrite twice is harmless: once winningTeam is our team, a second pass only
        /// sets the text again.
        /// </summary>
        static void Prefix(ref Team winningTeam, [HarmonyArgument(1)] ref string winSubText)
        {
            WraithDefense.RewriteWinner(ref winningTeam, ref winSubText);
        }
    }
}
