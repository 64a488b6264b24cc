/*
 * Looks up the values a template render needs. Resolve maps a token name and argument to a string,
 * either by calling the file and folder callbacks or by reading one of the case-insensitive
 * dictionaries and plain fields. Clone lets each render vary Extra while sharing the rest, and
 * ParseMap turns key=value text into such a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>Şablon doldururken kullanılan değer kaynakları.</summary>
    sealed class SfContext
    {
        public Func<string, string, string> FileVar;    // (değişken, config) → değer
        public Func<string, string> FolderVar;          // değişken → değer
        public string Config;

        public Dictionary<string, string> Captures = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Inputs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public Dictionary<string, string> Extra = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string Extension = "";
        public string FileName = "";
        public string FolderName = "";
        public string User = "";
        /// <summary>
        /// Set once when the context is built, so every date token rendered from this context and
        /// from its clones uses the same instant.
        /// </summary>
        public DateTime Now = DateTime.Now;
        public IDictionary<string, string> TypeCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Sığ kopya; yalnız Extra sözlüğü ayrı kopyalanır.</summary>
        public SfContext Clone()
        {
            var c = (SfContext)MemberwiseClone();
            // Captures, Inputs and TypeCodes stay shared with the original, so a change to them
            // shows in both; only Extra is a separate copy.
            c.Extra = new Dictionary<string, string>(Extra, StringComparer.OrdinalIgnoreCase);
            return c;
        }

        public string Resolve(string name, string arg)
        {
            // Names match case-insensitively. An unknown name falls back through Extra, then
            // Captures, then Inputs. The result is null when none of them has the name or when the
            // needed callback is unset.
            switch ((name ?? "").ToLowerInvariant())
            {
                case "var": return FileVar?.Invoke(arg ?? "", Config);
                case "foldervar": return FolderVar?.Invoke(arg ?? "");
                case "cap": return Get(Captures, arg);
                case "input": return Get(Inputs, arg);
                case "date": return Now.ToString(string.IsNullOrEmpty(arg) ? "yyyyMMdd" : arg, CultureInfo.InvariantCulture);
                case "ext": return Extension;
                // When TypeCodes has no entry for the extension, the extension is uppercased, so
                // "abc" yields "ABC".
                case "type": return Get(TypeCodes, Extension) ?? Extension.ToUpperInvariant();
                case "config": return Config;
                case "filename": return FileName;
                case "foldername": return FolderName;
                case "user": return User;
                default: return Get(Extra, name) ?? Get(Captures, name) ?? Get(Inputs, name);
            }
        }

        static string Get(IDictionary<string, string> d, string key)
        {
            string v;
            if (key == null || d == null || !d.TryGetValue(key, out v)) return null;
            return v;
        }

        /// <summary>"a=1; b=2" biçimli metni sözlüğe çevirir (ayraç ; , veya satır sonu;
        /// anahtarın başındaki noktalar atılır).</summary>
        public static Dictionary<string, string> ParseMap(string text)
        {
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in (text ?? "").Split(new[] { ';', '\n', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = part.IndexOf('=');
                // A part with no '=' or starting with '=' is dropped, so "a=1; .b = 2, =x" gives
                // a=1 and b=2; a later duplicate key overwrites an earlier one.
                if (eq <= 0) continue;
                string key = part.Substring(0, eq).Trim().TrimStart('.');
                if (key.Length > 0) map[key] = part.Substring(eq + 1).Trim();
            }
            return map;
        }
    }
}
