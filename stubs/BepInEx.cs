// Stand-in for BepInEx: the plugin attribute, BaseUnityPlugin with the plugin's own config file, the config file itself and logging.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Configuration;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = Version;
        }

        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            BepInPlugin plugin = (BepInPlugin)Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
            // The path here is relative to the working directory, where BepInEx puts config files
            // under the game's own BepInEx folder.
            Config = new ConfigFile(Path.Combine("BepInEx", "config", plugin.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigDefinition
    {
        public ConfigDefinition(string section, string key)
        {
            Section = section;
            Key = key;
        }

        public string Section { get; }
        public string Key { get; }
    }

    public class ConfigDescription
    {
        public ConfigDescription(string description)
        {
            Description = description;
        }

        public string Description { get; }
    }

    public class ConfigEntry<T>
    {
        public T Value { get; set; }
    }

    public class ConfigFile
    {
        private readonly string path;
        private readonly Dictionary<(string, string), string> values = new Dictionary<(string, string), string>();
        private string last_section;

        public ConfigFile(string path)
        {
            this.path = path;
            Directory.CreateDirectory(Path.GetDirectoryName(path));

            if (!File.Exists(path))
                return;

            foreach (string line in File.ReadAllLines(path))
            {
                string text = line.Trim();
                int equals = text.IndexOf('=');

                if (text.StartsWith("["))
                    last_section = text.Trim('[', ']');
                else if (!text.StartsWith("#") && equals > 0)
                    values[(last_section, text.Substring(0, equals).Trim())] = text.Substring(equals + 1).Trim();
            }
        }

        /// <summary>
        /// Binding a key twice appends it again and returns a new entry, where BepInEx returns the
        /// entry already bound; values are parsed with Convert.ChangeType rather than BepInEx's
        /// converters, and setting Value writes nothing to the file.
        /// </summary>
        public ConfigEntry<T> Bind<T>(ConfigDefinition configDefinition, T defaultValue, ConfigDescription configDescription)
        {
            if (values.TryGetValue((configDefinition.Section, configDefinition.Key), out string value))
            {
                return new ConfigEntry<T>
                {
                    Value = typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), value)
                                             : (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture)
                };
            }

            string text = "";

            if (last_section != configDefinition.Section)
            {
                last_section = configDefinition.Section;
                text += "\n[" + last_section + "]\n";
            }

            string default_text = Convert.ToString(defaultValue, CultureInfo.InvariantCulture);
            text += "\n## " + configDescription.Description.Replace("\n", "\n## ") + "\n" +
                    "# Default value: " + default_text + "\n" +
                    configDefinition.Key + " = " + default_text + "\n";
            File.AppendAllText(path, text);

            return new ConfigEntry<T> { Value = defaultValue };
        }
    }
}

namespace BepInEx.Logging
{
    public static class Logger
    {
        public static ManualLogSource CreateLogSource(string sourceName)
        {
            return new ManualLogSource(sourceName);
        }
    }

    public class ManualLogSource
    {
        private readonly string source_name;

        public ManualLogSource(string sourceName)
        {
            source_name = sourceName;
        }

        public void LogInfo(object data)
        {
            Console.WriteLine("[Info   :" + source_name + "] " + data);
        }
    }
}
