using System;
using System.IO;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace HeaveHo
{
    // The local rower's HUD, hung at the rowing ship's HUD anchor on each update of the game's Hud:
    // arrows for the gear (one astern for back water, one ahead for easy, two ahead for hard), a
    // stroke bar and the oar icon. Hidden while no local player rows.
    internal static class RowerHud
    {
        private static Texture2D icon;
        private static Material iconMaterial;
        private static HarmonyLib.Harmony hooked;
        private static MethodInfo hudUpdate;
        private static GameObject root;
        private static Transform arrows;
        private static GameObject[] chevrons = Array.Empty<GameObject>();
        private static Transform bar;

        // True while the HUD is installed; otherwise the gear is said as a centre message.
        internal static bool Working { get; private set; }

        // oarIcon.png from the asset folder; none when it is missing or unreadable.
        internal static void LoadIcon(string dir)
        {
            string path = Path.Combine(dir, "oarIcon.png");
            if (!File.Exists(path))
                return;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "oarIcon" };
            if (tex.LoadImage(File.ReadAllBytes(path)))
                icon = tex;
            else
            {
                UnityEngine.Object.Destroy(tex);
                Plugin.Log.LogWarning("Couldn't read oarIcon.png; the HUD shows no icon.");
            }
        }

        // Hooks the game's Hud update, looked up by name.
        internal static void Install(HarmonyLib.Harmony harmony)
        {
            try
            {
                hudUpdate = AccessTools.Method(AccessTools.TypeByName("Hud"), "Update");
                harmony.Patch(hudUpdate, postfix: new HarmonyMethod(typeof(RowerHud), nameof(UpdateHud)));
                hooked = harmony;
                Working = true;
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't hook the game's HUD; gears are shown as messages. " + e.Message);
            }
        }

        internal static void Unload()
        {
            if (root != null)
                UnityEngine.Object.Destroy(root);
            if (iconMaterial != null)
                UnityEngine.Object.Destroy(iconMaterial);
            if (icon != null)
                UnityEngine.Object.Destroy(icon);
            hooked?.Unpatch(hudUpdate, HarmonyPatchType.Postfix, hooked.Id);
            hooked = null;
            Working = false;
        }

        private static void UpdateHud()
        {
            RowingShip ship = RowingShip.LocalRowingShip;
            if (ship == null)
            {
                if (root != null)
                    root.SetActive(false);
                return;
            }
            if (root == null)
                Build();
            root.SetActive(true);
            root.transform.position = ship.LocalHudAnchor;
            // Turned about the vertical to face the camera.
            Camera cam = Camera.main;
            if (cam != null)
            {
                Vector3 look = root.transform.position - cam.transform.position;
                root.transform.rotation = Quaternion.Euler(0f, Mathf.Atan2(look.x, look.z) * Mathf.Rad2Deg, 0f);
            }
            int gear = ship.LocalGear;
            // The arrows point at the bow for a pull and at the stern for back water.
            float ahead = Vector3.Dot(ship.transform.forward, root.transform.right) >= 0f ? 1f : -1f;
            arrows.localScale = new Vector3(gear < 0 ? -ahead : ahead, 1f, 1f);
            chevrons[0].SetActive(gear != 0);
            chevrons[1].SetActive(gear == 2);
            bar.localScale = new Vector3(0.4f * ship.LocalStrokeLift, 0.03f, 0.01f);
        }

        private static void Build()
        {
            root = new GameObject("HeaveHo_Hud");
            arrows = new GameObject("HeaveHo_HudArrows").transform;
            arrows.SetParent(root.transform, false);
            chevrons = new[] { Chevron(0f), Chevron(0.12f) };
            bar = Part(PrimitiveType.Cube, root.transform, new Vector3(0f, -0.15f, 0f), 0f);
            bar.name = "HeaveHo_HudBar";
            if (icon != null)
            {
                Transform quad = Part(PrimitiveType.Quad, root.transform, new Vector3(-0.3f, 0f, 0f), 0f);
                quad.localScale = Vector3.one * 0.2f;
                iconMaterial = new Material(Shader.Find("Sprites/Default")) { mainTexture = icon };
                quad.GetComponent<MeshRenderer>().sharedMaterial = iconMaterial;
            }
        }

        // A ">" of two bars meeting at its tip.
        private static GameObject Chevron(float x)
        {
            var chevron = new GameObject("HeaveHo_HudArrow");
            chevron.transform.SetParent(arrows, false);
            chevron.transform.localPosition = new Vector3(x, 0f, 0f);
            Part(PrimitiveType.Cube, chevron.transform, new Vector3(-0.03f, 0.03f, 0f), -45f).localScale = new Vector3(0.1f, 0.025f, 0.01f);
            Part(PrimitiveType.Cube, chevron.transform, new Vector3(-0.03f, -0.03f, 0f), 45f).localScale = new Vector3(0.1f, 0.025f, 0.01f);
            return chevron;
        }

        private static Transform Part(PrimitiveType type, Transform parent, Vector3 position, float roll)
        {
            Transform part = RowingShip.MakePart(type, parent, null, 0);
            part.localPosition = position;
            part.localRotation = Quaternion.Euler(0f, 0f, roll);
            return part;
        }
    }
}
