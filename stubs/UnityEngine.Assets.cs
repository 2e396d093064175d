// Stand-in for the Unity engine's meshes, textures, materials, renderers and physics
// (UnityEngine.dll). Nothing is drawn: each keeps what is set on it. Physics is plain: rays hit box
// colliders, and a body moves by the forces added to it in simple steps.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// The layer mask and trigger setting are ignored, so every active box collider is tested;
    /// Unity filters by both.
    /// </summary>
    public enum GraphicsDeviceType { Null, Vulkan }
    public enum IndexFormat { UInt32 }
}

namespace UnityEngine
{
    public enum PrimitiveType { Cylinder, Cube, Quad }
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat }
    public enum FilterMode { Bilinear }
    public enum ForceMode { Force }
    public enum QueryTriggerInteraction { Ignore }

    public class Mesh : Object
    {
        public Rendering.IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; set; }
        public int vertexCount => vertices.Length;

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// The channel is ignored and every call fills uv, where Unity writes the UV channel given.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        /// <summary>
        /// The submesh is ignored and the list replaces all triangles, where Unity sets only that
        /// submesh's.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();

        // Each vertex's normal is the sum of its triangles' normals, normalised.
        public void RecalculateNormals()
        {
            Vector3[] n = new Vector3[vertices.Length];
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                Vector3 a = vertices[triangles[i]], b = vertices[triangles[i + 1]], c = vertices[triangles[i + 2]];
                Vector3 face = Vector3.Cross(b - a, c - a);
                for (int k = 0; k < 3; k++) n[triangles[i + k]] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            Vector3 min = vertices[0], max = vertices[0];
            foreach (Vector3 v in vertices)
            {
                min = new Vector3(Math.Min(min.x, v.x), Math.Min(min.y, v.y), Math.Min(min.z, v.z));
                max = new Vector3(Math.Max(max.x, v.x), Math.Max(max.y, v.y), Math.Max(max.z, v.z));
            }
            bounds = new Bounds((min + max) * 0.5f, max - min);
        }

        // Nothing here draws with normal maps.
        public void RecalculateTangents() { }

        // The unit cube that every primitive gets here.
        internal static Mesh Cube()
        {
            Mesh m = new Mesh { name = "Cube" };
            m.vertices = Enumerable.Range(0, 8).Select(i => new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f)).ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateNormals();
            m.RecalculateBounds();
            return m;
        }
    }

    public class Texture : Object
    {
        public TextureWrapMode wrapMode { get; set; }
        public FilterMode filterMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { }

        // PNG and JPEG are accepted; nothing here decodes the pixels.
        public bool LoadImage(byte[] data) =>
            data.Length > 8 && (data.Take(4).SequenceEqual(new byte[] { 0x89, 0x50, 0x4E, 0x47 })
                || data.Take(3).SequenceEqual(new byte[] { 0xFF, 0xD8, 0xFF }));
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader carrying that name, where Unity returns null for a shader it
        /// cannot find.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();

        public Material(Shader shader) { this.shader = shader; }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            properties = new Dictionary<string, object>(source.properties);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// True only for names set on this material, where Unity asks whether the material's shader
        /// has the property.
        /// </summary>
        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetTexture(string name, Texture t) => properties[name] = t;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out object t) ? t as Texture : null;
        public void SetTextureScale(string name, Vector2 scale) => properties[name + "_Scale"] = scale;
        public void SetTextureOffset(string name, Vector2 offset) => properties[name + "_Offset"] = offset;
        public void SetColor(string name, Color c) => properties[name] = c;
        public Color GetColor(string name) => properties.TryGetValue(name, out object c) && c is Color color ? color : default;
        // Nothing here draws, so shader keywords change nothing.
        public void DisableKeyword(string keyword) { }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }

        // The world box of the mesh beside it, scaled and moved with the object.
        public Bounds bounds
        {
            get
            {
                Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
                // Rotation is left out of the size here, where Unity's world box grows to hold a
                // turned mesh.
                return mesh == null ? new Bounds(transform.position, Vector3.zero)
                    : new Bounds(transform.TransformPoint(mesh.bounds.center), Vector3.Scale(mesh.bounds.size, transform.lossyScale));
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
    }

    public static class Physics
    {
        // Every active box collider that the ray enters from outside within maxDistance.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance, int layerMask,
            QueryTriggerInteraction triggers)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (BoxCollider box in Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None))
            {
                Transform t = box.transform;
                Vector3 o = t.InverseTransformPoint(origin) - box.center;
                Vector3 d = t.InverseTransformPoint(origin + direction.normalized) - box.center - o;
                float near = float.MinValue, far = float.MaxValue;
                float[] os = { o.x, o.y, o.z }, ds = { d.x, d.y, d.z }, half = { box.size.x / 2, box.size.y / 2, box.size.z / 2 };
                for (int i = 0; i < 3; i++)
                {
                    if (Math.Abs(ds[i]) < 1e-9f)
                    {
                        if (Math.Abs(os[i]) > half[i]) far = -1f;
                        continue;
                    }
                    float a = (-half[i] - os[i]) / ds[i], b = (half[i] - os[i]) / ds[i];
                    near = Math.Max(near, Math.Min(a, b));
                    far = Math.Min(far, Math.Max(a, b));
                }
                if (near < 0f || near > far) continue;
                Vector3 point = t.TransformPoint(o + d * near + box.center);
                if (Vector3.Distance(origin, point) <= maxDistance)
                    hits.Add(new RaycastHit { collider = box, point = point });
            }
            return hits.ToArray();
        }
    }

    public class Rigidbody : Component
    {
        private Vector3 force, torque;
        public float mass { get; set; } = 1f;
        public Vector3 linearVelocity { get; set; }
        public Vector3 angularVelocity { get; set; }
        public Vector3 inertiaTensor { get; set; } = Vector3.one;
        /// <summary>
        /// Always the object's position, where Unity adds the body's centre-of-mass offset.
        /// </summary>
        public Vector3 worldCenterOfMass => transform.position;
        public void AddForce(Vector3 f, ForceMode mode = ForceMode.Force) => force += f;
        public void AddTorque(Vector3 t, ForceMode mode = ForceMode.Force) => torque += t;

        // What was added in the last physics step.
        public Vector3 GetAccumulatedForce() => force;
        public Vector3 GetAccumulatedTorque() => torque;

        internal void ClearForces() => force = torque = Vector3.zero;

        // One plain step: force over mass changes the velocity, which moves the body; torque over the
        // inertia turns it the same way.
        internal void Step(float dt)
        {
            // No gravity or collision acts here, where a Unity body falls by default.
            linearVelocity += force / mass * dt;
            angularVelocity += new Vector3(torque.x / inertiaTensor.x, torque.y / inertiaTensor.y, torque.z / inertiaTensor.z) * dt;
            transform.position += linearVelocity * dt;
            transform.rotation = Quaternion.Euler(angularVelocity * (dt * Mathf.Rad2Deg)) * transform.rotation;
        }
    }
}
