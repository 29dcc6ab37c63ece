// Stand-in for the MelonLoader mod loader API (not the real loader): MelonMod/MelonBase with the lifecycle
// callbacks the host calls, Info from the mod assembly's [assembly: MelonInfo], a console logger, and in-memory
// MelonPreferences with a stand-in-only text setter for the host's `set <entry> <value>` command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace MelonLoader
{
    /// <summary>[assembly: MelonInfo(typeof(Mod), name, version, author)].</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author, string downloadLink = null)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
            DownloadLink = downloadLink;
        }

        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
        public string DownloadLink { get; }
    }

    public abstract class MelonBase
    {
        private MelonLogger.Instance _logger;

        /// <summary>The MelonInfo attribute of the assembly that declares this mod (null if it has none).</summary>
        public MelonInfoAttribute Info => GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();

        /// <summary>Logger named after Info.Name (or the type name).</summary>
        public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Name);

        public virtual void OnInitializeMelon() { }

        public virtual void OnUpdate() { }

        public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }

        public virtual void OnGUI() { }

        public virtual void OnApplicationQuit() { }
    }

    public abstract class MelonMod : MelonBase
    {
    }

    public static class MelonLogger
    {
        /// <summary>Writes "[Name] msg" lines to the console; warnings and errors are marked.</summary>
        public class Instance
        {
            public Instance(string name) { Name = name; }

            public string Name { get; }

            public void Msg(string txt) => Console.WriteLine($"[{Name}] {txt}");

            public void Warning(string txt) => Console.WriteLine($"[{Name}] [WARNING] {txt}");

            public void Error(string txt) => Console.WriteLine($"[{Name}] [ERROR] {txt}");
        }
    }

    /// <summary>In-memory preferences: categories of typed entries. Nothing is read from or written to disk.</summary>
    public static class MelonPreferences
    {
        private static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();

        /// <summary>Creates the category, or returns the existing one with this identifier.</summary>
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            foreach (var c in Categories)
                if (c.Identifier == identifier) return c;
            var category = new MelonPreferences_Category(identifier);
            Categories.Add(category);
            return category;
        }

        /// <summary>The entry with this identifier in any category (exact match first, then ignoring case), or null.</summary>
        private static MelonPreferences_Entry FindEntry(string identifier)
        {
            var all = new List<MelonPreferences_Entry>();
            foreach (var c in Categories) all.AddRange(c.Entries);
            foreach (var e in all)
                if (e.Identifier == identifier) return e;
            foreach (var e in all)
                if (string.Equals(e.Identifier, identifier, StringComparison.OrdinalIgnoreCase)) return e;
            return null;
        }

        /// <summary>
        /// Stand-in only: sets entry `identifier` from text, converted to the entry's type (bool: true/false/on/off/1/0;
        /// int and float: invariant culture; string: as is; enums: name or number, ignoring case).
        /// </summary>
        public static bool TrySetFromText(string identifier, string text, out string error)
        {
            var entry = FindEntry(identifier);
            if (entry == null)
            {
                error = "no preference entry named '" + identifier + "'";
                return false;
            }
            if (!TryConvert(text ?? "", entry.ValueType, out var value))
            {
                error = "'" + text + "' is not a valid " + entry.ValueType.Name + " for " + entry.Identifier;
                return false;
            }
            entry.BoxedValue = value;
            error = null;
            return true;
        }

        private static bool TryConvert(string text, Type type, out object value)
        {
            var t = text.Trim();
            value = null;
            if (type == typeof(string)) { value = text; return true; }
            if (type == typeof(bool))
            {
                if (bool.TryParse(t, out var b)) { value = b; return true; }
                if (t == "1" || t.Equals("on", StringComparison.OrdinalIgnoreCase)) { value = true; return true; }
                if (t == "0" || t.Equals("off", StringComparison.OrdinalIgnoreCase)) { value = false; return true; }
                return false;
            }
            if (type == typeof(int))
            {
                if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i)) return false;
                value = i;
                return true;
            }
            if (type == typeof(float))
            {
                if (!float.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) return false;
                value = f;
                return true;
            }
            if (type.IsEnum)
            {
                if (!Enum.TryParse(type, t, true, out var e)) return false;
                value = e;
                return true;
            }
            return false;
        }
    }

    public class MelonPreferences_Category
    {
        internal readonly List<MelonPreferences_Entry> Entries = new List<MelonPreferences_Entry>();

        internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        /// <summary>Creates an entry whose Value starts at default_value, or returns the existing one with this identifier.</summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
        {
            foreach (var e in Entries)
                if (e.Identifier == identifier && e is MelonPreferences_Entry<T> existing) return existing;
            var entry = new MelonPreferences_Entry<T>(identifier, default_value);
            Entries.Add(entry);
            return entry;
        }
    }

    public abstract class MelonPreferences_Entry
    {
        protected MelonPreferences_Entry(string identifier) { Identifier = identifier; }

        public string Identifier { get; }

        internal abstract Type ValueType { get; }

        /// <summary>The value as object; setting needs an object of ValueType.</summary>
        internal abstract object BoxedValue { set; }
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        internal MelonPreferences_Entry(string identifier, T defaultValue) : base(identifier) { Value = defaultValue; }

        public T Value { get; set; }

        internal override Type ValueType => typeof(T);

        internal override object BoxedValue
        {
            set => Value = (T)value;
        }
    }
}
