// Stand-in for BepInEx, the loader that runs the plug-in inside the game: the plug-in base class,
// its attributes, the config file and the log.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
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
        public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = Version; }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        /// <summary>
        /// Both arguments are dropped in this stub, unlike BepInEx, whose attribute keeps them as
        /// DependencyGUID and Flags.
        /// </summary>
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency) { }
    }

    public static class Paths
    {
        /// <summary>BepInEx/config; set by the host.</summary>
        public static string ConfigPath { get; set; }
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected ManualLogSource Logger { get; }
        /// <summary>The plug-in's own file, &lt;ConfigPath&gt;/&lt;GUID&gt;.cfg.</summary>
        protected ConfigFile Config { get; }

        protected BaseUnityPlugin()
        {
            var info = GetType().GetCustomAttribute<BepInPlugin>();
            Logger = new ManualLogSource(info.Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, info.GUID + ".cfg"));
        }
    }
}

namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        /// <summary>Every line logged since the start, as in BepInEx's LogOutput.log.</summary>
        public static readonly List<string> Lines = new List<string>();
        readonly string _source;
        public ManualLogSource(string source) { _source = source; }
        void Log(string level, object data)
        {
            var line = $"[{level,-7}:{_source,10}] {data}";
            Lines.Add(line);
            System.Console.WriteLine(line);
        }
        public void LogInfo(object data) => Log("Info", data);
        public void LogWarning(object data) => Log("Warning", data);
        public void LogError(object data) => Log("Error", data);
    }
}

namespace BepInEx.Configuration
{
    public class ConfigEntry<T>
    {
        /// <summary>
        /// Setting Value here only stores it. No event is raised and the file is not rewritten,
        /// unlike BepInEx, whose entry raises SettingChanged and by default saves the file.
        /// </summary>
        public T Value { get; set; }
    }

    public struct KeyboardShortcut
    {
        public KeyCode MainKey { get; }
        /// <summary>
        /// Only one key is held here. A BepInEx shortcut can also carry modifier keys, and its
        /// IsDown requires them to be held.
        /// </summary>
        public KeyboardShortcut(KeyCode mainKey) { MainKey = mainKey; }
        public bool IsDown() => Input.GetKeyDown(MainKey);
        public override string ToString() => MainKey.ToString();
    }

    /// <summary>An ini-like file: [Section], "## description", "Key = value". Bind reads the value
    /// already in the file, else writes the default.</summary>
    public class ConfigFile
    {
        readonly string _path;
        readonly Dictionary<(string, string), string> _read = new Dictionary<(string, string), string>();
        readonly List<(string Section, string Key, string Description, Func<string> Value)> _bound = new List<(string, string, string, Func<string>)>();

        public ConfigFile(string path)
        {
            _path = path;
            if (!File.Exists(path)) return;
            string section = "";
            foreach (var line in File.ReadAllLines(path).Select(l => l.Trim()))
            {
                var s = Regex.Match(line, @"^\[(.+)\]$");
                var kv = Regex.Match(line, @"^([^#=]+?)\s*=\s*(.*)$");
                if (s.Success) section = s.Groups[1].Value;
                else if (kv.Success) _read[(section, kv.Groups[1].Value)] = kv.Groups[2].Value;
            }
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description)
        {
            var e = new ConfigEntry<T> { Value = defaultValue };
            if (_read.TryGetValue((section, key), out var raw))
                try { e.Value = (T)Parse(raw, typeof(T)); } catch (Exception) { }
            // A key bound twice gets a second entry here and is written twice to the file, unlike
            // BepInEx, which hands back the entry already bound.
            _bound.Add((section, key, description, () => Write(e.Value)));
            Save();
            return e;
        }

        void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            var w = new StringWriter();
            foreach (var g in _bound.GroupBy(b => b.Section).OrderBy(g => g.Key))
            {
                w.WriteLine($"[{g.Key}]\n");
                foreach (var b in g) w.WriteLine($"## {b.Description}\n{b.Key} = {b.Value()}\n");
            }
            File.WriteAllText(_path, w.ToString());
        }

        static string Write(object v) =>
            v is Vector2 p ? string.Format(CultureInfo.InvariantCulture, "{{\"x\":{0},\"y\":{1}}}", p.x, p.y)
            : v is bool b ? (b ? "true" : "false") : v.ToString();

        static object Parse(string s, Type t)
        {
            if (t == typeof(bool)) return bool.Parse(s);
            if (t == typeof(KeyboardShortcut)) return new KeyboardShortcut((KeyCode)Enum.Parse(typeof(KeyCode), s.Split('+')[0].Trim()));
            var n = Regex.Matches(s, @"-?[\d.]+").Cast<Match>().Select(m => float.Parse(m.Value, CultureInfo.InvariantCulture)).ToList();
            if (t == typeof(Vector2)) return new Vector2(n[0], n[1]);
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }
    }
}
