// Stand-in for MelonLoader, the mod loader that hosts CrowbarShop: only the members the mod and
// stubs/Host call. Preferences are read from UserData/MelonPreferences.cfg under the working folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using HarmonyLib;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    public abstract class MelonMod
    {
        protected MelonMod()
        {
            HarmonyInstance = new Harmony(GetType().Assembly.FullName);
        }

        public Harmony HarmonyInstance { get; }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnUpdate()
        {
        }
    }

    public static class MelonLogger
    {
        /// <summary>
        /// Writes the bare message to the console; MelonLoader's logger also adds a timestamp and
        /// the mod's name and writes its log file.
        /// </summary>
        public static void Msg(string message) => Console.WriteLine(message);

        public static void Warning(string message) => Console.WriteLine("[WARNING] " + message);

        public static void Error(string message) => Console.WriteLine("[ERROR] " + message);
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier, string displayName)
        {
            return new MelonPreferences_Category(Preferences.PreferencesFile.ReadCategory(identifier));
        }
    }

    public sealed class MelonPreferences_Category
    {
        private readonly Dictionary<string, string> _saved;

        internal MelonPreferences_Category(Dictionary<string, string> saved)
        {
            _saved = saved;
        }

        /// <summary>
        /// Takes the value saved for this identifier, else the default; a saved value that does not
        /// parse as T falls back to the default.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T defaultValue, string displayName,
            string description = null)
        {
            var entry = new MelonPreferences_Entry<T> { Value = defaultValue };
            if (_saved.TryGetValue(identifier, out string text))
            {
                try
                {
                    entry.Value = (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                }
                catch (FormatException)
                {
                    MelonLogger.Warning($"Preference {identifier} = {text} is not a {typeof(T).Name}.");
                }
            }
            return entry;
        }
    }

    public sealed class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}

namespace MelonLoader.Preferences
{
    /// <summary>
    /// Reads one [category] of the TOML preferences file: key = value lines, strings in quotes.
    /// </summary>
    public static class PreferencesFile
    {
        public static Dictionary<string, string> ReadCategory(string category)
        {
            var values = new Dictionary<string, string>();
            string path = Path.Combine("UserData", "MelonPreferences.cfg");
            if (!File.Exists(path))
            {
                return values;
            }

            string section = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.StartsWith("["))
                {
                    section = line.Trim('[', ']').Trim();
                    continue;
                }

                int equals = line.IndexOf('=');
                if (section == category && equals > 0 && !line.StartsWith("#"))
                {
                    // A # comment after a value stays part of the value here, while TOML ends the
                    // value at the #.
                    string value = line.Substring(equals + 1).Trim();
                    if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\""))
                    {
                        value = value.Substring(1, value.Length - 2);
                    }
                    values[line.Substring(0, equals).Trim()] = value;
                }
            }
            return values;
        }
    }
}

namespace HarmonyLib
{
    public static class MelonHarmonyExtensions
    {
        /// <summary>
        /// MelonLoader's Harmony patches a single class; Lib.Harmony does this through its class
        /// processor.
        /// </summary>
        public static void PatchAll(this Harmony harmony, Type type)
        {
            harmony.CreateClassProcessor(type).Patch();
        }
    }
}
