using System;
using System.IO;
using System.Text;

namespace Sofa.Core.Settings
{
    /// <summary>Settings kept as one &lt;name&gt;.json file per name in a folder.</summary>
    public sealed class FolderSettingsBackend : ISettingsBackend
    {
        private readonly string _folder;

        public FolderSettingsBackend(string folder) { _folder = folder; }

        public string Describe() { return "folder:" + _folder; }

        public string Read(string name)
        {
            string path = PathOf(name);
            return File.Exists(path) ? File.ReadAllText(path, Encoding.UTF8) : null;
        }

        public void Write(string name, string json)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllText(PathOf(name), json, new UTF8Encoding(false));
        }

        private string PathOf(string name) { return Path.Combine(_folder, name + ".json"); }
    }

    /// <summary>Per-user folders.</summary>
    public static class AppPaths
    {
        /// <summary>The user's roaming application data folder (%APPDATA%).</summary>
        public static string RoamingData => Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
    }
}
