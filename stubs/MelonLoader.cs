// Stand-in for the mod loader (MelonLoader): not the real loader. The host program plays the
// loader's part; preferences really save to a file and load back.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace HarmonyLib
{
    /// <summary>The loader ships a Harmony whose instances can remove their own patches.</summary>
    public static class HarmonyLoaderExtensions
    {
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        /// <summary>
        /// The downloadLink argument is dropped and no property keeps it, unlike MelonLoader's
        /// attribute, which exposes it as DownloadLink.
        /// </summary>
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        { SystemType = type; Name = name; Version = version; Author = author; }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public class MelonLogger
    {
        public sealed class Instance
        {
            private readonly string _name;
            public Instance(string name) => _name = name;
            public void Msg(string message) => Write($"[{_name}] {message}");
            public void Warning(string message) => Write($"[{_name}] [Warning] {message}");
            public void Error(string message) => Write($"[{_name}] [Error] {message}");
        }
        /// <summary>Where log lines go; the host prints them.</summary>
        public static Action<string> Sink { get; set; } = Console.WriteLine;
        private static void Write(string line) => Sink?.Invoke(line);
    }

    public abstract class MelonBase
    {
        private MelonLogger.Instance _logger;
        private HarmonyLib.Harmony _harmony;
        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);
        public HarmonyLib.Harmony HarmonyInstance => _harmony ??= new HarmonyLib.Harmony(GetType().Assembly.FullName);
        public virtual void OnInitializeMelon() { }
        public virtual void OnDeinitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }

        /// <summary>The loader's part: find the assembly's MelonInfo type and create it.</summary>
        public static MelonBase Load(System.Reflection.Assembly assembly)
        {
            var info = (MelonInfoAttribute)Attribute.GetCustomAttribute(assembly, typeof(MelonInfoAttribute))
                ?? throw new InvalidOperationException(assembly.GetName().Name + " has no MelonInfo attribute.");
            // Load only creates the instance and sets Info and calls no hook, so the host must
            // call OnInitializeMelon and the update methods itself, which the real loader does on
            // its own.
            var melon = (MelonBase)Activator.CreateInstance(info.SystemType, true);
            melon.Info = info;
            return melon;
        }
    }
    public abstract class MelonMod : MelonBase { }

    public class MelonEvent<T1>
    {
        private readonly List<Action<T1>> _handlers = new();
        /// <summary>
        /// Priority and unsubscribeOnFirstInvocation are ignored here: handlers run in the order
        /// they subscribed and stay until Unsubscribe, whereas MelonLoader orders them by priority
        /// and can drop a one-shot handler after its first call.
        /// </summary>
        public void Subscribe(Action<T1> action, int priority = 0, bool unsubscribeOnFirstInvocation = false) => _handlers.Add(action);
        public void Unsubscribe(Action<T1> action) => _handlers.Remove(action);
        public void Invoke(T1 arg) { foreach (var handler in _handlers.ToArray()) handler(arg); }
        public int Count => _handlers.Count;
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; protected set; }
        public MelonPreferences_Category Category { get; protected set; }
        public abstract string GetValueAsString();
        internal abstract void Parse(string text);
    }

    public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;
        internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T value)
        { Category = category; Identifier = identifier; DefaultValue = _value = value; }
        public T DefaultValue { get; }
        public T Value { get => _value; set => _value = value; }
        public override string GetValueAsString() => Convert.ToString(_value, CultureInfo.InvariantCulture)?.ToLowerInvariant() switch
        {
            "true" or "false" => Convert.ToString(_value, CultureInfo.InvariantCulture).ToLowerInvariant(),
            _ => Convert.ToString(_value, CultureInfo.InvariantCulture),
        };
        internal override void Parse(string text) => _value = (T)Convert.ChangeType(text.Trim(), typeof(T), CultureInfo.InvariantCulture);
    }

    public sealed class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new();
        internal MelonPreferences_Category(string identifier, string displayName) { Identifier = identifier; DisplayName = displayName ?? identifier; }
        public string Identifier { get; }
        public string DisplayName { get; }
        /// <summary>An entry already saved in the file starts with the saved value.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            if (Entries.FirstOrDefault(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>(this, identifier, default_value);
            if (MelonPreferences.Stored(Identifier, identifier) is string saved)
                try { entry.Parse(saved); } catch (FormatException) { }
            Entries.Add(entry);
            return entry;
        }
        public MelonPreferences_Entry GetEntry(string identifier) => Entries.FirstOrDefault(e => e.Identifier == identifier);
    }

    /// <summary>
    /// Categories and entries saved to one file as "[Category]" headers and "Key = value" lines.
    /// Load reads the file back into the entries and raises OnPreferencesLoaded with its path.
    /// </summary>
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new();
        public static string FilePath { get; set; } = Path.Combine("UserData", "MelonPreferences.cfg");
        public static readonly MelonEvent<string> OnPreferencesLoaded = new();
        public static readonly MelonEvent<string> OnPreferencesSaved = new();
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null)
        {
            var category = Categories.FirstOrDefault(c => c.Identifier == identifier);
            if (category is null) Categories.Add(category = new MelonPreferences_Category(identifier, display_name));
            return category;
        }
        /// <summary>A fresh loader start: no categories until the mods create them again.</summary>
        public static void Clear() => Categories.Clear();
        public static MelonPreferences_Category GetCategory(string identifier) => Categories.FirstOrDefault(c => c.Identifier == identifier);
        /// <summary>
        /// Values are written bare after "Key = " with text unquoted, so the file is not the TOML
        /// that MelonLoader writes, and only ReadFile here reads this format back.
        /// </summary>
        public static void Save()
        {
            var lines = new List<string>();
            var file = ReadFile();
            foreach (var category in Categories)
            {
                lines.Add($"[{category.Identifier}]");
                foreach (var entry in category.Entries) lines.Add($"{entry.Identifier} = {entry.GetValueAsString()}");
                file.Remove(category.Identifier);
                lines.Add("");
            }
            foreach (var (name, values) in file)
            {
                lines.Add($"[{name}]");
                lines.AddRange(values.Select(v => $"{v.Key} = {v.Value}"));
                lines.Add("");
            }
            string directory = Path.GetDirectoryName(Path.GetFullPath(FilePath));
            Directory.CreateDirectory(directory);
            File.WriteAllLines(FilePath, lines);
            OnPreferencesSaved.Invoke(FilePath);
        }
        public static void Load()
        {
            var file = ReadFile();
            foreach (var category in Categories)
                if (file.TryGetValue(category.Identifier, out var values))
                    foreach (var entry in category.Entries)
                        if (values.TryGetValue(entry.Identifier, out var text))
                            try { entry.Parse(text); } catch (FormatException) { }
            OnPreferencesLoaded.Invoke(FilePath);
        }
        internal static string Stored(string category, string identifier)
            => ReadFile().TryGetValue(category, out var values) && values.TryGetValue(identifier, out var text) ? text : null;
        private static Dictionary<string, Dictionary<string, string>> ReadFile()
        {
            var result = new Dictionary<string, Dictionary<string, string>>();
            if (!File.Exists(FilePath)) return result;
            Dictionary<string, string> current = null;
            foreach (var raw in File.ReadAllLines(FilePath))
            {
                string line = raw.Trim();
                if (line.StartsWith('[') && line.EndsWith(']')) result[line[1..^1]] = current = new Dictionary<string, string>();
                else if (current is not null && line.IndexOf('=') is int at and > 0) current[line[..at].Trim()] = line[(at + 1)..].Trim();
            }
            return result;
        }
    }
}
