// Stand-in for BepInEx's ConfigEntry<T>, ConfigDescription and AcceptableValueRange<T>.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class ConfigEntry<T> : IConfigEntry
    {
        T current;

        internal ConfigEntry(ConfigFile file, string section, string key, T defaultValue, ConfigDescription description)
        {
            ConfigFile = file;
            Section = section;
            Key = key;
            DefaultValue = defaultValue;
            Description = description;
            current = Clamp(defaultValue);
        }

        public ConfigFile ConfigFile { get; }
        public event EventHandler SettingChanged;
        internal string Section { get; }
        internal string Key { get; }
        string IConfigEntry.Section => Section;
        string IConfigEntry.Key => Key;
        internal T DefaultValue { get; }
        internal ConfigDescription Description { get; }

        public T Value
        {
            get => current;
            set
            {
                T v = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(v, current)) return;
                current = v;
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
                ConfigFile.OnSettingChanged();
            }
        }

        // A value read from the file; unparsable text keeps the default.
        internal void Load(string text)
        {
            // Text that fails to parse is dropped silently here, while BepInEx logs a warning that
            // the value was ignored.
            if (ConfigFile.TryParse(typeof(T), text, out object v)) current = Clamp((T)v);
        }

        T Clamp(T v) => Description.AcceptableValues == null ? v : (T)Description.AcceptableValues.Clamp(v);

        void IConfigEntry.Write(StringBuilder sb)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Split('\n'))
                    sb.Append("## ").AppendLine(line.TrimEnd('\r'));
            sb.AppendLine("# Setting type: " + typeof(T).Name);
            sb.AppendLine("# Default value: " + ConfigFile.ToText(DefaultValue));
            if (Description.AcceptableValues != null) sb.AppendLine(Description.AcceptableValues.DescriptionLine());
            sb.Append(Key).Append(" = ").AppendLine(ConfigFile.ToText(current)).AppendLine();
        }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }

        internal string Description { get; }
        internal AcceptableValueBase AcceptableValues { get; }
    }

    public abstract class AcceptableValueBase
    {
        internal abstract object Clamp(object value);
        internal abstract string DescriptionLine();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;

        public AcceptableValueRange(T minValue, T maxValue)
        {
            // The bounds are stored unchecked, whereas BepInEx throws ArgumentException when
            // either is null or minValue is not below maxValue.
            min = minValue;
            max = maxValue;
        }

        internal override object Clamp(object value)
        {
            var v = (T)value;
            if (min.CompareTo(v) > 0) return min;
            if (max.CompareTo(v) < 0) return max;
            return v;
        }

        internal override string DescriptionLine()
            => "# Acceptable value range: From " + ConfigFile.ToText(min) + " to " + ConfigFile.ToText(max);
    }
}
