/*
 * Builds the mod's faction and its unit blueprint through SLMATool, then dresses the blueprint
 * with a weapon and clothing props that are looked up by entity ID. Register creates the faction
 * first because the unit is created inside it. If either creation returns null, the remaining
 * steps are skipped. Each stat is set in its own try, so one failing property does not stop the
 * others. Weapon and clothes are found by scanning SLMALoader.SDic, and the weapon search falls
 * back to every loaded WeaponItem. WraithHost reads the public Faction and Blueprint fields to
 * recognise spawned units.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using SLMA;
using UnityEngine;

namespace Wraith
{
    // -------------------------------------------------------
    //  将领 · 无头将领：派系 / 兵种集中定义。
    // -------------------------------------------------------
    public static class WraithContent
    {
        public const string FactionName = "X";
        public const string UnitName = "无头将领";
        const int FactionId = 10001;

        /// <summary>
        /// Set by Register. It stays null before registration, and Blueprint also stays null if
        /// unit creation fails.
        /// </summary>
        public static Faction Faction;
        public static UnitBlueprint Blueprint;

        // 武器（Jarl_Axe）
        const int WeaponId = 1386275079;

        /// <summary>
        /// Color slots for the weapon. The array length also sizes the team-color flags.
        /// </summary>
        static readonly int[] WeaponColors = { 44, 76, 79, 49 };
        /// <summary>
        /// Clothing entity IDs. ClothColors is index-aligned with this array, so both arrays must
        /// keep the same length and order.
        /// </summary>
        static readonly int[] ClothIds =
        {
            253938956, 528053068, 1070973117, 1305854072, 1067677518,
            366634457,2025477200, 241985544, 483264105, 286947794, 1838205446,
        };
        /// <summary>
        /// Per-item color arrays of varying length. Each array also sizes that item's team-color
        /// flags.
        /// </summary>
        static readonly int[][] ClothColors =
        {
            new[]{ 76 }, new[]{ 44 }, new[]{ 46, 76, 76 }, new[]{ 76, 46 },
            new[]{ 76, -1, -1 }, new[]{ 46 }, new[]{ -1, -1 }, new[]{ -1, -1 },
            new[]{ 76, -1 }, new[]{ 45 }, new[]{ 46, 76 },
        };

        public static void Register()
        {
            // The faction must exist first because CreateUnit receives it.
            Faction = SLMATool.CreateFaction(FactionName, null, null, FactionId);
            if (Faction == null) { Debug.LogError("[无头将领] 派系创建失败"); return; }

            Blueprint = SLMATool.CreateUnit(UnitName, null, Faction, WraithFx.Icon());
            if (Blueprint == null) { Debug.LogError("[无头将领] CreateUnit 返回 null"); return; }

            // 无限：血量 / 伤害
            try { Blueprint.health = float.PositiveInfinity; } catch { }
            try { Blueprint.healthMultiplier = 1f; } catch { }
            // With the health multiplier at 1, the infinite base health carries through unchanged.
            try { Blueprint.damageMultiplier = float.PositiveInfinity; } catch { }
            try { Blueprint.massMultiplier = 1f; } catch { }

            // 略大于正常体型
            try { Blueprint.sizeMultiplier = 1.34f; } catch { }
            try { Blueprint.forceNoRandomSize = true; } catch { }

            // Cleared here so the left hand is empty even when the weapon lookup fails and
            // ApplyWeapon returns early.
            try { Blueprint.LeftWeapon = null; } catch { }
            try { SLMATool.UnitCost(Blueprint, 0); } catch { }

            ApplyWeapon(Blueprint);

            ApplyClothes(Blueprint);

            // These values are used only for the summary log. The unit count logs -1 when Units is
            // null.
            string eName = Blueprint.Entity != null ? Blueprint.Entity.Name : "?";
            string baseName = Blueprint.UnitBase != null ? Blueprint.UnitBase.name : "null";
            Debug.Log("[无头将领] 创建完成：Entity=" + eName + " / 模型=" + baseName +
                      " / 派系单位数=" + (Faction.Units != null ? Faction.Units.Length : -1));
        }

        static void ApplyWeapon(UnitBlueprint bp)
        {
            try
            {
                GameObject go = FindWeapon(WeaponId);
                if (go == null) { Debug.LogWarning("[无头将领] 没找到 Jarl_Axe（ID " + WeaponId + "），保持空手"); return; }
                bp.RightWeapon = go;
                bp.LeftWeapon = null;
                bp.holdinigWithTwoHands = true;
                // A fresh PropItemData replaces any existing one, with zero offset and unit scale.
                // Every team-color flag starts false because a new bool array defaults to false.
                var d = new PropItemData();
                d.m_positionOffset = Vector3.zero;
                d.m_scale = Vector3.one;
                d.m_colors = WeaponColors;
                d.m_isTeamColor = new bool[WeaponColors.Length];
                bp.RightWeaponData = d;
                Debug.Log("[无头将领] 武器已套用：" + go.name + " / 双手持握 / 配色槽 " + WeaponColors.Length + " 个");
            }
            catch (Exception e) { Debug.LogError("[无头将领] 武器异常：" + e.Message); }
        }

        /// <summary>
        /// Returns the first GameObject whose WeaponItem entity ID matches. Exceptions in either
        /// pass are swallowed, so a failing SDic pass falls through to the second pass. Null means
        /// neither pass found a match.
        /// </summary>
        static GameObject FindWeapon(int id)
        {
            // 先在 SDic 的 "weapons" 里找武器预制体
            try
            {
                var sd = SLMALoader.SDic;
                if (sd != null && sd.ContainsKey("weapons"))
                {
                    foreach (var kv in sd["weapons"])
                    {
                        var g = kv.Value as GameObject;
                        if (g == null) { continue; }
                        var it = g.GetComponent<WeaponItem>();
                        // The component may sit on a child, so inactive children are searched too.
                        if (it == null) { it = g.GetComponentInChildren<WeaponItem>(true); }
                        if (it == null || it.Entity == null) { continue; }
                        if (it.Entity.GUID.m_ID == id) { return g; }
                    }
                }
            }
            catch { }
            // 找不到再按 GUID 扫所有已加载的 WeaponItem
            try
            {
                // Fallback scan over every loaded WeaponItem. It returns the object that holds the
                // component, which may be a child rather than a root.
                foreach (var it in Resources.FindObjectsOfTypeAll<WeaponItem>())
                {
                    if (it == null || it.Entity == null) { continue; }
                    if (it.Entity.GUID.m_ID == id) { return it.gameObject; }
                }
            }
            catch { }
            return null;
        }

        static void ApplyClothes(UnitBlueprint bp)
        {
            try
            {
                var props = new List<GameObject>();
                var datas = new List<PropItemData>();
                // A prop and its data are added together, so skipping a missing item keeps m_props
                // and m_propData index-aligned.
                for (int i = 0; i < ClothIds.Length; i++)
                {
                    GameObject go = FindCloth(ClothIds[i]);
                    if (go == null) { continue; }          // 找不到就跳过，别塞一坨空壳下去
                    props.Add(go);
                    int[] c = ClothColors[i];
                    var d = new PropItemData();
                    d.m_positionOffset = Vector3.zero;
                    d.m_scale = Vector3.one;
                    d.m_colors = c;
                    d.m_isTeamColor = new bool[c.Length];
                    datas.Add(d);
                }
                // When nothing matched, the blueprint's existing props stay untouched rather than
                // being replaced with empty arrays.
                if (props.Count == 0) { Debug.LogWarning("[无头将领] 服装一件都没匹配到（SDic clothes 里没有这些 ID）"); return; }
                bp.m_props = props.ToArray();
                bp.m_propData = datas.ToArray();
                Debug.Log("[无头将领] 服装已套用 " + props.Count + " / " + ClothIds.Length + " 件");
            }
            catch (Exception e) { Debug.LogError("[无头将领] 服装异常：" + e.Message); }
        }

        /// <summary>
        /// Unlike FindWeapon, this has no fallback scan, so any clothing item absent from SDic is
        /// reported as missing.
        /// </summary>
        static GameObject FindCloth(int id)
        {
            // 沿用和武器同一套扫法，只查 SDic 的 "clothes"
            try
            {
                Dictionary<string, Dictionary<string, object>> sd = SLMALoader.SDic;
                if (sd == null || !sd.ContainsKey("clothes")) { return null; }
                foreach (var kv in sd["clothes"])
                {
                    GameObject g = kv.Value as GameObject;
                    if (g == null) { continue; }
                    PropItem it = g.GetComponent<PropItem>();
                    if (it == null) { it = g.GetComponentInChildren<PropItem>(true); }
                    if (it == null || it.Entity == null) { continue; }
                    if (it.Entity.GUID.m_ID == id) { return g; }
                }
            }
            catch { }
            return null;
        }
    }
}
