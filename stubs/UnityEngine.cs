// Stand-in for the Unity engine (UnityEngine.dll): the object life, game objects, components,
// transforms and frames. No engine runs here; the host drives it with Engine.RunFrame and
// Engine.Reset, which the real engine does by itself.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None }

    public class Object
    {
        // Every live game object; their components are found through them.
        internal static readonly List<GameObject> World = new List<GameObject>();
        private static readonly List<(Object target, float time)> Doomed = new List<(Object, float)>();
        internal bool destroyed;

        public virtual string name { get; set; } = "";

        private static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || (Dead(a) && Dead(b));
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !Dead(o);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && Dead(this);
        public override int GetHashCode() => base.GetHashCode();

        private static IEnumerable<Object> All() => World.ToArray().Concat<Object>(World.ToArray().SelectMany(g => g.components));

        /// <summary>
        /// Only components are filtered by activity, so an inactive game object is still returned;
        /// Unity leaves it out by default.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object =>
            All().OfType<T>().Where(o => !(o is Component c) || c.gameObject.activeInHierarchy).ToArray();

        internal static T[] FindAll<T>() where T : Object => All().OfType<T>().ToArray();

        /// <summary>
        /// With no delay the object goes at once, where Unity destroys it at the end of the frame.
        /// </summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (t > 0f) Doomed.Add((obj, Time.time + t));
            else DestroyImmediate(obj);
        }

        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyImmediate(child.gameObject);
                foreach (Component c in go.components.ToArray()) DestroyImmediate(c);
                go.transform.SetParent(null, false);
                World.Remove(go);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                if (c is MonoBehaviour b) b.Call("OnDestroy");
            }
            obj.destroyed = true;
        }

        internal static void DestroyDue()
        {
            foreach (var d in Doomed.Where(d => d.time <= Time.time).ToArray())
            {
                Doomed.Remove(d);
                DestroyImmediate(d.target);
            }
        }

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // Only a game object can be copied here; Unity also accepts a component and returns
            // the matching component of the copy.
            GameObject go = Clone(original as GameObject, null);
            go.transform.position = position;
            go.transform.rotation = rotation;
            return go as T;
        }

        public static T Instantiate<T>(T original, Transform parent, bool instantiateInWorldSpace) where T : Object =>
            Clone(original as GameObject, parent) as T;

        // A copy of the object and its children; each component is copied member by member, then the
        // copy's behaviours wake.
        private static GameObject Clone(GameObject original, Transform parent)
        {
            GameObject go = CloneTree(original, parent);
            go.name = original.name + "(Clone)";
            // Awake runs on inactive copies too, where Unity waits until an object becomes active.
            foreach (MonoBehaviour b in go.GetComponentsInChildren<MonoBehaviour>(true)) b.Call("Awake");
            return go;
        }

        private static GameObject CloneTree(GameObject original, Transform parent)
        {
            GameObject go = new GameObject(original.name) { layer = original.layer };
            go.SetActive(original.activeSelf);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = original.transform.localPosition;
            go.transform.localRotation = original.transform.localRotation;
            go.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components.Where(c => !(c is Transform)))
            {
                // A shallow field copy, so references to objects inside the original tree still
                // point at the originals; Unity copies only serialized fields and remaps such
                // references to the copies.
                Component copy = (Component)c.MemberwiseClone();
                copy.gameObject = go;
                if (copy is MonoBehaviour b) b.started = false;
                go.components.Add(copy);
            }
            foreach (Transform child in original.transform.children) CloneTree(child.gameObject, go.transform);
            return go;
        }
    }

    public struct Scene
    {
        // Every object here lives in the one loaded scene; no asset lies outside it.
        public bool IsValid() => true;
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject(string name = "New Game Object")
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            World.Add(this);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public Scene scene => new Scene();
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        /// <summary>
        /// No OnEnable, OnDisable or deferred Awake is sent here, unlike Unity.
        /// </summary>
        public void SetActive(bool value) => active = value;

        public T AddComponent<T>() where T : Component, new()
        {
            T c = new T { gameObject = this };
            components.Add(c);
            if (c is MonoBehaviour b) b.Call("Awake");
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            if (!includeInactive && !activeInHierarchy) return new T[0];
            return components.OfType<T>()
                .Concat(transform.children.SelectMany(t => t.gameObject.GetComponentsInChildren<T>(includeInactive))).ToArray();
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            GameObject go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Cube();
            go.AddComponent<MeshRenderer>();
            go.AddComponent<BoxCollider>();
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        // The engine's messages (Awake, Start, Update, ...) are found by name, as Unity does.
        internal void Call(string message) =>
            GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes)
                ?.Invoke(this, null);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles => localRotation.eulerAngles;

        /// <summary>
        /// Only position and rotation are kept, while Unity also adjusts the local scale to hold
        /// the world scale.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            parent?.children.Remove(this);
            parent = p;
            p?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
        }

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 forward => rotation * Vector3.forward;

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 local = localPosition + localRotation * Vector3.Scale(localScale, p);
            return parent == null ? local : parent.TransformPoint(local);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(localRotation) * ((parent == null ? p : parent.InverseTransformPoint(p)) - localPosition);
            return new Vector3(local.x / localScale.x, local.y / localScale.y, local.z / localScale.z);
        }

        public Vector3 TransformDirection(Vector3 d) => rotation * d;
    }

    public class Camera : Component
    {
        /// <summary>
        /// The first camera on any object, active or not, where Unity takes the first enabled
        /// camera tagged MainCamera.
        /// </summary>
        public static Camera main => FindAll<Camera>().FirstOrDefault();
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; }
    }

    public static class Resources
    {
        /// <summary>
        /// Only objects in the world and their components come back; Unity also lists assets such
        /// as meshes and materials.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindAll<T>();
    }

    public class AssetBundle : Object
    {
        // No engine here reads a bundle.
        public static AssetBundle LoadFromFile(string path) => null;
        public T LoadAsset<T>(string name) where T : Object => null;
        public string[] GetAllAssetNames() => new string[0];
        public void Unload(bool unloadAllLoadedObjects) { }
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fixed value; Unity reports the device actually in use.
        /// </summary>
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Vulkan;
    }

    // The host's part of the engine.
    public static class Engine
    {
        // One frame of dt seconds: due destroys, Start where it hasn't run, FixedUpdate, one physics
        // step, then Update, for every active behaviour.
        public static void RunFrame(float dt = 0.02f)
        {
            Time.deltaTime = dt;
            Time.time += dt;
            Object.DestroyDue();
            foreach (Rigidbody body in Object.FindAll<Rigidbody>()) body.ClearForces();
            foreach (string message in new[] { "Start", "FixedUpdate", "Update" })
            {
                foreach (MonoBehaviour b in Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None))
                {
                    if (b.destroyed || !b.gameObject.activeInHierarchy) continue;
                    if (message != "Start") b.Call(message);
                    else if (!b.started) { b.started = true; b.Call("Start"); }
                }
                if (message == "FixedUpdate")
                    foreach (Rigidbody body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None)) body.Step(dt);
            }
        }

        // An empty world: every object destroyed.
        public static void Reset()
        {
            foreach (GameObject go in Object.World.ToArray()) Object.DestroyImmediate(go);
        }
    }
}
