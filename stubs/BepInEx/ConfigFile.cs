// Stand-in for BepInEx's settings (ConfigFile, ConfigEntry, KeyboardShortcut), which can't be had
// here: the file is read once, as "[Section]" headings and "Key = value" lines, and each bound entry
// starts from the value written there, else from its default.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;

namespace BepInEx.Configuration
{
    public sealed class ConfigFile
    {
        private readonly Dictionary<string, string> _written = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public ConfigFile(string path)
        {
            ConfigFilePath = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith("#") && line.Contains("="))
                {
                    int eq = line.IndexOf('=');
                    _written[section + "\n" + line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
            }
        }

        public string ConfigFilePath { get; }

        /// <summary>
        /// In this stub, each call makes a new entry and writes nothing back. BepInEx instead saves
        /// the default to the file and returns the same entry when a key is bound twice.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var entry = new ConfigEntry<T>(defaultValue, description);
            if (_written.TryGetValue(section + "\n" + key, out string text)) entry.Value = Parse<T>(text, defaultValue);
            return entry;
        }

        private static T Parse<T>(string text, T fallback)
        {
            try
            {
                if (typeof(T) == typeof(KeyboardShortcut)) return (T)(object)KeyboardShortcut.Deserialize(text);
                if (typeof(T).IsEnum) return (T)Enum.Parse(typeof(T), text, true);
                return (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception) { return fallback; }
        }
    }

    public sealed class ConfigEntry<T>
    {
        internal ConfigEntry(T defaultValue, string description) { DefaultValue = defaultValue; Value = defaultValue; Description = description; }
        public T DefaultValue { get; }
        public string Description { get; }
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public KeyCode MainKey { get; }
        /// <summary>
        /// Only the main key counts in this stub; BepInEx's shortcut also requires its modifier
        /// keys to be held.
        /// </summary>
        public bool IsDown() => Input.GetKeyDown(MainKey);

        public static KeyboardShortcut Deserialize(string text) => new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), text.Trim(), true));
        public override string ToString() => MainKey.ToString();
    }
}
