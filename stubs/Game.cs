// Stand-in for the game (its types, in the global namespace): ships, the player, seats, the
// networked objects and routed RPCs, the water and the HUD. It is a single-player world: an RPC
// reaches the handler on this peer. The host acts through a few plain members (sitting down,
// raising the sail, giving a ship away, handing one peer's routed RPCs to another).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Ship : MonoBehaviour
{
    public bool m_sailUp;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() { }

    public bool IsSailUp() => m_sailUp;
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;
    private Transform m_attachPoint;
    public float m_stamina = 100f;
    // The movement the controls last asked for, and the messages shown to the player.
    public Vector3 m_moveDir;
    public readonly List<string> m_messages = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir) => m_moveDir = movedir;

    public void Message(MessageHud.MessageType type, string msg) => m_messages.Add(type + ": " + msg);
    public float GetStamina() => m_stamina;
    public void UseStamina(float v) => m_stamina = Mathf.Max(0f, m_stamina - v);
    public bool IsAttached() => m_attachPoint != null;
    public void AttachStart(Transform attachPoint) => m_attachPoint = attachPoint;
    public void AttachStop() => m_attachPoint = null;
}

public class Chair : MonoBehaviour
{
    public Transform m_attachPoint;
    public string m_attachAnimation = "attach_chair";
}

public class ShipControlls : MonoBehaviour
{
    public Transform m_attachPoint;
}

public class ZDO
{
    private readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    public bool m_ownedHere = true;
    public int GetInt(int hash, int defaultValue = 0) => ints.TryGetValue(hash, out int v) ? v : defaultValue;
    public void Set(int hash, int value) => ints[hash] = value;
}

public class ZNetView : MonoBehaviour
{
    // While set, objects made are previews with no networked state.
    public static bool m_forceDisableInit;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> rpcs = new Dictionary<string, Action<long, object[]>>();

    private void Awake() => m_zdo = m_forceDisableInit ? null : new ZDO();

    public bool IsValid() => m_zdo != null;
    public ZDO GetZDO() => m_zdo;
    public bool IsOwner() => m_zdo != null && m_zdo.m_ownedHere;
    public void Register<T>(string name, Action<long, T> f) => rpcs[name] = (sender, args) => f(sender, (T)args[0]);
    public void Unregister(string name) => rpcs.Remove(name);

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (rpcs.TryGetValue(method, out var f)) f(ZRoutedRpc.LocalPeer, parameters);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private void Awake() => instance = this;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private void Awake() => instance = this;
}

public enum LiquidType { All }

public static class Floating
{
    // A calm sea at the zone system's water level; no liquid without one.
    public static float GetLiquidLevel(Vector3 p, float waveFactor, LiquidType type) =>
        ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public static class ZInput
{
    // No gamepad here.
    public static bool IsGamepadActive() => false;
}

public class Hud : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public static class Utils
{
    // "VikingShip(Clone)" is an instance of the prefab "VikingShip".
    public static string GetPrefabName(GameObject go)
    {
        int paren = go.name.IndexOf('(');
        return (paren < 0 ? go.name : go.name.Substring(0, paren)).Trim();
    }
}

public static class StringExtensionMethods
{
    // The same number for the same text in every run and on every peer.
    public static int GetStableHashCode(this string str)
    {
        int hash = 5381;
        foreach (char c in str) hash = hash * 33 ^ c;
        return hash;
    }
}

public class ZNet
{
    public static ZNet instance;
    private readonly bool server;
    public ZNet(bool isServer) { server = isServer; }
    public bool IsServer() => server;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public const long Everybody = 0;
    internal const long LocalPeer = 1;
    private static long nextPeer = 1;
    private readonly long peer = ++nextPeer;
    private readonly Dictionary<string, Action<long, object[]>> handlers = new Dictionary<string, Action<long, object[]>>();
    private readonly List<(long target, string method, object[] args)> sent = new List<(long, string, object[])>();

    public void Register<T>(string name, Action<long, T> f) => handlers[name] = (sender, args) => f(sender, (T)args[0]);
    // A message to everybody, or to this peer, reaches this peer's own handler at once too.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        sent.Add((targetPeerID, methodName, parameters));
        if ((targetPeerID == Everybody || targetPeerID == peer) && handlers.TryGetValue(methodName, out var f))
            f(peer, Copy(parameters));
    }

    // The host's part: what this peer sent to the other one (or to everybody) arrives there.
    public void DeliverTo(ZRoutedRpc other)
    {
        var due = sent.Where(s => s.target == Everybody || s.target == other.peer).ToArray();
        sent.Clear();
        foreach (var (_, method, args) in due)
            if (other.handlers.TryGetValue(method, out var f))
                f(peer, Copy(args));
    }

    private static object[] Copy(object[] args) => args.Select(a => a is ZPackage p ? new ZPackage(p.GetArray()) : a).ToArray();
}

public class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int v) => writer.Write(v);
    public void Write(string v) => writer.Write(v);
    public int ReadInt() => reader.ReadInt32();
    public string ReadString() => reader.ReadString();
    public byte[] GetArray() => stream.ToArray();
}
