// Stand-in for MelonLoader (the mod loader), which cannot be had here: only the members the mod
// calls, with settings kept in memory and log lines written to the console.
using System;
using System.Reflection;

namespace MelonLoader
{
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }

        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type;
            Name = name;
            Version = version;
            Author = author;
        }
    }

    public abstract class MelonMod
    {
        public MelonLogger.Instance LoggerInstance { get; }

        protected MelonMod()
        {
            var info = GetType().Assembly.GetCustomAttribute<MelonInfoAttribute>();
            LoggerInstance = new MelonLogger.Instance(info != null ? info.Name : GetType().Name);
        }

        public virtual void OnInitializeMelon()
        {
        }

        public virtual void OnDeinitializeMelon()
        {
        }
    }

    public static class MelonLogger
    {
        public class Instance
        {
            private readonly string _name;

            public Instance(string name)
            {
                _name = name;
            }

            public void Msg(string txt)
            {
                Console.WriteLine("[" + _name + "] " + txt);
            }

            public void Error(string txt)
            {
                Console.Error.WriteLine("[" + _name + "] [ERROR] " + txt);
            }
        }
    }

    public static class MelonPreferences
    {
        public static MelonPreferences_Category CreateCategory(string identifier, string display_name)
        {
            // Both arguments are ignored and a new, empty category comes back each time, whereas
            // MelonLoader keys categories by identifier and saves their entries to its preferences
            // file.
            return new MelonPreferences_Category();
        }
    }

    /// <summary>Kept in memory only: each entry starts at its default.</summary>
    public class MelonPreferences_Category
    {
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value,
            string display_name, string description)
        {
            return new MelonPreferences_Entry<T> { Value = default_value };
        }
    }

    public class MelonPreferences_Entry<T>
    {
        public T Value { get; set; }
    }
}
