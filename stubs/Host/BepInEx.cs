// Stand-in for the BepInEx plug-in loader: plug-in base class and attribute, paths, a config file
// of `[Section]` and `Key = Value` lines, console logging, the synchronizing object that hands
// watcher events to the frame loop, and a Chainloader that loads every plug-in DLL of a folder.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public string Version { get; }
        public BepInPlugin(string guid, string name, string version) { GUID = guid; Name = name; Version = version; }
    }

    public class PluginInfo
    {
        public BaseUnityPlugin Instance { get; internal set; }
        public BepInPlugin Metadata { get; internal set; }
        public string Location { get; internal set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        public ConfigFile Config { get; }
        public ManualLogSource Logger { get; }
        public PluginInfo Info { get; }

        protected BaseUnityPlugin()
        {
            var metadata = GetType().GetCustomAttribute<BepInPlugin>();
            Info = Bootstrap.Chainloader.PluginInfos.TryGetValue(metadata.GUID, out var info) ? info : new PluginInfo { Metadata = metadata };
            Info.Instance = this;
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"));
            Logger = new ManualLogSource(metadata.Name);
        }
    }

    public static class Paths
    {
        /// <summary>
        /// Settable here so the host can choose the folder; in BepInEx the loader sets it from the
        /// game folder and plug-ins cannot change it.
        /// </summary>
        public static string ConfigPath { get; set; } = Path.Combine(Directory.GetCurrentDirectory(), "config");
    }

    public static class ThreadingHelper
    {
        public static ISynchronizeInvoke SynchronizingObject { get; } = new FrameLoopInvoker();

        private sealed class FrameLoopInvoker : ISynchronizeInvoke
        {
            /// <summary>
            /// Always true here, so callers always queue their calls for the frame loop; BepInEx's
            /// helper answers false on the main thread.
            /// </summary>
            public bool InvokeRequired => true;

            public IAsyncResult BeginInvoke(Delegate method, object[] args)
            {
                Host.Frames.Post(() => method.DynamicInvoke(args));
                // Returns no IAsyncResult, and EndInvoke returns null without waiting; BepInEx's
                // helper returns a result that can be waited on.
                return null;
            }

            public object EndInvoke(IAsyncResult result) => null;
            /// <summary>
            /// Throws here, where BepInEx's Invoke runs the call on the main thread and waits for
            /// it.
            /// </summary>
            public object Invoke(Delegate method, object[] args) => throw new NotSupportedException();
        }
    }
}

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        /// <summary>Loads every plug-in DLL of a folder, each on a GameObject of its own.</summary>
        public static void LoadPlugins(string folder)
        {
            PluginInfos.Clear();
            var plugins = new List<(PluginInfo Info, Type Type)>();
            // Plug-ins wake in file-name order, without the dependency sorting that the BepInEx
            // chainloader applies.
            foreach (var path in Directory.GetFiles(folder, "*.dll").OrderBy(p => p, StringComparer.Ordinal))
            {
                var name = AssemblyName.GetAssemblyName(path).Name;
                var assembly = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name) ?? Assembly.LoadFrom(path);
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var metadata = type.GetCustomAttribute<BepInPlugin>();
                    if (metadata == null) continue;
                    plugins.Add((PluginInfos[metadata.GUID] = new PluginInfo { Metadata = metadata, Location = path }, type));
                }
            }
            // Every plug-in is listed before the first one wakes.
            foreach (var plugin in plugins) new GameObject(plugin.Info.Metadata.GUID).AddComponent(plugin.Type);
        }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        private readonly string _path;
        private readonly Dictionary<string, string> _fileValues = new Dictionary<string, string>();
        private readonly List<(string Section, string Key, string Description, Func<string> Value)> _entries = new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            var section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                if (line.StartsWith("[") && line.EndsWith("]")) section = line.Substring(1, line.Length - 2);
                else if (!line.StartsWith("#") && line.Contains("="))
                {
                    var equals = line.IndexOf('=');
                    _fileValues[section + "." + line.Substring(0, equals).Trim()] = line.Substring(equals + 1).Trim();
                }
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var converter = TypeDescriptor.GetConverter(typeof(T));
            var value = defaultValue;
            if (_fileValues.TryGetValue(section + "." + key, out var text))
            {
                try { value = (T)converter.ConvertFromString(null, CultureInfo.InvariantCulture, text); }
                catch (Exception) { value = defaultValue; }
            }
            var entry = new ConfigEntry<T>(this, value);
            _entries.Add((section, key, description, () => converter.ConvertToString(null, CultureInfo.InvariantCulture, entry.Value)));
            Save();
            return entry;
        }

        internal void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var lines = new List<string>();
            foreach (var group in _entries.GroupBy(e => e.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (var entry in group) lines.AddRange(new[] { "", "## " + entry.Description, entry.Key + " = " + entry.Value(), "" });
            }
            File.WriteAllLines(_path, lines);
        }
    }

    public class ConfigEntry<T>
    {
        private readonly ConfigFile _file;
        private T _value;
        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile file, T value) { _file = file; _value = value; }

        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                _value = value;
                _file.Save();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) => SourceName = sourceName;

        public void LogInfo(object data) => Write("Info", data);
        public void LogWarning(object data) => Write("Warning", data);
        public void LogError(object data) => Write("Error", data);

        /// <summary>
        /// Writes straight to standard output, where BepInEx passes log events to its registered
        /// listeners.
        /// </summary>
        private void Write(string level, object data) => Console.WriteLine($"[{level,-7}:{SourceName}] {data}");
    }
}
