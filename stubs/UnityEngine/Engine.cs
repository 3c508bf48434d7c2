// Stand-in for the Unity engine's player loop and scene: the frame step, Awake/Start/Update/
// LateUpdate/OnDestroy, deferred Destroy, Instantiate and scene loading. Time moves only when a frame is stepped.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<KeyValuePair<Object, float>> pending = new List<KeyValuePair<Object, float>>();
        static readonly Dictionary<string, MethodInfo> messages = new Dictionary<string, MethodInfo>();

        internal static GameObject[] Live(bool assets)
        {
            return objects.FindAll(g => !g.destroyed && (assets || (!g.asset && g.activeInHierarchy))).ToArray();
        }

        internal static void AddOwn<T>(GameObject go, List<T> found)
        {
            if (go is T self) { found.Add(self); }
            foreach (var c in go.components.ToArray()) { if (c is T t && !c.destroyed) { found.Add(t); } }
        }

        internal static void Collect<T>(GameObject go, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !go.activeSelf) { return; }
            AddOwn(go, found);
            foreach (var child in go.transform.children.ToArray()) { Collect(child.gameObject, found, includeInactive); }
        }

        static IEnumerable<MonoBehaviour> Behaviours(GameObject root)
        {
            var found = new List<MonoBehaviour>();
            Collect(root, found, false);
            return found;
        }

        internal static void Send(MonoBehaviour b, string message)
        {
            var key = b.GetType().FullName + "." + message;
            MethodInfo m;
            if (!messages.TryGetValue(key, out m))
            {
                for (var t = b.GetType(); m == null && t != null; t = t.BaseType)
                {
                    m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messages[key] = m;
            }
            if (m == null) { return; }
            // 和引擎一样：脚本异常只记日志，不打断这一帧
            try { m.Invoke(b, null); }
            catch (TargetInvocationException e) { Debug.LogError(e.InnerException); }
        }

        internal static void Awaken(GameObject go)
        {
            if (go.asset || go.destroyed || !go.activeInHierarchy) { return; }
            foreach (var b in Behaviours(go))
            {
                if (b.awoken) { continue; }
                b.awoken = true;
                // No OnEnable follows Awake here, unlike Unity, which calls OnEnable right after
                // Awake for each enabled behaviour.
                Send(b, "Awake");
            }
        }

        internal static void Schedule(Object obj, float t)
        {
            if (!ReferenceEquals(obj, null)) { pending.Add(new KeyValuePair<Object, float>(obj, Time.time + t)); }
        }

        internal static void Kill(Object obj)
        {
            // Destroying a Transform is silently ignored below, whereas Unity logs an error and
            // keeps the Transform.
            if (ReferenceEquals(obj, null) || obj.destroyed) { return; }
            var go = obj as GameObject;
            if (go != null)
            {
                // 和引擎一样：醒过的脚本在销毁时收到 OnDestroy
                foreach (var c in go.components.ToArray()) { if (c is MonoBehaviour b && b.awoken) { Send(b, "OnDestroy"); } }
                foreach (var child in go.transform.children.ToArray()) { Kill(child.gameObject); }
                foreach (var c in go.components) { c.destroyed = true; }
                if (go.transform.parent != null) { go.transform.parent.children.Remove(go.transform); }
                objects.Remove(go);
            }
            else if (obj is Transform) { return; }
            else if (obj is Component c) { c.gameObject.components.Remove(c); }
            obj.destroyed = true;
        }

        internal static void Step(float dt)
        {
            Time.Advance(dt);
            var live = new List<MonoBehaviour>();
            foreach (var go in Live(false)) { AddOwn(go, live); }
            // Only Start, Update and LateUpdate are sent each frame; no FixedUpdate is sent,
            // unlike Unity's player loop.
            foreach (var b in live) { if (!b.started && Runs(b)) { b.started = true; Send(b, "Start"); } }
            foreach (var b in live) { if (Runs(b)) { Send(b, "Update"); } }
            foreach (var b in live) { if (Runs(b)) { Send(b, "LateUpdate"); } }
            // 帧末执行到期的销毁
            var due = pending.FindAll(p => p.Value <= Time.time);
            pending.RemoveAll(p => p.Value <= Time.time);
            foreach (var p in due) { Kill(p.Key); }
        }

        static bool Runs(MonoBehaviour b)
        {
            return !b.destroyed && b.enabled && b.gameObject.activeInHierarchy;
        }

        internal static void LoadScene()
        {
            foreach (var go in Live(true)) { if (!go.asset && !go.kept && go.transform.parent == null) { Kill(go); } }
        }

        internal static void MakeAsset(GameObject go)
        {
            go.asset = true;
            foreach (var child in go.transform.children) { MakeAsset(child.gameObject); }
        }

        // 复制整棵层级与组件，层级内部的引用指向副本
        internal static Object Clone(Object original, Vector3 position, Quaternion rotation, Transform parent)
        {
            var source = original as GameObject ?? ((Component)original).gameObject;
            var map = new Dictionary<object, Object>(ReferenceEqualityComparer.Instance);
            var copy = CloneTree(source, map);
            foreach (var c in map.Values) { if (c is Component comp && !(c is Transform)) { Remap(comp, map); } }
            copy.name = source.name + "(Clone)";
            if (parent != null) { copy.transform.SetParent(parent, false); }
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            Awaken(copy);
            return map[original];
        }

        static GameObject CloneTree(GameObject source, Dictionary<object, Object> map)
        {
            var copy = new GameObject(source.name);
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            copy.SetActiveRaw(source.activeSelf);
            foreach (var c in source.components)
            {
                if (c is Transform || c.destroyed) { continue; }
                var cc = (Component)c.CloneRaw();
                cc.gameObject = copy;
                if (cc is MonoBehaviour mb) { mb.awoken = false; mb.started = false; }
                cc.OnCloned();
                copy.components.Add(cc);
                map[c] = cc;
            }
            foreach (var child in source.transform.children)
            {
                CloneTree(child.gameObject, map).transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        static void Remap(Component c, Dictionary<object, Object> map)
        {
            for (var t = c.GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var v = f.GetValue(c);
                    if (v == null || f.IsInitOnly) { continue; }
                    Object mapped;
                    if (v is Object && map.TryGetValue(v, out mapped)) { f.SetValue(c, mapped); }
                    else if (v is Array a)
                    {
                        var copy = (Array)a.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            var e = copy.GetValue(i);
                            if (e is Object && map.TryGetValue(e, out mapped)) { copy.SetValue(mapped, i); }
                        }
                        f.SetValue(c, copy);
                    }
                }
            }
        }
    }
}
