// Stand-in for the Unity engine's physics, resources and camera. Bodies are not simulated: they
// store what they are given; the sphere query looks at the enabled colliders of the scene.
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public class Rigidbody : Component
    {
        bool kinematic, detect = true, gravity = true;

        /// <summary>
        /// Setting position moves the transform at once here, whereas Unity moves the transform
        /// only after the next physics step.
        /// </summary>
        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Vector3 velocity { get; set; }
        public Vector3 angularVelocity { get; set; }

        public bool isKinematic
        {
            get { return kinematic; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { kinematic = value; }
        }

        public bool detectCollisions
        {
            get { return detect; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { detect = value; }
        }

        public bool useGravity
        {
            get { return gravity; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { gravity = value; }
        }
    }

    public class Collider : Component
    {
        bool on = true;

        public bool enabled
        {
            get { return on; }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { on = value; }
        }
    }

    public static class Physics
    {
        // 半径内、激活物体上的已启用碰撞体，最多填满缓冲
        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            int n = 0;
            foreach (var c in Object.FindObjectsOfType<Collider>())
            {
                if (n >= results.Length) { break; }
                // The layer mask and trigger option are ignored, and only the collider's transform
                // position is tested, not its shape; Unity honours both and tests the collider's
                // volume.
                if (c.enabled && (c.transform.position - position).sqrMagnitude <= radius * radius) { results[n++] = c; }
            }
            return n;
        }
    }

    public static class Resources
    {
        // 游戏放在 Resources 下的资源，按路径
        internal static readonly Dictionary<string, Object> paths = new Dictionary<string, Object>();

        public static T Load<T>(string path) where T : Object
        {
            Object o;
            return paths.TryGetValue(path, out o) ? o as T : null;
        }

        // 所有存活对象，含预制体与未激活物体
        public static T[] FindObjectsOfTypeAll<T>() where T : Object
        {
            var found = new List<T>();
            foreach (var go in Engine.Live(true)) { Engine.AddOwn(go, found); }
            return found.ToArray();
        }
    }

    public class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                foreach (var c in Object.FindObjectsOfType<Camera>()) { if (c.enabled) { return c; } }
                return null;
            }
        }
    }
}
