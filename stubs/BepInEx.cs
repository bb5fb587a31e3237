// Stand-in for BepInEx, the plug-in loader: plug-in attributes, config files, logging and the IL2CPP chainloader.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx {
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute {
        /// <summary>
        /// Version is dropped in this stub, unlike BepInEx, which keeps it as a Version property.
        /// </summary>
        public BepInPlugin(string GUID, string Name, string Version) {
            this.GUID = GUID;
            this.Name = Name;
        }

        public string GUID { get; }
        public string Name { get; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }

        /// <summary>
        /// Flags are ignored here, and the chainloader below loads a plug-in even when its
        /// dependency is not among the given types, unlike BepInEx, which skips a plug-in whose
        /// hard dependency is missing.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags) { this.DependencyGUID = DependencyGUID; }

        public string DependencyGUID { get; }
    }

    public static class Paths {
        public static string ConfigPath { get; set; } = Path.Combine("BepInEx", "config");
    }

    public class PluginInfo {
        public Unity.IL2CPP.BasePlugin Instance { get; internal set; }
    }
}

namespace BepInEx.Configuration {
    public abstract class ConfigEntryBase {
        internal string Section, Key, Description;
        public abstract object BoxedValue { get; }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase {
        /// <summary>
        /// Setting Value here neither saves nor raises an event, unlike BepInEx, where the setter
        /// raises SettingChanged and by default saves the file.
        /// </summary>
        public T Value { get; set; }
        public override object BoxedValue => Value;
    }

    public class ConfigFile {
        private readonly string path;
        private readonly Dictionary<(string, string), string> saved = new();
        private readonly List<ConfigEntryBase> entries = new();

        public ConfigFile(string path) {
            this.path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim())) {
                int equals = line.IndexOf('=');
                if (line.StartsWith('[') && line.EndsWith(']')) section = line[1..^1];
                else if (!line.StartsWith('#') && equals > 0) saved[(section, line[..equals].Trim())] = line[(equals + 1)..].Trim();
            }
        }

        /// <summary>
        /// Binding the same section and key twice adds a second entry here, unlike BepInEx, which
        /// returns the existing one.
        /// </summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) {
            var entry = new ConfigEntry<T> {
                Section = section, Key = key, Description = description,
                Value = saved.TryGetValue((section, key), out var text)
                    ? (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture) : defaultValue,
            };
            entries.Add(entry);
            return entry;
        }

        public void Save() {
            var file = new StringBuilder();
            foreach (var section in entries.GroupBy(e => e.Section)) {
                file.AppendLine("[" + section.Key + "]").AppendLine();
                foreach (var entry in section) {
                    file.AppendLine("## " + entry.Description)
                        .AppendLine(entry.Key + " = " + Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture))
                        .AppendLine();
                }
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
            File.WriteAllText(path, file.ToString());
        }
    }
}

namespace BepInEx.Logging {
    public class ManualLogSource {
        private readonly string sourceName;

        public ManualLogSource(string sourceName) { this.sourceName = sourceName; }

        public void LogWarning(object data) => Console.WriteLine($"[Warning:{sourceName,10}] {data}");
    }
}

namespace BepInEx.Unity.IL2CPP {
    public abstract class BasePlugin {
        private static GameObject keeper;

        protected BasePlugin() {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Log = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }

        public ConfigFile Config { get; }
        public ManualLogSource Log { get; }

        public abstract void Load();

        /// <summary>
        /// Components go on one object that the loader keeps for the whole session.
        /// </summary>
        public T AddComponent<T>() where T : Component {
            if (keeper == null) keeper = new GameObject("BepInEx_Manager");
            return keeper.AddComponent<T>();
        }
    }

    public class IL2CPPChainloader {
        public static IL2CPPChainloader Instance { get; } = new();

        public Dictionary<string, PluginInfo> Plugins { get; } = new();

        /// <summary>
        /// The host's part: loads these plug-in types, each after those of its dependencies that
        /// are among them.
        /// </summary>
        public void Load(params Type[] pluginTypes) {
            foreach (var type in pluginTypes) Load(type, pluginTypes);
        }

        private void Load(Type type, Type[] pluginTypes) {
            string guid = type.GetCustomAttribute<BepInPlugin>().GUID;
            if (Plugins.ContainsKey(guid)) return;
            foreach (var dependency in type.GetCustomAttributes<BepInDependency>()) {
                var needed = pluginTypes.FirstOrDefault(t => t.GetCustomAttribute<BepInPlugin>().GUID == dependency.DependencyGUID);
                if (needed != null) Load(needed, pluginTypes);
            }
            var plugin = (BasePlugin)Activator.CreateInstance(type);
            Plugins[guid] = new PluginInfo { Instance = plugin };
            plugin.Load();
        }
    }
}
