/*
 * Stand-in for the BepInEx mod loader, not BepInEx itself: a plugin's cfg file. Bind returns an
 * entry whose value comes from the file when the file has it, else the default; every Bind and
 * every change writes the file again, keeping the entries that nothing has bound yet.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        internal string Section, Key, Description;
        internal abstract string Serialized();
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly ConfigFile file;
        private T value;

        internal ConfigEntry(ConfigFile file, T value)
        {
            this.file = file;
            this.value = value;
        }

        public T DefaultValue { get; internal set; }

        public T Value
        {
            get { return value; }
            set
            {
                this.value = value;
                file.Save();
            }
        }

        internal override string Serialized()
        {
            return ConfigFile.Write(value);
        }
    }

    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new Dictionary<string, ConfigEntryBase>();
        /// <summary>Values read from the file that no Bind has claimed yet, by "section\nkey".</summary>
        private readonly Dictionary<string, string> orphans = new Dictionary<string, string>();

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            if (File.Exists(configPath))
            {
                string section = "";
                foreach (string raw in File.ReadAllLines(configPath))
                {
                    string line = raw.Trim();
                    if (line.Length == 0 || line.StartsWith("#"))
                    {
                        continue;
                    }
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                        continue;
                    }
                    int eq = line.IndexOf('=');
                    if (eq > 0)
                    {
                        orphans[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                    }
                }
            }
            else if (saveOnInit)
            {
                Save();
            }
        }

        public string ConfigFilePath { get; }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out ConfigEntryBase existing))
            {
                return (ConfigEntry<T>)existing;
            }
            T value = defaultValue;
            if (orphans.TryGetValue(id, out string text))
            {
                orphans.Remove(id);
                try
                {
                    value = (T)Read(text, typeof(T));
                }
                catch (Exception)
                {
                    // An unreadable value falls back to the default, which is written back.
                }
            }
            ConfigEntry<T> entry = new ConfigEntry<T>(this, value)
            {
                Section = section,
                Key = key,
                Description = description,
                DefaultValue = defaultValue
            };
            entries[id] = entry;
            Save();
            return entry;
        }

        public void Save()
        {
            string dir = Path.GetDirectoryName(ConfigFilePath);
            if (!string.IsNullOrEmpty(dir))
            {
                Directory.CreateDirectory(dir);
            }
            var lines = entries.Values.Select(e => new { e.Section, e.Key, e.Description, Value = e.Serialized() })
                .Concat(orphans.Select(o => new
                {
                    Section = o.Key.Substring(0, o.Key.IndexOf('\n')),
                    Key = o.Key.Substring(o.Key.IndexOf('\n') + 1),
                    Description = (string)null,
                    o.Value
                }));
            StringBuilder text = new StringBuilder();
            foreach (var section in lines.GroupBy(l => l.Section).OrderBy(g => g.Key, StringComparer.Ordinal))
            {
                text.Append('[').Append(section.Key).Append("]\n\n");
                foreach (var line in section.OrderBy(l => l.Key, StringComparer.Ordinal))
                {
                    if (!string.IsNullOrEmpty(line.Description))
                    {
                        text.Append("## ").Append(line.Description.Replace("\n", "\n## ")).Append('\n');
                    }
                    text.Append(line.Key).Append(" = ").Append(line.Value).Append("\n\n");
                }
            }
            File.WriteAllText(ConfigFilePath, text.ToString());
        }

        internal static string Write(object value)
        {
            if (value is bool b)
            {
                return b ? "true" : "false";
            }
            return Convert.ToString(value, CultureInfo.InvariantCulture);
        }

        private static object Read(string text, Type type)
        {
            if (type == typeof(bool))
            {
                return bool.Parse(text);
            }
            if (type.IsEnum)
            {
                return Enum.Parse(type, text, true);
            }
            if (type == typeof(KeyboardShortcut))
            {
                return KeyboardShortcut.Deserialize(text);
            }
            return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
        }
    }

    /// <summary>A key setting, written in the cfg file as the key's name (for example F9).</summary>
    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey)
        {
            MainKey = mainKey;
        }

        public KeyCode MainKey { get; }

        /// <summary>True on the frame the key goes down.</summary>
        public bool IsDown()
        {
            return MainKey != KeyCode.None && UnityInput.Current.GetKeyDown(MainKey);
        }

        public static KeyboardShortcut Deserialize(string text)
        {
            return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true));
        }

        public override string ToString()
        {
            return MainKey.ToString();
        }
    }
}
