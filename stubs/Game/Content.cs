// Stand-in for the game's content: blueprints, factions, items, the content database and the
// placeholder prefabs it loads (blank art), written from src/'s calls.
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace Landfall.TABS
{
    public struct DatabaseID
    {
        public int m_ID;
    }

    public class DatabaseEntity
    {
        public string Name;
        public DatabaseID GUID;
        public Sprite Icon;
    }

    public class WeaponItem : MonoBehaviour
    {
        public DatabaseEntity Entity;
    }

    public class PropItem : MonoBehaviour
    {
        public DatabaseEntity Entity;
    }

    public class PropItemData
    {
        public Vector3 m_positionOffset;
        public Vector3 m_scale = Vector3.one;
        public int[] m_colors;
        public bool[] m_isTeamColor;
    }

    public class Faction
    {
        public DatabaseEntity Entity;
        public UnitBlueprint[] Units;
    }

    public class UnitBlueprint
    {
        public DatabaseEntity Entity;
        public GameObject UnitBase;
        public float health = 100f, healthMultiplier = 1f, damageMultiplier = 1f, massMultiplier = 1f, sizeMultiplier = 1f;
        public bool forceNoRandomSize;
        public int cost = 100;
        public GameObject LeftWeapon, RightWeapon;
        public bool holdinigWithTwoHands;
        public PropItemData RightWeaponData;
        public GameObject[] m_props = new GameObject[0];
        public PropItemData[] m_propData = new PropItemData[0];

        internal UnitBlueprint Copy()
        {
            var bp = (UnitBlueprint)MemberwiseClone();
            bp.m_props = (GameObject[])m_props.Clone();
            bp.m_propData = (PropItemData[])m_propData.Clone();
            return bp;
        }

        // 由模型造出一个完整单位：数据、生命、武器与服装
        public void Spawn(Vector3 position, Quaternion rotation, Team team, ref Unit unit, float sizeScale, bool frozen, bool placedByPlayer, int variant, Transform parent)
        {
            var go = Object.Instantiate(UnitBase, position, rotation, parent);
            go.name = Entity.Name;
            float size = sizeMultiplier * sizeScale * (forceNoRandomSize ? 1f : Random.Range(0.9f, 1.1f));
            go.transform.localScale = Vector3.one * size;

            var data = go.GetComponent<DataHandler>();
            unit = go.AddComponent<Unit>();
            unit.unitBlueprint = this;
            unit.Team = team;
            unit.data = data;
            data.unit = unit;
            data.healthHandler = go.AddComponent<HealthHandler>();
            data.maxHealth = data.health = health * healthMultiplier;
            go.AddComponent<Landfall.TABS.AI.UnitAPI>();
            go.AddComponent<WeaponHandler>();
            go.AddComponent<UnitSounds>();
            foreach (var rb in go.GetComponentsInChildren<Rigidbody>()) { rb.isKinematic = frozen; }

            Hold(RightWeapon, RightWeaponData, data.rightHand);
            Hold(LeftWeapon, null, data.leftHand);
            for (int i = 0; i < m_props.Length; i++) { Hold(m_props[i], i < m_propData.Length ? m_propData[i] : null, data.torso); }
        }

        static void Hold(GameObject prefab, PropItemData d, Transform at)
        {
            if (prefab == null || at == null) { return; }
            var item = Object.Instantiate(prefab, at.position, at.rotation, at);
            if (d == null) { return; }
            item.transform.localPosition = d.m_positionOffset;
            item.transform.localScale = d.m_scale;
        }
    }

    public class LandfallContentDatabase
    {
        public readonly List<UnitBlueprint> Units = new List<UnitBlueprint>();
        public readonly List<Faction> Factions = new List<Faction>();
        // 分类 → 预制体（weapons / clothes / effects）
        public readonly Dictionary<string, List<GameObject>> Prefabs = new Dictionary<string, List<GameObject>>();

        static Material standard;

        // 占位内容：白模人形、几把武器、一部分服装与技能用到的视效
        internal static LandfallContentDatabase Load()
        {
            standard = new Material(Shader.Find("Standard"));
            var db = new LandfallContentDatabase();
            var weapons = new List<GameObject> { Item<WeaponItem>("Jarl_Axe", 1386275079), Item<WeaponItem>("Sword", 1001), Item<WeaponItem>("Spear", 1002) };
            var clothes = new List<GameObject> { Item<PropItem>("Hat", 1003) };
            foreach (var id in new[] { 253938956, 528053068, 1070973117, 1305854072, 366634457, 483264105, 1838205446 })
            {
                clothes.Add(Item<PropItem>("Cloth_" + id, id));
            }
            var effects = new List<GameObject>();
            foreach (var n in new[] { "E_Shogun_Slash", "E_ExplosionBombDrop", "E_FireEffect", "E_Enrage", "E_ExplosionSamuraiGiantStomp", "E_ExplosionTreeGiant" })
            {
                effects.Add(Effect(n));
            }
            // 有的视效只放在 Resources 下，有的只作为已加载的根物体存在
            Resources.paths["Effects/E_ColdSnap"] = Effect("E_ColdSnap");
            Effect("E_Pharaoh");
            db.Prefabs["weapons"] = weapons;
            db.Prefabs["clothes"] = clothes;
            db.Prefabs["effects"] = effects;

            var humanoid = new UnitBlueprint { Entity = new DatabaseEntity { Name = "Humanoid" }, UnitBase = Humanoid() };
            db.Units.Add(humanoid);
            db.Factions.Add(new Faction { Entity = new DatabaseEntity { Name = "Tribal" }, Units = new[] { humanoid } });
            return db;
        }

        static GameObject Asset(GameObject go)
        {
            Engine.MakeAsset(go);
            return go;
        }

        static GameObject Item<T>(string name, int id) where T : Component
        {
            var go = new GameObject(name);
            go.AddComponent<MeshRenderer>().sharedMaterial = standard;
            var e = new DatabaseEntity { Name = name, GUID = new DatabaseID { m_ID = id } };
            var item = go.AddComponent<T>();
            if (item is WeaponItem w) { w.Entity = e; } else { ((PropItem)(object)item).Entity = e; }
            return Asset(go);
        }

        static GameObject Effect(string name)
        {
            var go = new GameObject(name);
            go.AddComponent<UnitEffectBase>();
            go.AddComponent<Explosion>();
            go.AddComponent<Landfall.Modding.ApplyMapGroundMaterial>();
            var child = new GameObject("Flash");
            child.AddComponent<MeshRenderer>().sharedMaterial = standard;
            child.transform.SetParent(go.transform, false);
            return Asset(go);
        }

        // 十个身体部件，各带网格、刚体与碰撞体；头上另有脸和眼睛
        static GameObject Humanoid()
        {
            var root = new GameObject("Humanoid");
            var d = root.AddComponent<DataHandler>();
            d.head = Part(root, "Head", new Vector3(0f, 1.75f, 0f), 0.3f);
            d.torso = Part(root, "Torso", new Vector3(0f, 1.2f, 0f), 0.5f);
            d.leftArm = Part(root, "LeftArm", new Vector3(-0.4f, 1.3f, 0f), 0.2f);
            d.rightArm = Part(root, "RightArm", new Vector3(0.4f, 1.3f, 0f), 0.2f);
            d.leftHand = Part(root, "LeftHand", new Vector3(-0.45f, 0.9f, 0f), 0.12f);
            d.rightHand = Part(root, "RightHand", new Vector3(0.45f, 0.9f, 0f), 0.12f);
            d.legLeft = Part(root, "LegLeft", new Vector3(-0.15f, 0.55f, 0f), 0.22f);
            d.legRight = Part(root, "LegRight", new Vector3(0.15f, 0.55f, 0f), 0.22f);
            d.footLeft = Part(root, "FootLeft", new Vector3(-0.15f, 0.1f, 0f), 0.15f);
            d.footRight = Part(root, "FootRight", new Vector3(0.15f, 0.1f, 0f), 0.15f);
            d.mainRig = d.torso.GetComponent<Rigidbody>();
            Mesh(d.head, "Face", new Vector3(0f, 0f, 0.1f), 0.9f);
            Mesh(d.head, "EyeLeft", new Vector3(-0.2f, 0.15f, 0.5f), 0.15f);
            return Asset(root);
        }

        static Transform Mesh(Transform parent, string name, Vector3 at, float size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshRenderer>().sharedMaterial = standard;
            return go.transform;
        }

        static Transform Part(GameObject root, string name, Vector3 at, float size)
        {
            var t = Mesh(root.transform, name, at, size);
            t.gameObject.AddComponent<Rigidbody>();
            t.gameObject.AddComponent<Collider>();
            return t;
        }
    }
}

namespace DM
{
    public class ContentDatabase
    {
        static readonly ContentDatabase instance = new ContentDatabase();
        public static ContentDatabase Instance() { return instance; }

        // 游戏加载完内容之前为 null
        public LandfallContentDatabase LandfallContentDatabase { get; internal set; }

        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints()
        {
            return LandfallContentDatabase == null ? new UnitBlueprint[0] : LandfallContentDatabase.Units.ToArray();
        }
    }
}
