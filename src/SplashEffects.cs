/*
 * Spawn is the entry point. It does nothing until the ZNetScene exists, and on its first call it
 * runs Discover. It then turns the entry or exit config text into a list of prefabs and keeps that
 * list until the text changes. Each prefab is instantiated locally, made larger for hard strokes
 * and destroyed after a delay. To instantiate a networked prefab, the reflected ZNetView field
 * m_forceDisableInit is set to true and then put back. Prefabs are looked up by exact name, first
 * in ZNetScene's lists and then among loaded root objects.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeaveHo
{
    // Optional splash effects, spawned locally. The effects are named in the config as a
    // comma-separated list of prefab names; an entry that is not found, or that is networked
    // while this game version can't spawn it locally, is skipped with a warning.
    // Discover logs the names of the water-related effect prefabs to pick from.
    internal static class SplashEffects
    {
        internal static void Spawn(Vector3 pos, Quaternion rot, bool entry, bool hard)
        {
            if (ZNetScene.instance == null) return;
            // Spawn has already returned if there is no ZNetScene, so the logged list is taken
            // from a scene that exists.
            if (!discovered) Discover();
            var prefabs = entry ? Resolve(Plugin.EntryEffects.Value, ref cachedEntryText, ref entryPrefabs)
                                : Resolve(Plugin.ExitEffects.Value, ref cachedExitText, ref exitPrefabs);
            foreach (var prefab in prefabs)
            {
                if (prefab == null) continue;
                var go = SpawnLocal(prefab, pos, rot);
                if (go == null) continue;
                // A hard stroke scales the copy by a quarter, so a local scale of 1 becomes 1.25.
                if (hard) go.transform.localScale *= 1.25f;
                // Each copy is removed after 8 seconds, whatever the effect does in that time.
                UnityEngine.Object.Destroy(go, 8f);
            }
        }

        private static string cachedEntryText, cachedExitText;
        private static List<GameObject> entryPrefabs = new List<GameObject>(), exitPrefabs = new List<GameObject>();

        private static List<GameObject> Resolve(string text, ref string cachedText, ref List<GameObject> cache)
        {
            // Equal text returns the stored list, so the lookups and warnings run only when the
            // config value changes. On the first call the stored text is null, so the list is
            // always resolved then.
            if (text == cachedText) return cache;
            cachedText = text;
            // A new list is built rather than the old one cleared, so a list returned earlier is
            // not changed.
            cache = new List<GameObject>();
            foreach (var name in text.Split(','))
            {
                var trimmed = name.Trim();
                if (trimmed.Length == 0) continue;
                var prefab = FindPrefab(trimmed);
                if (prefab == null) { Plugin.Log.LogWarning($"Splash effect '{trimmed}' not found."); continue; }
                // This matches SpawnLocal: a networked prefab can only be spawned while the
                // reflected field exists, so without the field it is dropped here instead of
                // silently failing on every stroke.
                if (prefab.GetComponent<ZNetView>() != null && ForceDisableInit == null)
                {
                    Plugin.Log.LogWarning($"Splash effect '{trimmed}' is networked and this game version can't spawn it locally; skipping.");
                    continue;
                }
                cache.Add(prefab);
            }
            return cache;
        }

        private static GameObject SpawnLocal(GameObject prefab, Vector3 pos, Quaternion rot)
        {
            bool networked = prefab.GetComponent<ZNetView>() != null;
            if (!networked) return UnityEngine.Object.Instantiate(prefab, pos, rot);
            if (ForceDisableInit == null) return null;
            // The old value is saved and set back in finally, so the field holds true only for
            // this Instantiate call, even if Instantiate throws.
            var old = ForceDisableInit.GetValue(null);
            ForceDisableInit.SetValue(null, true);
            try { return UnityEngine.Object.Instantiate(prefab, pos, rot); }
            finally { ForceDisableInit.SetValue(null, old); }
        }

        private static GameObject FindPrefab(string name)
        {
            // exact names only, so a "(Clone)" instance is never picked; first the scene's
            // prefab lists, then any loaded root object that is not part of a scene
            foreach (var go in AllPrefabs())
                if (go != null && go.name == name) return go;
            // A root object whose scene is not valid is not in any loaded scene. This leaves out
            // live objects in the world.
            foreach (var go in Resources.FindObjectsOfTypeAll<GameObject>())
                if (go != null && go.name == name && go.transform.parent == null && !go.scene.IsValid()) return go;
            return null;
        }

        /// <summary>
        /// This is null in a game version without the field, and both Resolve and SpawnLocal check
        /// for that.
        /// </summary>
        private static readonly FieldInfo ForceDisableInit = AccessTools.Field(typeof(ZNetView), "m_forceDisableInit");

        private static IEnumerable<GameObject> AllPrefabs()
        {
            foreach (var fieldName in new[] { "m_prefabs", "m_nonNetViewPrefabs" })
            {
                // A missing field or a null list is skipped, so the result can be empty.
                var list = AccessTools.Field(typeof(ZNetScene), fieldName)?.GetValue(ZNetScene.instance) as List<GameObject>;
                if (list == null) continue;
                foreach (var prefab in list) yield return prefab;
            }
        }

        private static bool discovered;

        // Logs the names of the water-related effect prefabs.
        internal static void Discover()
        {
            discovered = true;
            if (ZNetScene.instance == null) return;
            var list = AllPrefabs().Where(go => go != null).Select(go => go.name).Distinct().OrderBy(n => n).ToList();
            var water = list.Where(n =>
            {
                var low = n.ToLowerInvariant();
                // A name is kept only if it starts with vfx, fx or sfx and contains one of the
                // keywords. For example, a name like "vfx_splash_small" would be listed.
                return (low.StartsWith("vfx") || low.StartsWith("fx") || low.StartsWith("sfx"))
                    && Keywords.Any(k => low.Contains(k));
            }).ToList();
            Plugin.Log.LogInfo("[Splash] water-related effects you can try in F1 (4. Splashes): "
                + (water.Count == 0 ? "none found" : string.Join(", ", water)));
        }

        private static readonly string[] Keywords = { "water", "splash", "ripple", "wave", "swim", "wet", "fish", "wade" };
    }
}
