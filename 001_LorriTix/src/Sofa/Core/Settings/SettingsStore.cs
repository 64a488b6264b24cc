using System.IO;
using System.Text;
using Sofa.Core.Util;

namespace Sofa.Core.Settings
{
    /// <summary>Loads and saves settings objects as JSON, in a backend or in profile files.</summary>
    public static class SettingsStore
    {
        /// <summary>The settings stored under <paramref name="name"/>; a new T when none are stored.</summary>
        public static T Load<T>(ISettingsBackend backend, string name) where T : new()
        {
            string json = backend.Read(name);
            if (string.IsNullOrWhiteSpace(json)) return new T();
            T value = Json.Deserialize<T>(json);
            return value == null ? new T() : value;
        }

        public static void Save<T>(ISettingsBackend backend, string name, T value)
        {
            backend.Write(name, Json.Serialize(value));
        }

        /// <summary>Writes <paramref name="value"/> to a profile file (indented JSON).</summary>
        public static void Export(object value, string path)
        {
            File.WriteAllText(path, Json.SerializeIndented(value), new UTF8Encoding(false));
        }

        /// <summary>Reads a profile file written by <see cref="Export"/>.</summary>
        public static T Import<T>(string path) where T : new()
        {
            T value = Json.Deserialize<T>(File.ReadAllText(path, Encoding.UTF8));
            return value == null ? new T() : value;
        }
    }
}
