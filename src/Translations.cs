using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace Nick.Shared
{
    /// <summary>The plug-in's messages, from the English strings that ship inside its assembly as
    /// English.txt, one "key = text" line a key.</summary>
    internal static class Translations
    {
        private static readonly Dictionary<string, string> strings = new Dictionary<string, string>();

        internal static void Load(BaseUnityPlugin plugin)
        {
            using Stream stream = plugin.GetType().Assembly.GetManifestResourceStream("English.txt")!;
            using StreamReader reader = new StreamReader(stream);
            string? line;
            while ((line = reader.ReadLine()) != null)
            {
                int eq = line.IndexOf('=');
                if (eq > 0)
                    strings[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
            }
        }

        /// <summary>The key's text with {0}, {1}, … filled from args; an unknown key is shown as it is.</summary>
        internal static string T(string key, params object[] args) =>
            strings.TryGetValue(key, out string? text) ? string.Format(text, args) : key;

        internal static void Unload() => strings.Clear();
    }
}
