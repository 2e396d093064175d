/*
 * Wraps a BepInEx config file so each setting is bound with a display order and a server-sync tag,
 * and can take over a value left under an old section or key. Init must run first: it stores the
 * file and the sync target, and reaches the file's orphaned-entry table by reflection. Migrate,
 * PurgeSection and PurgeOldSections then take entries out of that table, so those lines are not
 * written back when the file is saved.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using HeaveHo.Shared;

namespace HeaveHo
{
    /// <summary>Display attributes read by a configuration manager.</summary>
    internal sealed class ConfigurationManagerAttributes
    {
        /// <summary>
        /// Null leaves a display attribute unset; Bind always fills Order and sets IsAdvanced only
        /// for advanced entries.
        /// </summary>
        public int? Order;
        public bool? IsAdvanced;
        public bool? ReadOnly;
    }

    internal static class Cfg
    {
        private static ConfigFile file = null!;
        internal static ServerSettings? Synced;
        /// <summary>
        /// Unrecognised lines from the loaded file, keyed by section and key; stays null if the
        /// property lookup fails, which turns migrations and purges into no-ops.
        /// </summary>
        private static Dictionary<ConfigDefinition, string>? orphans;

        internal static void Init(ConfigFile config, ServerSettings synced)
        {
            file = config;
            Synced = synced;
            orphans = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")?.GetValue(config)
                as Dictionary<ConfigDefinition, string>;
        }

        internal static ConfigEntry<T> Bind<T>(string section, string key, T def, string desc,
            AcceptableValueBase? range = null, bool advanced = false, int? order = null, string? from = null,
            bool local = false)
        {
            // Without an explicit order, each call takes the next descending value, so the first
            // such entry gets 100000 and the second 99999, which keeps them in binding order.
            ConfigurationManagerAttributes attr = new ConfigurationManagerAttributes
            {
                Order = order ?? nextOrder--,
                IsAdvanced = advanced ? true : null
            };
            // The tag goes only on shared entries, and only once, so a description that already
            // carries it is left unchanged.
            if (!local && !desc.Contains("[Synced with Server]"))
                desc += " [Synced with Server]";
            ConfigEntry<T> entry = file.Bind(section, key, def,
                new ConfigDescription(desc, range, attr));
            if (!local) Synced?.Add(entry);
            // Migration runs after binding, so the old value overwrites whatever value binding
            // produced.
            if (from != null) Migrate(entry, from);
            return entry;
        }

        /// <summary>Move a value from an old section/key (orphaned by a rename) onto this entry, once.</summary>
        private static void Migrate(ConfigEntryBase entry, string from)
        {
            if (orphans == null) return;
            // Each ';'-separated part is an old location, split into Section and Key at the first
            // slash; the first one still present wins and is removed, so it moves only once.
            foreach (string part in from.Split(';'))
            {
                int slash = part.IndexOf('/');
                ConfigDefinition old = new ConfigDefinition(part.Substring(0, slash), part.Substring(slash + 1));
                if (!orphans.TryGetValue(old, out string? serialized)) continue;
                orphans.Remove(old);
                entry.SetSerializedValue(serialized);
                Plugin.Log.LogInfo($"Config: moved '{old.Section} / {old.Key}' to '{entry.Definition.Section} / {entry.Definition.Key}' ({serialized}).");
                return;
            }
        }

        /// <summary>Drop orphan lines of a section that is being rebound fresh.</summary>
        internal static void PurgeSection(string section)
        {
            if (orphans == null) return;
            List<ConfigDefinition> old = new List<ConfigDefinition>();
            // Matches are collected first because the dictionary cannot be changed while its keys
            // are being enumerated.
            foreach (ConfigDefinition def in orphans.Keys)
                if (def.Section == section) old.Add(def);
            foreach (ConfigDefinition def in old)
                orphans.Remove(def);
        }

        /// <summary>Drop orphan lines of retired sections, then save.</summary>
        internal static void PurgeOldSections()
        {
            if (orphans != null)
            {
                List<ConfigDefinition> old = new List<ConfigDefinition>();
                foreach (ConfigDefinition def in orphans.Keys)
                    if (OldSections.Contains(def.Section)) old.Add(def);
                foreach (ConfigDefinition def in old)
                    orphans.Remove(def);
            }
            file.Save();
        }

        internal static void Save()
        {
            file.Save();
        }

        private static int nextOrder = 100000;

        private static readonly HashSet<string> OldSections = new HashSet<string>
        {
            "0. Seats", "0. Controls", "1. Rowing", "2. Stamina", "3. Oars", "4. HUD", "5. Splashes", "9. Debug",
            "5. Oar rendering (experimental)", "3. Oars (all ships)", "4. Splashes", "5. Rower HUD", "9. Advanced"
        };
    }
}
