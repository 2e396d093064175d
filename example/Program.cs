// The host's part of starting the plug-in, with the stand-ins: the loader loads it, the game makes
// its world and a ship, seats the player at an oar and gives the controls, the engine runs frames.
// Usage: dotnet run --project example -- [VikingShip|Karve|VikingShip_Ashlands|Raft] [folder]
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HeaveHo;
using UnityEngine;
using Object = UnityEngine.Object;

string shipName = args.Length > 0 ? args[0] : "VikingShip";
string root = args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "heaveho-example");
Paths.SetRoot(root);
Console.WriteLine($"BepInEx folder: {root} (asset files in {Path.Combine(Paths.PluginPath, "HeaveHo")})");

Plugin plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

ZNetScene scene = new GameObject("_NetScene").AddComponent<ZNetScene>();
scene.m_prefabs.AddRange(new[] { new GameObject("vfx_water_surface_fish"), new GameObject("vfx_watersplash_bathtub") });
new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
new GameObject("Hud").AddComponent<Hud>();
// RowerHud turns the HUD about the vertical so that it faces Camera.main.
new GameObject("Main Camera").AddComponent<Camera>().transform.position = new Vector3(0f, 34f, -20f);
// A single-player world: the game is its own server.
ZNet.instance = new ZNet(true);
ZRoutedRpc.instance = new ZRoutedRpc();
Player player = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();

// The ship's prefab, built whole before Ship wakes: hull, helm at the stern, benches along both sides.
GameObject ship = new GameObject(shipName + "(Clone)");
// Because of the "(Clone)" suffix, Utils.GetPrefabName gives back the bare shipName. The height of
// 30 equals the stub's water level.
ship.transform.position = new Vector3(0f, 30f, 0f);
ship.AddComponent<ZNetView>();
Rigidbody body = ship.AddComponent<Rigidbody>();
body.mass = 1000f;
body.inertiaTensor = Vector3.one * 12000f;
GameObject hull = Part(GameObject.CreatePrimitive(PrimitiveType.Cube), "hull", new Vector3(0f, 0.5f, 0f));
hull.transform.localScale = new Vector3(3f, 1.6f, 12f);
hull.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece"));
// The hull spans z -6 to 6, so the rudder at -5.5 sits near its stern end.
Part(new GameObject(), "rudder", new Vector3(0f, 0.8f, -5.5f)).AddComponent<ShipControlls>();
// This loop makes 4 benches times 2 sides, which is 8 chairs. The bench z values are 2·bench−3,
// giving -3, -1, 1 and 3, and each chair sits at x ±0.9.
for (int bench = 0; bench < 4; bench++)
{
    foreach (float side in new[] { 0.9f, -0.9f })
    {
        Chair chair = Part(new GameObject(), "sit_box", new Vector3(side, 0.6f, bench * 2f - 3f)).AddComponent<Chair>();
        chair.m_attachAnimation = "attach_sitship";
        chair.m_attachPoint = new GameObject("attachpoint").transform;
        chair.m_attachPoint.SetParent(chair.transform, false);
    }
}
ship.AddComponent<Ship>();

Chair seat = ship.GetComponentsInChildren<Chair>(true)[0];
player.AttachStart(seat.m_attachPoint);
// Mask reads the ZDO fetched once here.
ZDO zdo = ship.GetComponent<ZNetView>().GetZDO();
// Forward is held while t is just over 1 s to 1.5 s and just over 3 s to 3.5 s, which is roughly
// frames 51–75 and 151–175.
for (int frame = 1; frame <= 400; frame++)
{
    // Forward pressed at 1 s and let go, pressed again at 3 s: two steps up.
    float t = frame * 0.02f;
    player.SetControls(new Vector3(0f, 0f, (t > 1f && t <= 1.5f) || (t > 3f && t <= 3.5f) ? 1f : 0f));
    Engine.RunFrame(0.02f);
    // This fires on every 50th frame, so there is one report per simulated second.
    if (frame % 50 != 0) continue;
    foreach (string message in player.m_messages) Console.WriteLine("  message " + message);
    // Clearing the messages makes each report show only the messages raised since the last one.
    player.m_messages.Clear();
    RowingShip rowing = ship.GetComponent<RowingShip>();
    Transform oar = ship.GetComponentsInChildren<Transform>(true).FirstOrDefault(o => o.name == "HeaveHo_Oar_0");
    Console.WriteLine($"t={t:F0}s gear {rowing.LocalGear}, stamina {player.GetStamina():F1}, masks row/hard/back "
        + $"{Mask("HeaveHo_RowerMask")}/{Mask("HeaveHo_HardMask")}/{Mask("HeaveHo_BackMask")}, force {body.GetAccumulatedForce()}, "
        + $"torque {body.GetAccumulatedTorque()}, speed {body.linearVelocity.magnitude:F2} m/s, "
        + $"splashes {Resources.FindObjectsOfTypeAll<GameObject>().Count(g => g.name.StartsWith("vfx_") && g.name.EndsWith("(Clone)"))}");
    Console.WriteLine($"  oar at {oar?.localPosition} angles {oar?.localEulerAngles}; {Hud()}");
}

// The player stands up and two frames run before the HUD is checked again.
player.AttachStop();
Engine.RunFrame(0.02f);
Engine.RunFrame(0.02f);
Console.WriteLine("Stood up; " + Hud());
Object.Destroy(plugin);
Console.WriteLine($"Unloaded: RowingShip {(ship.GetComponent<RowingShip>() == null ? "gone" : "left")}, "
    + $"oars {ship.GetComponentsInChildren<Transform>(true).Count(o => o.name.StartsWith("HeaveHo_"))}");

// The local values are set with worldPositionStays false, so `at` is relative to the ship.
GameObject Part(GameObject go, string name, Vector3 at)
{
    go.name = name;
    go.transform.SetParent(ship.transform, false);
    go.transform.localPosition = at;
    return go;
}

// Gives the int stored under the key's stable hash, or 0 when that key was never set.
int Mask(string key) => zdo.GetInt(key.GetStableHashCode());

// FindObjectsOfTypeAll also finds inactive objects, so an existing but hidden HUD is reported as
// hidden. GetComponentsInChildren without an argument skips inactive children, so only lit
// chevrons are counted: one for gears -1 and 1, and two for gear 2. The bar's x scale is 0.4 times
// the stroke lift, so a scale of 0.2 prints as 0.50.
string Hud()
{
    GameObject hud = Resources.FindObjectsOfTypeAll<GameObject>().FirstOrDefault(g => g.name == "HeaveHo_Hud");
    if (hud == null || !hud.activeSelf) return "HUD hidden";
    int arrows = hud.GetComponentsInChildren<Transform>().Count(a => a.name == "HeaveHo_HudArrow");
    Transform bar = hud.GetComponentsInChildren<Transform>().First(b => b.name == "HeaveHo_HudBar");
    return $"HUD at {hud.transform.position}, {arrows} arrows, stroke bar {bar.localScale.x / 0.4f:F2}";
}
