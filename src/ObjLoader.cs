/*
 * Builds a Unity mesh from a Wavefront OBJ text file and finds a colour texture for it on disk.
 * Load copies each face corner into its own vertex, so position, UV and normal stay paired per
 * corner without shared indices; it then triangulates and either uses the file's normals or
 * recomputes them. LoadTexture works on its own, trying .mtl map_Kd file names first and then
 * images named like the OBJ.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace HeaveHo
{
    /// <summary>
    /// Minimal Wavefront OBJ reader: positions, UVs and normals (Z mirrored), polygon faces fan-triangulated.
    /// </summary>
    internal static class ObjLoader
    {
        internal static Mesh Load(string path)
        {
            List<Vector3> v = new List<Vector3>(), vn = new List<Vector3>();
            List<Vector2> vt = new List<Vector2>();
            List<Vector3> rv = new List<Vector3>(), rn = new List<Vector3>();
            List<Vector2> ruv = new List<Vector2>();
            List<int> tris = new List<int>();
            bool haveNormals = true;

            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // A null separator splits on any whitespace, and RemoveEmptyEntries drops the gaps
                // left by repeated spaces.
                string[] p = line.Split((char[])null!, StringSplitOptions.RemoveEmptyEntries);
                switch (p[0])
                {
                    case "v":
                        // Negating Z mirrors the model into Unity's left-handed axes; normals get
                        // the same flip.
                        v.Add(new Vector3(F(p[1]), F(p[2]), -F(p[3])));
                        break;
                    case "vt":
                        vt.Add(new Vector2(F(p[1]), p.Length > 2 ? F(p[2]) : 0));
                        break;
                    case "vn":
                        vn.Add(new Vector3(F(p[1]), F(p[2]), -F(p[3])));
                        break;
                    case "f":
                    {
                        int first = rv.Count, n = p.Length - 1;
                        for (int i = 1; i < p.Length; i++)
                        {
                            string[] a = p[i].Split('/');
                            // Corners are written as v/vt/vn; an empty or missing vt slot gives a
                            // zero UV, and an empty or missing vn slot marks the mesh as lacking
                            // normals.
                            rv.Add(v[Index(a[0], v.Count)]);
                            ruv.Add(a.Length > 1 && a[1].Length > 0 ? vt[Index(a[1], vt.Count)] : Vector2.zero);
                            if (a.Length > 2 && a[2].Length > 0) rn.Add(vn[Index(a[2], vn.Count)]);
                            else haveNormals = false;
                        }
                        // A face of n corners yields n-2 triangles. For example, a quad gives
                        // (first, first+2, first+1) and (first, first+3, first+2). Corners are
                        // taken in reverse to undo the winding flip caused by the Z mirror.
                        for (int i = 1; i < n - 1; i++) // fan triangulation for quads/ngons
                        {
                            tris.Add(first);
                            tris.Add(first + i + 1);
                            tris.Add(first + i);
                        }
                        break;
                    }
                }
            }

            if (tris.Count == 0)
                throw new InvalidDataException("OBJ has no faces");

            Mesh mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            // 16-bit indices top out at 65535, so larger meshes switch to 32-bit.
            if (rv.Count > 65000) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.SetVertices(rv);
            mesh.SetUVs(0, ruv);
            mesh.SetTriangles(tris, 0);
            // Supplied normals are used only when every corner had one.
            if (haveNormals && rn.Count == rv.Count)
                mesh.SetNormals(rn);
            else
                mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            mesh.RecalculateTangents(); // normal maps need tangents
            return mesh;
        }

        /// <summary>Base colour map for an OBJ: its .mtl map_Kd (relative path or bare filename) → &lt;name&gt;.png/.jpg next to it.</summary>
        internal static Texture2D? LoadTexture(string objPath)
        {
            string dir = Path.GetDirectoryName(objPath) ?? "";
            List<string> candidates = new List<string>();
            string mtl = Path.ChangeExtension(objPath, ".mtl");
            if (File.Exists(mtl))
                foreach (string raw in File.ReadAllLines(mtl))
                {
                    string line = raw.Trim();
                    if (!line.StartsWith("map_Kd", StringComparison.OrdinalIgnoreCase)) continue;
                    // Dropping the six-character keyword leaves the name. Backslashes become
                    // slashes so that only the file name is kept on any platform, and that name is
                    // looked up beside the OBJ.
                    string name = line.Substring(6).Trim().Replace('\\', '/');
                    candidates.Add(Path.Combine(dir, Path.GetFileName(name)));
                }
            string baseName = Path.GetFileNameWithoutExtension(objPath);
            candidates.Add(Path.Combine(dir, baseName + ".png"));
            candidates.Add(Path.Combine(dir, baseName + ".jpg"));
            candidates.Add(Path.Combine(dir, baseName + ".jpeg"));
            foreach (string img in candidates)
                if (File.Exists(img))
                {
                    // The 2x2 size is a placeholder that LoadImage replaces with the image's real
                    // size; if decoding fails, the texture is destroyed and the next candidate is
                    // tried.
                    Texture2D tex = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = Path.GetFileName(img) };
                    if (tex.LoadImage(File.ReadAllBytes(img)))
                    {
                        tex.wrapMode = TextureWrapMode.Repeat;
                        tex.filterMode = FilterMode.Bilinear;
                        return tex;
                    }
                    UnityEngine.Object.Destroy(tex);
                }
            return null;
        }

        /// <summary>
        /// Invariant culture keeps '.' as the decimal separator whatever the system locale.
        /// </summary>
        private static float F(string s) => float.Parse(s, NumberStyles.Float, Inv);
        /// <summary>
        /// OBJ indices are 1-based, and negative ones count back from the end of the list read so
        /// far: with 5 entries, 3 gives 2 and -1 gives 4.
        /// </summary>
        private static int Index(string s, int count)
        {
            int i = int.Parse(s, Inv);
            return i > 0 ? i - 1 : count + i;
        }
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    }
}
