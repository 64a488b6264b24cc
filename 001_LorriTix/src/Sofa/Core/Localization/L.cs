using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace Sofa.Core.Localization
{
    /// <summary>
    /// Process-wide text table. Every registered string table is merged into one table, so any
    /// module can read the shared Common.* keys. A missing key reads as the key itself.
    /// </summary>
    public static class L
    {
        private static readonly object Sync = new object();
        private static readonly Dictionary<string, string> Texts = new Dictionary<string, string>(StringComparer.Ordinal);

        /// <summary>The culture texts and formats follow: the UI culture of the calling thread.</summary>
        public static CultureInfo Culture => CultureInfo.CurrentUICulture;

        /// <summary>True when the UI language is Turkish (tr).</summary>
        public static bool IsTurkish => Culture.TwoLetterISOLanguageName == "tr";

        /// <summary>
        /// Loads the embedded table <c>baseName.resources</c> of <paramref name="asm"/>, or, from a satellite
        /// assembly, its <c>baseName.&lt;culture&gt;.resources</c>. A table of the UI language overwrites what is
        /// there; any other only adds missing keys. Missing tables are skipped silently; registering again is harmless.
        /// </summary>
        public static void Register(Assembly asm, string baseName)
        {
            if (asm == null || string.IsNullOrEmpty(baseName)) return;
            try
            {
                string culture = asm.GetName().CultureInfo?.Name;
                if (string.IsNullOrEmpty(culture)) Load(asm, baseName + ".resources", false);
                else Load(asm, baseName + "." + culture + ".resources",
                          culture == Culture.TwoLetterISOLanguageName || culture == Culture.Name);
            }
            catch (Exception)
            {
                // A table that cannot be read leaves the keys as they are.
            }
        }

        private static void Load(Assembly asm, string resource, bool overwrite)
        {
            using (var stream = asm.GetManifestResourceStream(resource))
            {
                if (stream == null) return;
                using (var reader = new ResourceReader(stream))
                {
                    lock (Sync)
                    {
                        foreach (DictionaryEntry e in reader)
                        {
                            if (!(e.Key is string key) || !(e.Value is string text)) continue;
                            if (overwrite || !Texts.ContainsKey(key)) Texts[key] = text;
                        }
                    }
                }
            }
        }

        /// <summary>The text of <paramref name="key"/>, or the key itself when no table has it.</summary>
        public static string T(string key)
        {
            if (key == null) return null;
            lock (Sync)
            {
                return Texts.TryGetValue(key, out string text) ? text : key;
            }
        }

        /// <summary>The text of <paramref name="key"/> formatted with <paramref name="args"/> in <see cref="Culture"/>.</summary>
        public static string F(string key, params object[] args)
        {
            return string.Format(Culture, T(key), args ?? new object[0]);
        }

        /// <summary>True when a registered table has <paramref name="key"/>.</summary>
        public static bool Has(string key)
        {
            if (key == null) return false;
            lock (Sync)
            {
                return Texts.ContainsKey(key);
            }
        }
    }
}
