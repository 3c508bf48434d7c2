/*
 * Finds effect prefabs by name and spawns them in four styles: plain, slash, boom and stomp.
 * Prefab is the shared lookup. It checks a static cache, then the loader's effect dictionaries,
 * then Resources folders, then a throttled scan of loaded root objects. Each spawner returns
 * silently when the lookup fails and destroys its clone after at least 0.5 s. Each Any variant
 * spawns the first name in its array that resolves, and SlashAny always adds a procedural slash
 * trail as well. Errors inside spawning are swallowed, so a bad prefab never interrupts the
 * caller.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using Landfall.Modding;
using SLMA;
using TFBGames;
using UnityEngine;

namespace Wraith
{
    /// <summary>
    /// 视效查找，顺序是：缓存 → 游戏自己的视效仓 → Resources.Load 几个常见路径 →
    /// Resources.FindObjectsOfTypeAll 扫描现存的根物体（有些预制体 Load 直接查不到）。
    /// </summary>
    public static class WraithFxLib
    {
        /// <summary>
        /// Keyed by exact name and filled by whichever source finds the prefab first, so repeat
        /// lookups skip the slower searches.
        /// </summary>
        private static readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();
        // 游戏自己的视效仓，按这几个键依次查
        private static readonly string[] DictKeys = { "effects", "explosions", "projectiles", "moves", "props" };

        // 场景实例缓存：FindObjectsOfTypeAll 每次扫几千个对象，每次都扫会掉帧。
        // 节流成每 2 秒最多重扫一次。
        private static List<GameObject> all;
        /// <summary>
        /// Tracked in unscaled time so pausing or slowing the game does not hold the rescan back.
        /// </summary>
        private static float nextRescan;

        public static GameObject Prefab(string name)
        {
            GameObject r;
            // A cached entry whose object has since been destroyed reads as null and falls through
            // to a fresh search.
            if (cache.TryGetValue(name, out r) && r != null) return r;

            // 1️⃣ 游戏自己的视效仓
            try
            {
                // Walks the categories in DictKeys order and returns the first entry whose key
                // equals name by ordinal comparison and whose value is a GameObject. A matching
                // key holding any other type is skipped.
                Dictionary<string, Dictionary<string, object>> sDic = SLMALoader.SDic;
                if (sDic != null)
                {
                    for (int d = 0; d < DictKeys.Length; d++)
                    {
                        // Categories missing from the dictionary are skipped rather than throwing.
                        if (!sDic.ContainsKey(DictKeys[d])) continue;
                        foreach (KeyValuePair<string, object> kv in sDic[DictKeys[d]])
                        {
                            if (!string.Equals(kv.Key, name, System.StringComparison.Ordinal)) continue;
                            GameObject candidate = kv.Value as GameObject;
                            if (candidate == null) continue;
                            cache[name] = candidate;
                            return candidate;
                        }
                    }
                }
            }
            catch { }

            // 2️⃣ 最常见的放置点
            string[] dirs = { "", "Effects/", "Explosions/", "Projectiles/" };
            // Tries name at the resource root, then under each folder, for example "Effects/" +
            // name. The first hit is cached.
            for (int i = 0; i < dirs.Length; i++)
            {
                try
                {
                    GameObject g = Resources.Load<GameObject>(dirs[i] + name);
                    if (g != null)
                    {
                        cache[name] = g;
                        return g;
                    }
                }
                catch { }
            }

            // 3️⃣ 扫现存的根物体（含非激活的）
            if (all == null || Time.unscaledTime >= nextRescan)
            {
                // The list is rebuilt when absent or when 2 s have passed. Between rebuilds,
                // lookups reuse the old list, so an object created after the last scan is seen
                // only after the next rebuild.
                nextRescan = Time.unscaledTime + 2f;
                // A failed scan leaves an empty list, so the loop below simply finds nothing.
                try { all = new List<GameObject>(Resources.FindObjectsOfTypeAll<GameObject>()); }
                catch { all = new List<GameObject>(); }
            }
            for (int i = 0; i < all.Count; i++)
            {
                GameObject g = all[i];
                // Only root objects with exactly this name match. Entries destroyed since the scan
                // read as null and are skipped.
                if (g == null || g.name != name || g.transform.parent != null) continue;
                cache[name] = g;
                return g;
            }

            // Misses are not cached, so an unknown name repeats the searches on every call, though
            // the scan itself stays throttled.
            return null;
        }

        /// <summary>挂一次视效：生成 → 跳过死亡检查 → DoEffect → 到时销毁。</summary>
        public static void Spawn(string name, Vector3 at, float life)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null) return;
            try
            {
                // Random yaw around the vertical axis gives repeated spawns at one spot different
                // facings.
                GameObject fx = Object.Instantiate(prefab, at, Quaternion.Euler(0f, Random.Range(0f, 360f), 0f));
                fx.name = "WraithFx_" + name;
                UnitEffectBase eff = fx.GetComponent<UnitEffectBase>();
                if (eff == null) eff = fx.GetComponentInChildren<UnitEffectBase>();
                if (eff != null)
                {
                    // Separate try blocks mean a failure setting the flag still lets DoEffect run.
                    try { eff.ShouldSkipDeadTests = true; } catch { }
                    try { eff.DoEffect(); } catch { }
                }
                // Lifetime floor: a life of 0 or less still keeps the clone for 0.5 s.
                Object.Destroy(fx, Mathf.Max(0.5f, life));
            }
            catch { }
        }

        // ——— 按名字列表匹配 ———

        /// <summary>按顺序挨个试，第一个取到的就用。</summary>
        public static void SpawnAny(string[] names, Vector3 at, float life)
        {
            // The probe fills the cache, so Spawn's own Prefab call for the chosen name is a cache
            // hit. An empty array spawns nothing.
            for (int i = 0; i < names.Length; i++) if (Prefab(names[i]) != null) { Spawn(names[i], at, life); return; }
        }

        /// <summary>
        /// 斩击视效：朝向相机、随机倾斜地生成预制体，停掉它自带的清除/延时/定身组件，
        /// 爆炸伤害和推力置零后再引爆，全部子物体与渲染器打开，放大后按 life 销毁。
        /// </summary>
        public static void Slash(string name, Vector3 at, float life)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null) return;
            try
            {
                Camera cam = Camera.main;
                // Facing the camera with a random roll of ±35° keeps the slash visible from any
                // view. Without a main camera it falls back to a random yaw.
                Quaternion rot = cam != null
                    ? cam.transform.rotation * Quaternion.Euler(0f, 0f, Random.Range(-35f, 35f))
                    : Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
                GameObject fx = Object.Instantiate(prefab, at, rot);
                fx.name = "WraithSlash_" + name;
                fx.SetActive(true);   // 源物体可能未激活，克隆出来会继承 inactive
                UnitEffectBase eff = fx.GetComponent<UnitEffectBase>();
                if (eff == null) eff = fx.GetComponentInChildren<UnitEffectBase>();
                if (eff != null)
                {
                    try { eff.ShouldSkipDeadTests = true; } catch { }
                    try { eff.DoEffect(); } catch { }
                }

                // 停掉自带的清除、延时、定身等组件，寿命由 life 统一管
                foreach (MonoBehaviour mb in fx.GetComponentsInChildren<MonoBehaviour>(true))
                {
                    // UnitEffectBase is skipped so the effect started above keeps running.
                    // Matching is by exact type name, so any type not listed stays enabled.
                    if (mb == null || mb is UnitEffectBase) continue;
                    string tn = mb.GetType().Name;
                    if (tn == "RemoveAfterSeconds" || tn == "DelayEvent" || tn == "GoToBodyPart" || tn == "FindDataHandler" || tn == "FreezeBody" || tn == "UnitDontWalkFor")
                        try { mb.enabled = false; } catch { }
                }

                // 伤害、推力置零后再引爆：只留视觉，不伤人
                foreach (Explosion ex in fx.GetComponentsInChildren<Explosion>(true)) if (ex != null) { try { ex.damage = 0f; } catch { } try { ex.force = 0f; } catch { } try { ex.Explode(); } catch { } }

                // 子物体全部激活、渲染器全部打开
                foreach (Transform tf in fx.GetComponentsInChildren<Transform>(true)) if (tf != null && !tf.gameObject.activeSelf) { try { tf.gameObject.SetActive(true); } catch { } }
                foreach (Renderer r in fx.GetComponentsInChildren<Renderer>(true)) if (r != null) { try { r.enabled = true; } catch { } }
                // Applied last and absolute, so the clone is 1.6 times unit scale whatever the
                // prefab's own scale was.
                fx.transform.localScale = Vector3.one * 1.6f;
                Object.Destroy(fx, Mathf.Max(0.5f, life));
            }
            catch { }
        }

        public static void SlashAny(string[] names, Vector3 at, float life)
        {
            bool slashed = false;
            for (int i = 0; i < names.Length; i++)
                if (Prefab(names[i]) != null) { Slash(names[i], at, life); slashed = true; break; }

            // 程序刀光每次都叠上
            SlashTrail(at, life);
            // Logged only when no name resolved; the procedural trail above is then the only
            // visual.
            if (!slashed) WraithDefense.Log("斩击：原版预制体没取到，已用程序刀光兜底");
        }

        /// <summary>
        /// 程序生成的刀光：两条交叉的 LineRenderer（朝向相机、±38° 倾斜），由 WraithSlashFade 淡出。
        /// </summary>
        private static void SlashTrail(Vector3 at, float life)
        {
            try
            {
                // Falls back through three shaders. If none is found, no trail is drawn.
                Shader sh = Shader.Find("Sprites/Default");
                if (sh == null) sh = Shader.Find("Particles/Standard Unlit");
                if (sh == null) sh = Shader.Find("Unlit/Color");
                if (sh == null) return;

                Camera cam = Camera.main;
                Quaternion rot = cam != null ? cam.transform.rotation : Quaternion.identity;
                // The fade is clamped to 0.35–0.8 s: a life of 1.5 fades in 0.8 s and a life of
                // 0.2 in 0.35 s.
                float fade = Mathf.Clamp(life, 0.35f, 0.8f);

                for (int i = 0; i < 2; i++)
                {
                    GameObject go = new GameObject("WraithSlashTrail");
                    go.transform.position = at;
                    // Rolled -38° and +38° from the camera's view, the two strokes cross in an X.
                    go.transform.rotation = rot * Quaternion.Euler(0f, 0f, i == 0 ? -38f : 38f);
                    go.transform.localScale = Vector3.one * 1.6f;

                    LineRenderer lr = go.AddComponent<LineRenderer>();
                    lr.useWorldSpace = false;
                    lr.positionCount = 3;
                    // Local points run from (-1.15, 0.85) through the origin to (1.15, -0.85).
                    // Since useWorldSpace is off, the 1.6 scale stretches each stroke to about 3.7
                    // by 2.7 units.
                    lr.SetPosition(0, new Vector3(-1.15f, 0.85f, 0f));
                    lr.SetPosition(1, new Vector3(0f, 0f, 0f));
                    lr.SetPosition(2, new Vector3(1.15f, -0.85f, 0f));
                    lr.startWidth = 0.2f;
                    lr.endWidth = 0.01f;
                    lr.numCapVertices = 3;
                    lr.numCornerVertices = 3;
                    lr.startColor = new Color(0.8f, 0.92f, 1f, 1f);
                    // End alpha is 0, so each stroke tapers from opaque pale blue to transparent
                    // purple along its length.
                    lr.endColor = new Color(0.85f, 0.35f, 1f, 0f);

                    // Each line gets its own material instance.
                    Material mat = new Material(sh);
                    try { mat.color = Color.white; } catch { }
                    lr.material = mat;
                    // Hands the renderer and the clamped fade time to WraithSlashFade.
                    go.AddComponent<WraithSlashFade>().Init(lr, fade);
                }
            }
            catch { }
        }

        /// <summary>爆炸视效：原样生成、按 scale 放大，到时销毁。</summary>
        public static void Boom(string name, Vector3 at, float scale, float life)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null) return;
            try
            {
                GameObject fx = Object.Instantiate(prefab, at, Quaternion.identity);
                fx.name = "WraithBoom_" + name;
                // Scale below 0.5 is raised to 0.5, so a zero scale never makes the effect vanish.
                fx.transform.localScale = Vector3.one * Mathf.Max(0.5f, scale);
                Object.Destroy(fx, Mathf.Max(0.5f, life));
            }
            catch { }
        }

        public static void BoomAny(string[] names, Vector3 at, float scale, float life)
        {
            for (int i = 0; i < names.Length; i++) if (Prefab(names[i]) != null) { Boom(names[i], at, scale, life); return; }
        }

        /// <summary>踏地视效：平放生成，关掉贴地材质组件，爆炸伤害与推力置零，到时销毁。</summary>
        public static void Stomp(string name, Vector3 at, float scale, float life)
        {
            GameObject prefab = Prefab(name);
            if (prefab == null) return;
            try
            {
                // A 90° turn about x lays the prefab flat on the ground.
                GameObject fx = Object.Instantiate(prefab, at, Quaternion.Euler(90f, 0f, 0f));
                fx.name = "WraithStomp_" + name;
                fx.transform.localScale = Vector3.one * Mathf.Max(0.5f, scale);

                // Ground-material components are turned off, including on inactive children,
                // before anything else runs.
                foreach (ApplyMapGroundMaterial gm in fx.GetComponentsInChildren<ApplyMapGroundMaterial>(true))
                    if (gm != null) { try { gm.enabled = false; } catch { } }

                // Every Explosion is zeroed, inactive children's too.
                foreach (Explosion ex in fx.GetComponentsInChildren<Explosion>(true))
                    if (ex != null)
                    {
                        try { ex.damage = 0f; } catch { }
                        try { ex.force = 0f; } catch { }
                    }
                Object.Destroy(fx, Mathf.Max(0.5f, life));
            }
            catch { }
        }

        public static void StompAny(string[] names, Vector3 at, float scale, float life)
        {
            // Same first-match rule as SpawnAny: only the first resolvable name is stomped.
            for (int i = 0; i < names.Length; i++) if (Prefab(names[i]) != null) { Stomp(names[i], at, scale, life); return; }
        }
    }
}
