using System;
using System.IO;
using System.Linq;
using BepInEx;
using HeaveHo;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HeaveHo.Tests
{
    // Each test starts from a clean world with its own loader folder: the game's scene, the water,
    // the HUD and the local player; the plug-in is loaded by Load, as the loader does.
    public abstract class World : IDisposable
    {
        protected readonly string Root = Path.Combine(Path.GetTempPath(), "heaveho-tests", Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Log = new StringWriter();
        protected readonly Player Me;
        protected Plugin Plugin;

        protected World()
        {
            Engine.Reset();
            Paths.SetRoot(Root);
            Console.SetOut(Log);
            new GameObject("_NetScene").AddComponent<ZNetScene>();
            new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
            new GameObject("Hud").AddComponent<Hud>();
            Me = Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        }

        public void Dispose()
        {
            if (Plugin != null) Object.Destroy(Plugin);
            Engine.Reset();
            ZNetView.m_forceDisableInit = false;
        }

        protected string Assets => Directory.CreateDirectory(Path.Combine(Paths.PluginPath, "HeaveHo")).FullName;

        protected void Config(string text)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.ModGuid + ".cfg"), text);
        }

        protected string ConfigText => File.ReadAllText(Path.Combine(Paths.ConfigPath, Plugin.ModGuid + ".cfg"));

        protected Plugin Load() => Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();

        // A ship as the game spawns its prefab, whole before Ship wakes: a 3 x 1.6 x 12 m hull, the helm
        // at the stern, and by default two benches of rowing chairs at x = ±0.9.
        protected GameObject Spawn(string prefab, Action<GameObject> chairs = null)
        {
            var ship = new GameObject(prefab + "(Clone)");
            ship.transform.position = new Vector3(0f, 30f, 0f);
            ship.AddComponent<ZNetView>();
            var body = ship.AddComponent<Rigidbody>();
            body.mass = 1000f;
            body.inertiaTensor = Vector3.one * 1e9f;
            var hull = GameObject.CreatePrimitive(PrimitiveType.Cube);
            hull.name = "hull";
            hull.transform.SetParent(ship.transform, false);
            hull.transform.localPosition = new Vector3(0f, 0.5f, 0f);
            hull.transform.localScale = new Vector3(3f, 1.6f, 12f);
            hull.GetComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Custom/Piece"));
            var helm = new GameObject("rudder").AddComponent<ShipControlls>();
            helm.transform.SetParent(ship.transform, false);
            helm.transform.localPosition = new Vector3(0f, 0.8f, -5.5f);
            (chairs ?? (s => { Chair(s, 0.9f, -1f); Chair(s, -0.9f, -1f); Chair(s, 0.9f, 1f); Chair(s, -0.9f, 1f); }))(ship);
            ship.AddComponent<Ship>();
            return ship;
        }

        protected static Chair Chair(GameObject ship, float x, float z, string name = "sit_box", string anim = "attach_sitship")
        {
            var chair = new GameObject(name).AddComponent<Chair>();
            chair.transform.SetParent(ship.transform, false);
            chair.transform.localPosition = new Vector3(x, 0.6f, z);
            chair.m_attachAnimation = anim;
            chair.m_attachPoint = new GameObject("attachpoint").transform;
            chair.m_attachPoint.SetParent(chair.transform, false);
            return chair;
        }

        protected void Sit(GameObject ship, int seat) => Me.AttachStart(ship.GetComponentsInChildren<Chair>(true)[seat].m_attachPoint);

        // A ship spawned with the local player sat at one of its oars, one frame on.
        protected GameObject Seated(string prefab = "VikingShip", int seat = 0)
        {
            var ship = Spawn(prefab);
            Sit(ship, seat);
            Frames(1);
            return ship;
        }

        // Frames with the forward/back control held at the given value, as the game's controller gives it.
        protected void Frames(int count, float forward = 0f)
        {
            for (int i = 0; i < count; i++)
            {
                Me.SetControls(new Vector3(0f, 0f, forward));
                Engine.RunFrame(0.02f);
            }
        }

        // Forward (+) or back (-) pressed and let go, once a step.
        protected void Shift(int steps)
        {
            for (int i = 0; i < Math.Abs(steps); i++)
            {
                Frames(1, Math.Sign(steps));
                Frames(1);
            }
        }

        protected static int Mask(GameObject ship, string key) =>
            ship.GetComponent<ZNetView>().GetZDO().GetInt(key.GetStableHashCode());

        protected static Transform[] Named(GameObject root, string prefix) =>
            root.GetComponentsInChildren<Transform>(true).Where(t => t.name.StartsWith(prefix)).ToArray();

        protected static void Row(GameObject ship, int code) => ship.GetComponent<ZNetView>().InvokeRPC("HeaveHo_Row", code);
    }
}
