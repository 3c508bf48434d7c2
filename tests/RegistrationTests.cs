/*
 * Checks how the plugin registers its faction and unit once content is loaded. It covers the
 * blueprint fields, the weapon found by GUID, the worn props with their colour rows, and the icon
 * texture. Several tests change the content database and call WraithContent.Register again, then
 * undo the change in finally. This matters because the database and WraithContent.Blueprint are
 * shared by every test in the process.
 */
using System.Collections.Generic;
using System.Linq;
using DM;
using Landfall.TABS;
using SLMA;
using StandIn;
using UnityEngine;
using Xunit;

namespace Wraith.Tests
{
    public class RegistrationTests
    {
        /// <summary>
        /// GUID id of the weapon prefab the unit holds. The load log names that weapon Jarl_Axe.
        /// </summary>
        const int AxeId = 1386275079;

        static GameObject Axe()
        {
            // First has no default, so this throws if no weapon prefab has the id.
            return ContentDatabase.Instance().LandfallContentDatabase.Prefabs["weapons"].First(g => g.GetComponent<WeaponItem>().Entity.GUID.m_ID == AxeId);
        }

        [Fact]
        public void RegistersFactionAndUnitOnceContentIsLoaded()
        {
            Plugin.Load();
            // Registration waits for Host.LoadContent in Plugin.Load, so the blueprint was still
            // null after the first 1.5 s.
            Assert.False(Plugin.RegisteredBeforeContent);
            Assert.Contains("武器已套用：Jarl_Axe", Plugin.LoadLog);
            Assert.Contains("服装已套用 7 / 11 件", Plugin.LoadLog);
            Assert.Contains("创建完成：Entity=无头将领", Plugin.LoadLog);

            var db = ContentDatabase.Instance().LandfallContentDatabase;
            var faction = db.Factions.First(f => f.Entity.Name == "X");
            Assert.Equal(10001, faction.Entity.GUID.m_ID);
            var bp = Assert.Single(faction.Units);
            Assert.Contains(bp, ContentDatabase.Instance().GetAllUnitBlueprints());
            Assert.Equal("无头将领", bp.Entity.Name);
            Assert.Same(WraithFx.Icon(), bp.Entity.Icon);
            Assert.Equal(0, bp.cost);
            Assert.Equal(float.PositiveInfinity, bp.health);
            Assert.Equal(float.PositiveInfinity, bp.damageMultiplier);
            Assert.True(bp.holdinigWithTwoHands);
            Assert.Null(bp.LeftWeapon);
            Assert.Equal(4, bp.RightWeaponData.m_colors.Length);
        }

        [Fact]
        public void PlacedUnitHasInfiniteHealthSizeAxeAndClothes()
        {
            Plugin.FreshScene();
            // Last takes the most recently added blueprint with that name, since Register runs
            // again in other tests.
            var bp = ContentDatabase.Instance().GetAllUnitBlueprints().Last(b => b.Entity.Name == "无头将领");
            var unit = Host.Place(bp, Team.Red, Vector3.zero);
            Assert.Equal(float.PositiveInfinity, unit.data.health);
            // Root scale 1.34. The 7 props match the 7 of 11 clothes reported as applied in the
            // load log.
            Assert.Equal(1.34f, unit.transform.localScale.x, 4);
            var weapon = unit.data.rightHand.GetComponentInChildren<WeaponItem>();
            Assert.Equal(AxeId, weapon.Entity.GUID.m_ID);
            Assert.Equal(7, unit.GetComponentsInChildren<PropItem>().Length);
        }

        [Fact]
        public void AxeOutsideSdicIsFoundAmongLoadedWeapons()
        {
            Plugin.Load();
            var weapons = ContentDatabase.Instance().LandfallContentDatabase.Prefabs["weapons"];
            var axe = Axe();
            // The axe is taken out of the weapons list, and SDic lacks it too. Register still
            // returns this exact prefab object, so its search also covers loaded objects outside
            // both lists.
            weapons.Remove(axe);
            try
            {
                Assert.DoesNotContain("Jarl_Axe", SLMALoader.SDic["weapons"].Keys);
                WraithContent.Register();
                Assert.Same(axe, WraithContent.Blueprint.RightWeapon);
            }
            finally { weapons.Add(axe); }
        }

        [Fact]
        public void WithoutAxeUnitRegistersEmptyHandedWithWarning()
        {
            // 场上单位手里的斧头副本也算已加载，所以先换新场景
            Plugin.FreshScene();
            var item = Axe().GetComponent<WeaponItem>();
            var entity = item.Entity;
            // The replacement entity keeps the name Jarl_Axe but not the original GUID, so the
            // warning shows the search goes by id, not by name.
            item.Entity = new DatabaseEntity { Name = "Jarl_Axe" };
            try
            {
                var log = Plugin.Capture(WraithContent.Register);
                Assert.Contains("[Warning] [无头将领] 没找到 Jarl_Axe", log);
                Assert.Null(WraithContent.Blueprint.RightWeapon);
                Assert.Contains("创建完成", log);
            }
            finally
            {
                // Restoring the entity and registering again puts the axe back on
                // WraithContent.Blueprint for later tests.
                item.Entity = entity;
                WraithContent.Register();
            }
        }

        [Fact]
        public void ClothesKeepTheirColourRowsWhenSomeAreMissing()
        {
            Plugin.Load();
            // Expected colour rows keyed by each prop's GUID id, so the check does not depend on
            // prop order.
            var rows = new Dictionary<int, int[]>
            {
                { 253938956, new[] { 76 } }, { 528053068, new[] { 44 } }, { 1070973117, new[] { 46, 76, 76 } },
                { 1305854072, new[] { 76, 46 } }, { 366634457, new[] { 46 } }, { 483264105, new[] { 76, -1 } },
                { 1838205446, new[] { 46, 76 } },
            };
            var bp = WraithContent.Blueprint;
            Assert.Equal(rows.Count, bp.m_props.Length);
            Assert.Equal(bp.m_props.Length, bp.m_propData.Length);
            for (int i = 0; i < bp.m_props.Length; i++)
            {
                int id = bp.m_props[i].GetComponent<PropItem>().Entity.GUID.m_ID;
                // m_propData runs parallel to m_props, and each m_isTeamColor array has one flag
                // per colour entry.
                Assert.Equal(rows[id], bp.m_propData[i].m_colors);
                Assert.Equal(rows[id].Length, bp.m_propData[i].m_isTeamColor.Length);
            }
        }

        [Fact]
        public void IconIsPurpleQuestionMarkOnNearBlack()
        {
            var icon = WraithFx.Icon();
            Assert.Equal(128, icon.texture.width);
            var px = icon.texture.GetPixels32();
            // Glyph and background pixels are counted by exact RGB. Together they must cover every
            // pixel, so no blended edge pixels exist.
            int glyph = px.Count(p => p.r == 196 && p.g == 92 && p.b == 255);
            int ground = px.Count(p => p.r == 14 && p.g == 0 && p.b == 18);
            // 23 个字形格子，每格 9×9
            Assert.Equal(23 * 81, glyph);
            Assert.Equal(px.Length - glyph, ground);
            // 问号的点在下方：纹理从下往上数
            Assert.Equal(196, px[27 * 128 + 54].r);
            Assert.Equal(14, px[27 * 128 + 40].r);
        }
    }
}
