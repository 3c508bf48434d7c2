/*
 * Turns a battle unit into a purple, faceless figure that cannot lose health. Attach adds this
 * component plus two companions; Start and then Update retry TryBuild every quarter second until
 * the unit and its data are found. TryBuild runs the appearance steps once, in order: choose an
 * eye source, tint the renderers, hide the head, copy eyes onto the body, add hand particles and
 * shrink the head. After that, each frame resets health, and every half second the head is hidden
 * and shrunk again. The unit's Renderers, its head list and the per-renderer material copies are
 * the shared state, and the copies are destroyed with the component.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using UnityEngine;

namespace Wraith
{
    public class WraithBody : MonoBehaviour
    {
        // 自下而上三段渐变（深紫 → 紫 → 亮紫）
        private static readonly Color Low = new Color(0.043f, 0f, 0.024f);
        private static readonly Color Mid = new Color(0.169f, 0f, 0.125f);
        private static readonly Color High = new Color(0.294f, 0.043f, 0.247f);

        private Unit unit;
        private DataHandler data;
        private readonly List<Renderer> headRenderers = new List<Renderer>();
        private bool built;
        private float retry;
        private float rehideNext;
        private int eyesMade;
        private Material eyeMaterial;
        // Paint 取得的每渲染器材质副本，销毁时一并释放
        private readonly List<Material> painted = new List<Material>();

        /// <summary>
        /// Shared by every unit using this component, built lazily on first use and never destroyed
        /// here.
        /// </summary>
        private static Material handMat;
        private static Texture2D dotTex;

        /// <summary>
        /// Returns early on null or if a WraithBody is already present, so calling it twice on one
        /// unit does not stack duplicate components.
        /// </summary>
        public static void Attach(Unit u)
        {
            if (u == null) return;
            if (u.GetComponent<WraithBody>() != null) return;
            u.gameObject.AddComponent<WraithBody>();
            u.gameObject.AddComponent<WraithOutline>();
            u.gameObject.AddComponent<WraithSound>();
        }

        void Start()
        {
            TryBuild();
        }

        void OnDestroy()
        {
            for (int i = 0; i < painted.Count; i++) if (painted[i] != null) Destroy(painted[i]);
        }

        /// <summary>
        /// Uses unscaled time, so retries and re-hiding keep their pace even when the game's time
        /// scale is slowed or zero.
        /// </summary>
        void Update()
        {
            if (!built)
            {
                if (Time.unscaledTime < retry) return;
                retry = Time.unscaledTime + 0.25f;   // 每 0.25 秒重试，直到找到单位数据
                TryBuild();
                return;
            }
            if (data == null) return;
            InfiniteHealth();
            // Rehide and ShrinkHead repeat every 0.5 s, so a renderer turned back on or a head
            // scale reset elsewhere is undone within half a second.
            if (Time.unscaledTime >= rehideNext)
            {
                rehideNext = Time.unscaledTime + 0.5f;
                Rehide();
                ShrinkHead();
            }
        }

        /// <summary>
        /// Either lookup can come up empty early in the unit's life; returning without setting
        /// built lets Update try again later.
        /// </summary>
        private void TryBuild()
        {
            if (built) return;
            if (unit == null) unit = GetComponentInParent<Unit>();
            if (unit == null) unit = GetComponent<Unit>();
            if (unit == null) return;
            data = unit.data;
            if (data == null) return;
            // Set before the appearance steps, so they run at most once even if one of them throws
            // partway through.
            built = true;

            // 先做全部外观
            GameObject eyeSrc = FindEyeSource();
            Paint();
            HideHead();
            ScatterEyes(eyeSrc);
            AddHandParticles();
            ShrinkHead();

            Debug.Log("[Wraith] 外观就绪（眼睛 " + eyesMade + " 只）");
        }

        // —— 染色 ——
        private void Paint()
        {
            // Includes inactive children. The first loop finds the vertical span of the enabled
            // renderers so each part can be coloured by its relative height.
            Renderer[] rs = GetComponentsInChildren<Renderer>(true);
            if (rs.Length == 0) return;
            float minY = float.MaxValue, maxY = float.MinValue;
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] == null || !rs[i].enabled) continue;
                minY = Mathf.Min(minY, rs[i].bounds.min.y);
                maxY = Mathf.Max(maxY, rs[i].bounds.max.y);
            }
            // With no usable bounds the span defaults to a 2-unit band starting at the unit's
            // position, which also avoids dividing by zero below.
            if (maxY <= minY) { minY = transform.position.y; maxY = minY + 2f; }

            for (int r = 0; r < rs.Length; r++)
            {
                Renderer rr = rs[r];
                if (rr == null || !rr.enabled) continue;
                // Trails, lines and particle renderers are skipped, as are weapons, which keep
                // their own colours.
                if (rr is TrailRenderer || rr is LineRenderer || rr is ParticleSystemRenderer) continue;
                try { if (rr.GetComponentInParent<WeaponItem>() != null) continue; } catch { }
                // n is 0 at the lowest point and 1 at the top. For example n = 0.25 gives halfway
                // between Low and Mid, and n = 0.75 gives halfway between Mid and High.
                float n = Mathf.Clamp01((rr.bounds.center.y - minY) / (maxY - minY));
                Color c = n < 0.5f ? Color.Lerp(Low, Mid, n * 2f) : Color.Lerp(Mid, High, (n - 0.5f) * 2f);
                // materials returns copies for this renderer only, so other units sharing the
                // asset keep their colour. The copies are kept and destroyed with this unit.
                Material[] mats = rr.materials;
                painted.AddRange(mats);
                for (int mi = 0; mi < mats.Length; mi++)
                {
                    Material m = mats[mi];
                    if (m == null) continue;
                    try { m.color = c; } catch { }
                    try { if (m.HasProperty("_Color")) m.SetColor("_Color", c); } catch { }
                    // Emission takes 45% of the red and blue channels with green set to zero; each
                    // property is written only if the shader has it.
                    try { if (m.HasProperty("_EmissionColor")) { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(c.r * 0.45f, 0, c.b * 0.45f)); } } catch { }
                }
                try
                {
                    // The property block also sets _Color and _BaseColor, covering shaders that
                    // read the colour from the block rather than the material.
                    MaterialPropertyBlock b = new MaterialPropertyBlock();
                    rr.GetPropertyBlock(b);
                    b.SetColor("_Color", c);
                    b.SetColor("_BaseColor", c);
                    rr.SetPropertyBlock(b);
                }
                catch { }
            }
        }

        // —— 藏起所有“脸”部件 ——
        private void HideHead()
        {
            headRenderers.Clear();
            Renderer[] all = GetComponentsInChildren<Renderer>(true);
            // 1) 头骨架下的所有非衣物 mesh
            if (data.head != null)
            {
                // First pass: every renderer under the head bone except clothing and props.
                Renderer[] inHead = data.head.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < inHead.Length; i++)
                    if (!IsCloth(inHead[i])) AddHead(inHead[i]);
            }
            // 2) 名字带 head/hair/skull/neck 的，或挂在头部件下的，是脸饰（耳朵、面罩等）
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null || IsCloth(r)) continue;
                string n = r.gameObject.name.ToLower();
                if (n.Contains("head") || n.Contains("hair") || n.Contains("skull") || n.Contains("neck"))
                {
                    AddHead(r);
                    continue;
                }
                // Walks up to, but not including, this unit's root, so a renderer under any
                // ancestor whose name contains "head" is hidden.
                Transform p = r.transform.parent;
                while (p != null && p != transform)
                {
                    if (p.name.ToLower().Contains("head")) { AddHead(r); break; }
                    p = p.parent;
                }
            }
            Rehide();
        }

        private void AddHead(Renderer r)
        {
            if (r == null) return;
            if (r is TrailRenderer || r is LineRenderer) return;
            // The list is checked linearly, so a renderer matched by both passes is stored once.
            if (headRenderers.Contains(r)) return;
            headRenderers.Add(r);
        }

        private void Rehide()
        {
            // Remembers the previous Bypass value and restores it in finally, so it comes back
            // even if disabling throws.
            bool b = WraithDefense.Bypass; WraithDefense.Bypass = true;
            try
            {
                for (int i = 0; i < headRenderers.Count; i++)
                {
                    Renderer r = headRenderers[i];
                    if (r == null) continue;
                    try { r.enabled = false; } catch { }
                    // Both enabled and forceRenderingOff are set, so turning only one of them back
                    // on still leaves the part invisible.
                    try { r.forceRenderingOff = true; } catch { }
                }
            }
            finally { WraithDefense.Bypass = b; }
        }

        // —— 头骨架缩成 0 ——
        private void ShrinkHead()
        {
            if (data == null) return;
            Transform h = data.head;
            if (h == null) return;
            try { h.localScale = Vector3.zero; } catch { }
        }

        /// <summary>
        /// A renderer counts as clothing when a PropItem sits on it or an ancestor; a null renderer
        /// is not clothing.
        /// </summary>
        private static bool IsCloth(Renderer r)
        {
            if (r == null) return false;
            try { if (r.GetComponentInParent<PropItem>() != null) return true; } catch { }
            return false;
        }

        // —— 眼睛：优先眼部件，否则头上第一个非衣物部件；复制后散落在身体各部位 ——
        private GameObject FindEyeSource()
        {
            // Prefers a head renderer whose object name contains "eye"; otherwise falls back to
            // the first non-clothing head renderer. Returns null when there is no head or no
            // match.
            if (data.head == null) return null;
            Renderer[] all = data.head.GetComponentsInChildren<Renderer>(true);
            GameObject fallback = null;
            for (int i = 0; i < all.Length; i++)
            {
                Renderer r = all[i];
                if (r == null || IsCloth(r)) continue;
                if (r.gameObject.name.ToLower().Contains("eye"))
                {
                    eyeMaterial = r.sharedMaterial;
                    return r.gameObject;
                }
                if (fallback == null)
                {
                    fallback = r.gameObject;
                    eyeMaterial = r.sharedMaterial;
                }
            }
            return fallback;
        }

        private void ScatterEyes(GameObject src)
        {
            if (src == null) return;
            // Unassigned body parts are skipped. The torso gets 10 eyes and every other part 3, so
            // at most 34 eyes per unit.
            Transform[] ts = { data.torso, data.leftArm, data.rightArm, data.leftHand, data.rightHand, data.legLeft, data.legRight, data.footLeft, data.footRight };
            for (int ti = 0; ti < ts.Length; ti++)
            {
                Transform t = ts[ti];
                if (t == null) continue;
                Renderer br = t.GetComponentInChildren<Renderer>();
                if (br == null) continue;
                Bounds b = br.bounds;
                // Size comes from 55% of the smaller of the x and y extents, with a floor of 0.06.
                // For example extents 0.2 and 0.3 give 0.11.
                float scale = Mathf.Max(0.06f, Mathf.Min(b.extents.x, b.extents.y) * 0.55f);
                int count = (t == data.torso) ? 10 : 3;
                for (int i = 0; i < count; i++)
                {
                    Vector3 dir = UnityEngine.Random.onUnitSphere;
                    // Vertical component is forced into 0.2–0.8 before normalising, so eyes sit on
                    // the upper half of each part.
                    dir.y = Mathf.Abs(dir.y) * 0.6f + 0.2f; dir.Normalize();
                    // Places the eye just outside the part's bounding ellipsoid, 2% beyond its
                    // surface along dir.
                    Vector3 pos = b.center + Vector3.Scale(dir, b.extents) * 1.02f;
                    try
                    {
                        // Parented to the body part so the eye moves with it.
                        GameObject eye = UnityEngine.Object.Instantiate(src, pos, Quaternion.LookRotation(dir), t);
                        // The copy's Rigidbody, colliders and script components are removed so it
                        // is only a visual.
                        Rigidbody rb = eye.GetComponent<Rigidbody>();
                        if (rb != null) UnityEngine.Object.Destroy(rb);
                        Collider[] cs = eye.GetComponentsInChildren<Collider>(true);
                        for (int ci = 0; ci < cs.Length; ci++) if (cs[ci] != null) UnityEngine.Object.Destroy(cs[ci]);
                        MonoBehaviour[] bs = eye.GetComponentsInChildren<MonoBehaviour>(true);
                        for (int mi = 0; mi < bs.Length; mi++)
                        {
                            if (bs[mi] == null) continue;
                            string nm = bs[mi].GetType().Name;
                            if (nm == "MeshRenderer" || nm == "Transform") continue;
                            UnityEngine.Object.Destroy(bs[mi]);
                        }
                        Renderer[] rs = eye.GetComponentsInChildren<Renderer>(true);
                        for (int ri = 0; ri < rs.Length; ri++)
                        {
                            if (rs[ri] == null) continue;
                            // The source was hidden by HideHead, so the copy starts disabled and
                            // forced off; both flags are cleared here. These copies are not in
                            // headRenderers, so Rehide leaves them visible.
                            rs[ri].enabled = true;
                            try { rs[ri].forceRenderingOff = false; } catch { }
                            if (eyeMaterial != null)
                            {
                                try { rs[ri].sharedMaterial = eyeMaterial; } catch { }
                            }
                        }
                        eye.name = "WraithEye";
                        // Continuing the example, 0.11 × 1.6 = 0.176, clamped up to 0.35, so the
                        // copy is 35% of the source's scale.
                        eye.transform.localScale = eye.transform.localScale * Mathf.Clamp(scale * 1.6f, 0.35f, 1.2f);
                        eyesMade++;
                    }
                    catch { }
                }
            }
        }

        // —— 手部紫粒子 ——
        private void AddHandParticles()
        {
            // Falls back to the arm when the hand is missing; if both are null, that side gets no
            // effect.
            AddHandParticles(data.leftHand != null ? data.leftHand : data.leftArm, "L");
            AddHandParticles(data.rightHand != null ? data.rightHand : data.rightArm, "R");
        }

        private void AddHandParticles(Transform hand, string side)
        {
            if (hand == null) return;
            try
            {
                GameObject go = new GameObject("WraithHandFx_" + side);
                go.transform.SetParent(hand, false);
                go.transform.localPosition = Vector3.zero;

                ParticleSystem ps = go.AddComponent<ParticleSystem>();
                ParticleSystem.MainModule main = ps.main;
                main.startLifetime = 0.85f;
                main.startSpeed = 0.55f;
                main.startSize = 0.16f;
                main.startColor = new ParticleSystem.MinMaxGradient(new Color(0.72f, 0.12f, 1f, 0.95f), new Color(0.35f, 0.02f, 0.55f, 0.85f));
                // World simulation lets emitted particles trail behind the moving hand instead of
                // following it.
                main.simulationSpace = ParticleSystemSimulationSpace.World;
                main.maxParticles = 120;

                ParticleSystem.EmissionModule em = ps.emission;
                em.enabled = true;
                // At 28 per second with a 0.85 s lifetime, about 24 particles are alive per hand,
                // well below the cap of 120.
                em.rateOverTime = 28f;
                ParticleSystem.ShapeModule shape = ps.shape;
                shape.enabled = true;
                shape.shapeType = ParticleSystemShapeType.Sphere;
                shape.radius = 0.09f;
                ParticleSystem.SizeOverLifetimeModule sz = ps.sizeOverLifetime;
                sz.enabled = true;
                // Particles shrink from full start size to 10% over their lifetime.
                sz.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.EaseInOut(0f, 1f, 1f, 0.1f));
                ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
                col.enabled = true;
                Gradient grad = new Gradient();
                grad.SetKeys(
                    new GradientColorKey[] { new GradientColorKey(new Color(0.75f, 0.15f, 1f), 0f), new GradientColorKey(new Color(0.3f, 0.02f, 0.5f), 1f) },
                    new GradientAlphaKey[] { new GradientAlphaKey(0.95f, 0f), new GradientAlphaKey(0f, 1f) });
                col.color = new ParticleSystem.MinMaxGradient(grad);

                ParticleSystemRenderer r = go.GetComponent<ParticleSystemRenderer>();
                r.renderMode = ParticleSystemRenderMode.Billboard;
                r.material = ParticleMat();
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
                ps.Play();
            }
            catch (Exception e) { Debug.LogWarning("[Wraith] 手部粒子失败：" + e.Message); }
        }

        private static Material ParticleMat()
        {
            if (handMat != null) return handMat;
            // Tries three shaders in turn and keeps the first one found.
            Shader sh = Shader.Find("Particles/Standard Unlit");
            if (sh == null) sh = Shader.Find("Legacy Shaders/Particles/Additive");
            if (sh == null) sh = Shader.Find("Sprites/Default");
            handMat = new Material(sh);
            handMat.name = "WraithHandMat";
            handMat.mainTexture = Dot();
            return handMat;
        }

        /// <summary>
        /// Builds a 32×32 white texture whose alpha falls off with distance from the centre and is
        /// squared. A pixel next to the centre gets alpha near 232; the corners and edge midpoints
        /// get 0.
        /// </summary>
        private static Texture2D Dot()
        {
            if (dotTex != null) return dotTex;
            dotTex = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            dotTex.wrapMode = TextureWrapMode.Clamp;
            Color32[] px = new Color32[32 * 32];
            // 15.5 is the centre of the pixel grid, so the falloff is symmetric across the 32
            // pixels.
            float c = 15.5f;
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float dx = (x - c) / c, dy = (y - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float a = Mathf.Clamp01(1f - d);
                    a = a * a;
                    px[y * 32 + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            dotTex.SetPixels32(px); dotTex.Apply();
            return dotTex;
        }

        /// <summary>
        /// Called every frame after build, so any damage taken is undone on the next frame.
        /// </summary>
        private void InfiniteHealth()
        {
            try
            {
                data.health = float.PositiveInfinity;
                // Max health changes only while below 1e9; once it is infinite the condition is
                // false and it is left alone.
                if (data.maxHealth < 1e9f) data.maxHealth = float.PositiveInfinity;
            }
            catch { }
        }
    }
}
