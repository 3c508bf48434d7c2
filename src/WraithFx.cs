/*
 * Builds a purple question-mark sprite in code and caches it. Also provides two unit components.
 * One reapplies a purple outline every frame after the unit's own logic has run. The other plays
 * the unit's own vocal sounds at random intervals and pitches. WraithFx holds the shared sprite
 * and the outline colour that WraithOutline reads. Each component looks for its Unit on its own
 * GameObject first and then on a parent, in Start.
 */
using System.Reflection;
using Landfall.TABS;
using SLMA;
using TFBGames;
using UnityEngine;

namespace Wraith
{
    /// <summary>
    /// 视效公用件：程序生成的图标和单位描边色。
    /// </summary>
    public static class WraithFx
    {
        /// <summary>
        /// Filled by Icon on its first successful build and returned unchanged by every later call.
        /// </summary>
        private static Sprite icon;

        /// <summary>
        /// 程序生成的 128×128 问号图标：近黑底、紫色字形，只生成一次。
        /// </summary>
        public static Sprite Icon()
        {
            // Unity reports a destroyed sprite as null here, so a destroyed icon is rebuilt rather
            // than returned.
            if (icon != null) return icon;
            try
            {
                Texture2D t = new Texture2D(128, 128, TextureFormat.RGBA32, false);
                t.wrapMode = TextureWrapMode.Clamp;
                t.filterMode = FilterMode.Bilinear;

                Color32[] px = new Color32[128 * 128];
                Color32 glyph = new Color32(196, 92, 255, 255);   // 深紫
                Color32 bg = new Color32(14, 0, 18, 255);         // 近黑

                // Every pixel starts as background, so only the cells marked '1' below need
                // writing.
                for (int i = 0; i < px.Length; i++) px[i] = bg;

                // 问号 7×11，每像素放大 9 倍
                string[] rows = {
                    "0111110",
                    "1100011",
                    "0000011",
                    "0000110",
                    "0001100",
                    "0011000",
                    "0011000",
                    "0000000",
                    "0011000",
                    "0011000",
                    "0000000"
                };
                // With 7 columns, 11 rows and scale 9 the glyph is 63×99 pixels. By integer
                // division ox = (128-63)/2 = 32 and oy = (128-99)/2 = 14, which centres it with
                // one spare pixel on the right and top.
                int cols = rows[0].Length, nrows = rows.Length, scale = 9;
                int ox = (128 - cols * scale) / 2, oy = (128 - nrows * scale) / 2;

                for (int r = 0; r < nrows; r++)
                {
                    string row = rows[r];
                    for (int c = 0; c < cols; c++)
                    {
                        if (row[c] != '1') continue;
                        int x0 = ox + c * scale;
                        // Texture pixel rows count up from the bottom, so string row 0 goes to the
                        // highest y band. Without the flip the glyph would be drawn upside down.
                        int y0 = oy + (nrows - 1 - r) * scale;
                        for (int yy = y0; yy < y0 + scale; yy++)
                        {
                            // These bounds checks keep writes inside the 128×128 array even if the
                            // table or the scale grows past the texture.
                            if (yy < 0 || yy >= 128) continue;
                            for (int xx = x0; xx < x0 + scale; xx++)
                            {
                                if (xx < 0 || xx >= 128) continue;
                                px[yy * 128 + xx] = glyph;
                            }
                        }
                    }
                }

                // SetPixels32 only fills the CPU-side copy. Apply uploads it, so the sprite
                // actually shows the glyph.
                t.SetPixels32(px);
                t.Apply();
                // A centred pivot at 100 pixels per unit makes the sprite 1.28 world units square.
                icon = Sprite.Create(t, new Rect(0, 0, 128, 128), new Vector2(0.5f, 0.5f), 100f);
                icon.name = "WraithIconQuestion";
                return icon;
            }
            catch (System.Exception e)
            {
                UnityEngine.Debug.LogError("[Wraith] 图标生成失败：" + e.Message);
                return null;
            }
        }

        // 轮廓色：紫
        public static readonly Color OutlineColor = new Color(0.58f, 0.12f, 0.95f, 1f);
    }

    /// <summary>
    /// 单位的紫色轮廓描边。
    /// 单位自己的状态逻辑会改回高亮颜色，所以每个 LateUpdate 重新把描边色设上。
    /// 拿不到单位的高亮器时退回 Unit.SetHighlight。
    /// </summary>
    public class WraithOutline : MonoBehaviour
    {
        private Unit unit;
        private IHighlight hl;
        /// <summary>
        /// Set by the first Resolve whether or not a highlighter was found, so the reflection
        /// lookup runs at most once per component.
        /// </summary>
        private bool resolved;

        void Start()
        {
            unit = GetComponent<Unit>();
            if (unit == null) unit = GetComponentInParent<Unit>();
            Resolve();
        }

        private void Resolve()
        {
            resolved = true;
            try
            {
                if (unit == null) return;
                // Reads the unit's private m_highlighter field. If the field is absent or isn't an
                // IHighlight, hl stays null and LateUpdate uses SetHighlight instead.
                FieldInfo f = typeof(Unit).GetField("m_highlighter", BindingFlags.NonPublic | BindingFlags.Instance);
                if (f != null) hl = f.GetValue(unit) as IHighlight;
            }
            catch { hl = null; }
        }

        // LateUpdate：状态逻辑全走完之后再设，确保最终赢的是描边色
        void LateUpdate()
        {
            if (!resolved) Resolve();
            if (unit == null) return;
            // 没在高亮时才 BeginHighlight，避免重复开高亮
            if (hl != null)
            {
                bool ok = true;
                try
                {
                    if (!hl.IsHighlighted) hl.BeginHighlight();
                    hl.SetHighlightColor(WraithFx.OutlineColor);
                }
                catch { hl = null; ok = false; }
                if (ok) return;
            }
            try { unit.SetHighlight(WraithFx.OutlineColor); } catch { }
        }
    }

    /// <summary>
    /// 全程随机的叫声：走单位自己的 <see cref="UnitSounds"/>，
    /// 按随机间隔调 PlayVocalSound，音调随机。
    /// </summary>
    public class WraithSound : MonoBehaviour
    {
        private Unit unit;
        private UnitSounds sounds;
        /// <summary>
        /// Time.time at or after which the next vocal sound plays.
        /// </summary>
        private float next;

        void Start()
        {
            unit = GetComponent<Unit>();
            if (unit == null) unit = GetComponentInParent<Unit>();
            sounds = GetComponentInChildren<UnitSounds>(true);
            if (sounds == null && unit != null) sounds = unit.GetComponentInChildren<UnitSounds>(true);
            // 开局头一声来得比之后的更急
            next = Time.time + Random.Range(0.8f, 2.5f);
        }

        // 每次间隔 2～5 秒重抽；音调 0.8～1.2
        void Update()
        {
            if (sounds == null || Time.time < next) return;
            next = Time.time + Random.Range(2.0f, 5.0f);
            try
            {
                // The int overload excludes its upper bound, so idx is 0, 1, 2 or 3.
                int idx = Random.Range(0, 4);   // 取前 4 条叫声
                // Sound comes from the unit's position when a Unit was found, otherwise from this
                // object's own position.
                Vector3 at = unit != null ? unit.transform.position : transform.position;
                sounds.PlayVocalSound(idx, Random.Range(0.8f, 1.2f), at);
            }
            catch { }
        }
    }
}
