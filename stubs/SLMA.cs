// A small working replacement for the SLMA modding library: it adds factions and units to the
// game's content database and lists the database's prefabs by category.
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace SLMA
{
    public static class SLMATool
    {
        static int nextId = 900000;

        static LandfallContentDatabase Db() { return DM.ContentDatabase.Instance().LandfallContentDatabase; }

        public static Faction CreateFaction(string name, UnitBlueprint[] units, Sprite icon, int id)
        {
            var f = new Faction
            {
                Entity = new DatabaseEntity { Name = name, GUID = new DatabaseID { m_ID = id }, Icon = icon },
                Units = units ?? new UnitBlueprint[0],
            };
            Db().Factions.Add(f);
            return f;
        }

        // 没给模型时复制基础人形
        public static UnitBlueprint CreateUnit(string name, UnitBlueprint unitBase, Faction faction, Sprite icon)
        {
            var db = Db();
            var bp = (unitBase ?? db.Units[0]).Copy();
            bp.Entity = new DatabaseEntity { Name = name, GUID = new DatabaseID { m_ID = ++nextId }, Icon = icon };
            db.Units.Add(bp);
            var units = new List<UnitBlueprint>(faction.Units) { bp };
            faction.Units = units.ToArray();
            return bp;
        }

        public static void UnitCost(UnitBlueprint blueprint, int cost) { blueprint.cost = cost; }
    }

    public static class SLMALoader
    {
        // 分类 → 名字 → 预制体，取自内容数据库
        public static Dictionary<string, Dictionary<string, object>> SDic
        {
            get
            {
                var db = DM.ContentDatabase.Instance().LandfallContentDatabase;
                if (db == null) { return null; }
                var dic = new Dictionary<string, Dictionary<string, object>>();
                foreach (var kv in db.Prefabs)
                {
                    var byName = new Dictionary<string, object>();
                    foreach (var go in kv.Value) { if (go != null) { byName[go.name] = go; } }
                    dic[kv.Key] = byName;
                }
                return dic;
            }
        }
    }
}
