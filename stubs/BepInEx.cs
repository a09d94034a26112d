// Stand-in for BepInEx, the plug-in loader that hosts the mod in the game, which no registry serves here:
// the plug-in base class with its settings file (kept in memory), the attributes the mod carries, and the
// folder it writes to, which the host sets. Written from what src/ calls; only those members exist.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx
{
    public class BaseUnityPlugin : MonoBehaviour
    {
        public BepInEx.Configuration.ConfigFile Config { get; } = new BepInEx.Configuration.ConfigFile();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public class BepInPlugin : Attribute
    {
        public BepInPlugin(string guid, string name, string version) { }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public class BepInDependency : Attribute
    {
        public BepInDependency(string guid) { }
    }

    public static class Paths
    {
        /// <summary>The BepInEx folder; set by the host.</summary>
        public static string BepInExRootPath { get; set; }
    }
}

namespace BepInEx.Configuration
{
    public class ConfigFile
    {
        readonly Dictionary<string, object> entries = new Dictionary<string, object>();

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) =>
            Bind(section, key, defaultValue, new ConfigDescription(description));

        /// <summary>One entry per section and key: binding it again returns the entry already there.</summary>
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription description)
        {
            if (entries.TryGetValue(section + "\n" + key, out var had)) return (ConfigEntry<T>)had;
            var e = new ConfigEntry<T>(description.AcceptableValues) { Value = defaultValue };
            entries[section + "\n" + key] = e;
            return e;
        }
    }

    public class ConfigDescription
    {
        public AcceptableValueBase AcceptableValues { get; }
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null) { AcceptableValues = acceptableValues; }
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        readonly T min, max;
        public AcceptableValueRange(T min, T max) { this.min = min; this.max = max; }
        public override object Clamp(object value) =>
            min.CompareTo(value) > 0 ? min : max.CompareTo(value) < 0 ? max : value;
    }

    public class ConfigEntry<T>
    {
        readonly AcceptableValueBase range;
        T value;
        internal ConfigEntry(AcceptableValueBase range) { this.range = range; }

        /// <summary>Kept inside its acceptable range.</summary>
        public T Value
        {
            get => value;
            set => this.value = range != null ? (T)range.Clamp(value) : value;
        }
    }

    public struct KeyboardShortcut
    {
        readonly KeyCode key;
        public KeyboardShortcut(KeyCode key) { this.key = key; }
        public bool IsDown() => Input.GetKeyDown(key);
    }
}
