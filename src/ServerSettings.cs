using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;

namespace HeaveHo.Shared
{
    /// <summary>
    /// While this game is a client on a server that has the plug-in, every added entry takes the
    /// server's value; the player's own values come back when it leaves. Both sides talk over one
    /// routed RPC: a client asks once it joins, and the server answers, and sends again to everybody
    /// whenever one of its settings changes or an entry is added.
    /// </summary>
    internal class ServerSettings : IDisposable
    {
        private readonly string rpcName;
        private readonly ManualLogSource log;
        private readonly List<ConfigEntryBase> entries = new List<ConfigEntryBase>();
        // The server's values as last received, and the player's own values of the entries that took one.
        private readonly Dictionary<ConfigDefinition, string> serverValues = new Dictionary<ConfigDefinition, string>();
        private readonly Dictionary<ConfigEntryBase, string> ownValues = new Dictionary<ConfigEntryBase, string>();
        private ZRoutedRpc? rpc;
        private bool server;
        private bool changed;

        internal ServerSettings(string guid, ConfigFile config, ManualLogSource logger)
        {
            rpcName = guid + " ServerSettings";
            log = logger;
            config.SettingChanged += (_, _) => changed = true;
        }

        internal void Add(ConfigEntryBase entry)
        {
            entries.Add(entry);
            changed = true;
            if (serverValues.TryGetValue(entry.Definition, out string? value))
                Take(entry, value);
        }

        internal void Update()
        {
            // A new world brings a new RPC object; none means this game left the server.
            if (ZRoutedRpc.instance != rpc)
            {
                Restore();
                rpc = ZRoutedRpc.instance;
                if (rpc == null)
                    return;
                server = ZNet.instance != null && ZNet.instance.IsServer();
                rpc.Register<ZPackage>(rpcName, server ? OnAsked : OnValues);
                if (!server)
                    rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpcName, new ZPackage());
            }
            if (server && changed && rpc != null)
            {
                changed = false;
                rpc.InvokeRoutedRPC(ZRoutedRpc.Everybody, rpcName, Pack());
            }
        }

        public void Dispose()
        {
            Restore();
            entries.Clear();
        }

        private ZPackage Pack()
        {
            ZPackage package = new ZPackage();
            package.Write(entries.Count);
            foreach (ConfigEntryBase entry in entries)
            {
                package.Write(entry.Definition.Section);
                package.Write(entry.Definition.Key);
                package.Write(entry.GetSerializedValue());
            }
            return package;
        }

        // A request is empty; the server's own broadcast arrives here too, and gets no answer.
        private void OnAsked(long sender, ZPackage request)
        {
            if (request.GetArray().Length == 0)
                rpc?.InvokeRoutedRPC(sender, rpcName, Pack());
        }

        private void OnValues(long sender, ZPackage package)
        {
            // Requests, this client's own among them, arrive here too, empty.
            if (package.GetArray().Length == 0)
                return;
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
                serverValues[new ConfigDefinition(package.ReadString(), package.ReadString())] = package.ReadString();
            int taken = 0;
            foreach (ConfigEntryBase entry in entries)
            {
                if (serverValues.TryGetValue(entry.Definition, out string? value))
                {
                    Take(entry, value);
                    taken++;
                }
            }
            log.LogInfo($"Using the server's values for {taken} synced settings.");
        }

        private void Take(ConfigEntryBase entry, string value)
        {
            if (!ownValues.ContainsKey(entry))
                ownValues[entry] = entry.GetSerializedValue();
            entry.SetSerializedValue(value);
        }

        private void Restore()
        {
            foreach (KeyValuePair<ConfigEntryBase, string> own in ownValues)
                own.Key.SetSerializedValue(own.Value);
            ownValues.Clear();
            serverValues.Clear();
        }
    }
}
