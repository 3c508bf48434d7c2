// Stand-in for the Unity engine's rendering and particle types. Nothing is drawn: each member
// stores what it is given so that it can be read back.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
}

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear }
    public enum ParticleSystemRenderMode { Billboard }
    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemShapeType { Sphere }

    public class Renderer : Component
    {
        bool on = true;
        Material[] shared = new Material[0];
        bool instanced;
        Dictionary<string, Color> block = new Dictionary<string, Color>();

        public bool enabled
        {
            get { return on; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { on = value; }
        }
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;

        // 包围盒取自物体的位置与缩放
        public Bounds bounds
        {
            get
            {
                // The box is centred on the transform with size equal to the absolute lossy scale,
                // as if every mesh were a unit cube; Unity takes the bounds from the actual mesh.
                var s = transform.lossyScale;
                return new Bounds(transform.position, new Vector3(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)));
            }
        }

        public Material sharedMaterial
        {
            get { return shared.Length > 0 ? shared[0] : null; }
            set { shared = new[] { value }; instanced = false; }
        }

        // 第一次读取时换成本渲染器自己的副本
        public Material[] materials
        {
            get
            {
                if (!instanced)
                {
                    shared = System.Array.ConvertAll(shared, m => m == null ? null : new Material(m));
                    instanced = true;
                }
                return (Material[])shared.Clone();
            }
        }

        public Material material
        {
            get { var m = materials; return m.Length > 0 ? m[0] : null; }
            set { shared = new[] { value }; instanced = true; }
        }

        public void GetPropertyBlock(MaterialPropertyBlock b) { b.colors = new Dictionary<string, Color>(block); }
        public void SetPropertyBlock(MaterialPropertyBlock b) { block = new Dictionary<string, Color>(b.colors); }

        internal override void OnCloned()
        {
            instanced = false;
            block = new Dictionary<string, Color>(block);
        }
    }

    public class MeshRenderer : Renderer { }
    public class TrailRenderer : Renderer { }

    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public int positionCount { get { return points.Length; } set { System.Array.Resize(ref points, value); } }
        public void SetPosition(int index, Vector3 position) { points[index] = position; }
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public Color startColor { get; set; }
        public Color endColor { get; set; }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<string, Color> colors = new Dictionary<string, Color>();
        public void SetColor(string name, Color value) { colors[name] = value; }
    }

    public class Shader : Object
    {
        internal string[] properties;

        // 引擎自带的几种着色器及其属性
        static readonly Dictionary<string, Shader> builtIn = new Dictionary<string, Shader>
        {
            { "Standard", Make("Standard", "_Color", "_MainTex", "_EmissionColor") },
            { "Sprites/Default", Make("Sprites/Default", "_Color", "_MainTex") },
            { "Particles/Standard Unlit", Make("Particles/Standard Unlit", "_Color", "_MainTex") },
            { "Unlit/Color", Make("Unlit/Color", "_Color") },
        };

        static Shader Make(string name, params string[] properties) { return new Shader { name = name, properties = properties }; }

        /// <summary>
        /// Only these four names resolve and any other gives null, whereas Unity finds any shader
        /// included in the build.
        /// </summary>
        public static Shader Find(string name)
        {
            Shader s;
            return builtIn.TryGetValue(name, out s) ? s : null;
        }
    }

    public class Material : Object
    {
        readonly Shader shader;
        readonly Dictionary<string, Color> colors;
        internal readonly HashSet<string> keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader != null ? shader.name : "";
            colors = new Dictionary<string, Color>();
            keywords = new HashSet<string>();
        }

        internal Material(Material source)
        {
            shader = source.shader;
            name = source.name + " (Instance)";
            colors = new Dictionary<string, Color>(source.colors);
            keywords = new HashSet<string>(source.keywords);
            mainTexture = source.mainTexture;
        }

        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); } }
        public Texture2D mainTexture { get; set; }
        /// <summary>
        /// Only the short property lists above count, so a real Standard property such as _Metallic
        /// reports false here, unlike Unity.
        /// </summary>
        public bool HasProperty(string name) { return shader != null && System.Array.IndexOf(shader.properties, name) >= 0; }
        public void SetColor(string name, Color value) { colors[name] = value; }
        /// <summary>
        /// A colour that was never set reads as white for every property, whereas Unity returns the
        /// shader's default, which is black for the Standard _EmissionColor.
        /// </summary>
        public Color GetColor(string name) { Color c; return colors.TryGetValue(name, out c) ? c : Color.white; }
        public void EnableKeyword(string keyword) { keywords.Add(keyword); }
    }

    public class Texture2D : Object
    {
        Color32[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            pixels = new Color32[width * height];
        }

        public int width { get; private set; }
        public int height { get; private set; }
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
        /// <summary>
        /// Any array length is accepted and the width and height stay unchanged; Unity rejects an
        /// array smaller than width times height.
        /// </summary>
        public void SetPixels32(Color32[] colors) { pixels = (Color32[])colors.Clone(); }
        public Color32[] GetPixels32() { return (Color32[])pixels.Clone(); }
        public void Apply() { }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        /// <summary>
        /// The rect, pivot and pixels per unit are ignored; only the texture is kept.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            return new Sprite { texture = texture };
        }
    }

    public class AnimationCurve
    {
        readonly float startTime, startValue, endTime, endValue;
        AnimationCurve(float t0, float v0, float t1, float v1) { startTime = t0; startValue = v0; endTime = t1; endValue = v1; }

        public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
        {
            return new AnimationCurve(timeStart, valueStart, timeEnd, valueEnd);
        }
    }

    public struct GradientColorKey
    {
        public Color color;
        public float time;
        public GradientColorKey(Color col, float time) { color = col; this.time = time; }
    }

    public struct GradientAlphaKey
    {
        public float alpha, time;
        public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
    }

    public class Gradient
    {
        public GradientColorKey[] colorKeys { get; private set; }
        public GradientAlphaKey[] alphaKeys { get; private set; }
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant, curveMultiplier;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { this.constant = constant; curveMultiplier = 0f; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constant = 0f; curveMultiplier = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public Gradient gradient;
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; gradient = null; }
            public MinMaxGradient(Gradient gradient) { colorMin = colorMax = Color.white; this.gradient = gradient; }
        }

        // 各模块写回粒子系统本身
        internal MinMaxCurve lifetime, speed, startSizeCurve, rate, sizeCurve;
        internal MinMaxGradient startColorGradient, colorGradient;
        internal ParticleSystemSimulationSpace space;
        internal int max = 1000;
        /// <summary>
        /// The shape module starts off with a sphere shape here, whereas a particle system added in
        /// Unity starts with its shape module on as a cone.
        /// </summary>
        internal bool emissionOn = true, shapeOn, sizeOn, colorOn;
        internal ParticleSystemShapeType shapeKind;
        internal float shapeRadius = 1f;

        public bool isPlaying { get; private set; }
        /// <summary>
        /// Play only raises the flag; no particles are emitted, and child systems are not started
        /// as Unity does.
        /// </summary>
        public void Play() { isPlaying = true; }

        internal override void OnAdded()
        {
            if (GetComponent<ParticleSystemRenderer>() == null) { gameObject.AddComponent<ParticleSystemRenderer>(); }
        }

        public MainModule main { get { return new MainModule(this); } }
        public EmissionModule emission { get { return new EmissionModule(this); } }
        public ShapeModule shape { get { return new ShapeModule(this); } }
        public SizeOverLifetimeModule sizeOverLifetime { get { return new SizeOverLifetimeModule(this); } }
        public ColorOverLifetimeModule colorOverLifetime { get { return new ColorOverLifetimeModule(this); } }

        public struct MainModule
        {
            readonly ParticleSystem ps;
            internal MainModule(ParticleSystem ps) { this.ps = ps; }
            public MinMaxCurve startLifetime { get { return ps.lifetime; } set { ps.lifetime = value; } }
            public MinMaxCurve startSpeed { get { return ps.speed; } set { ps.speed = value; } }
            public MinMaxCurve startSize { get { return ps.startSizeCurve; } set { ps.startSizeCurve = value; } }
            public MinMaxGradient startColor { get { return ps.startColorGradient; } set { ps.startColorGradient = value; } }
            public ParticleSystemSimulationSpace simulationSpace { get { return ps.space; } set { ps.space = value; } }
            public int maxParticles { get { return ps.max; } set { ps.max = value; } }
        }

        public struct EmissionModule
        {
            readonly ParticleSystem ps;
            internal EmissionModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.emissionOn; } set { ps.emissionOn = value; } }
            public MinMaxCurve rateOverTime { get { return ps.rate; } set { ps.rate = value; } }
        }

        public struct ShapeModule
        {
            readonly ParticleSystem ps;
            internal ShapeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.shapeOn; } set { ps.shapeOn = value; } }
            public ParticleSystemShapeType shapeType { get { return ps.shapeKind; } set { ps.shapeKind = value; } }
            public float radius { get { return ps.shapeRadius; } set { ps.shapeRadius = value; } }
        }

        public struct SizeOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal SizeOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.sizeOn; } set { ps.sizeOn = value; } }
            public MinMaxCurve size { get { return ps.sizeCurve; } set { ps.sizeCurve = value; } }
        }

        public struct ColorOverLifetimeModule
        {
            readonly ParticleSystem ps;
            internal ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }
            public bool enabled { get { return ps.colorOn; } set { ps.colorOn = value; } }
            public MinMaxGradient color { get { return ps.colorGradient; } set { ps.colorGradient = value; } }
        }
    }
}
