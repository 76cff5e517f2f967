// Stand-in for BepInEx's ConfigFile: typed entries bound to a real INI-like .cfg text file.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly List<IConfigEntry> entries = new List<IConfigEntry>();
        // Values read from the file whose key is not bound (yet); kept and written back on Save.
        readonly Dictionary<(string Section, string Key), string> orphans = new Dictionary<(string, string), string>();

        public ConfigFile(string configPath)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath)) Read();
        }

        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        /// <summary>
        /// Handlers get EventArgs.Empty here, while BepInEx's ConfigFile.SettingChanged passes
        /// SettingChangedEventArgs naming the changed entry.
        /// </summary>
        public event EventHandler SettingChanged;

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
            => Bind(section, key, defaultValue, new ConfigDescription(description));

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            IConfigEntry existing = entries.FirstOrDefault(e => e.Section == section && e.Key == key);
            if (existing != null) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T>(this, section, key, defaultValue, configDescription ?? new ConfigDescription(null));
            if (orphans.Remove((section, key), out string text)) entry.Load(text);
            entries.Add(entry);
            if (SaveOnConfigSet) Save();
            return entry;
        }

        public void Save()
        {
            var sb = new StringBuilder();
            var sections = entries.Select(e => e.Section).Concat(orphans.Keys.Select(k => k.Section))
                .Distinct().OrderBy(s => s, StringComparer.Ordinal);
            foreach (string section in sections)
            {
                sb.Append('[').Append(section).AppendLine("]").AppendLine();
                foreach (IConfigEntry e in entries)
                    if (e.Section == section) e.Write(sb);
                foreach (var o in orphans)
                    if (o.Key.Section == section) sb.Append(o.Key.Key).Append(" = ").AppendLine(o.Value).AppendLine();
            }
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(ConfigFilePath, sb.ToString());
        }

        internal void OnSettingChanged() => SettingChanged?.Invoke(this, EventArgs.Empty);

        void Read()
        {
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2).Trim(); continue; }
                int eq = line.IndexOf('=');
                if (eq > 0) orphans[(section, line.Substring(0, eq).Trim())] = line.Substring(eq + 1).Trim();
            }
        }

        // Text form of a value: invariant culture, bools as true/false, enums by name.
        internal static string ToText(object value)
            => value is bool b ? (b ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        internal static bool TryParse(Type type, string text, out object value)
        {
            // Only string, float, int, bool and enum types parse here, fewer than BepInEx's
            // converter handles (double and long among them), so an entry of any other type keeps
            // its default when read from the file.
            value = null;
            if (type == typeof(string)) value = text;
            else if (type == typeof(float) && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out float f)) value = f;
            else if (type == typeof(int) && int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i)) value = i;
            else if (type == typeof(bool) && bool.TryParse(text, out bool b)) value = b;
            else if (type.IsEnum && Enum.TryParse(type, text, true, out object e)) value = e;
            return value != null;
        }
    }

    internal interface IConfigEntry
    {
        string Section { get; }
        string Key { get; }
        void Write(StringBuilder sb);
    }
}
