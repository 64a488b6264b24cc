/*
 * Exposes one named vault dictionary as a string key/value store with get, set, add-if-absent and
 * remove by key. The dictionary is opened on first use and reused afterwards. Find searches keys
 * by substring: the server search gets only the longest part of the substring that has no LIKE
 * wildcard, and every returned key is then checked on the client against the full substring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// <c>IEdmDictionary5</c>'in atomik per-anahtar primitifleri.
    /// </summary>
    internal sealed class SfPdmDictionary : ISfAtomicDictionary
    {
        private readonly IEdmVault5 _v;
        private readonly string _name;
        /// <summary>
        /// Opened lazily by D and kept for the life of this object.
        /// </summary>
        private IEdmDictionary5 _d;

        public SfPdmDictionary(IEdmVault5 vault, string name)
        {
            _v = vault;
            // A blank name falls back to a fixed default; any other name is trimmed.
            _name = string.IsNullOrWhiteSpace(name) ? "SofaLorriTix.SerialForge" : name.Trim();
        }

        private IEdmDictionary5 D { get { return _d ?? (_d = ((IEdmVault7)_v).GetDictionary(_name, true)); } }

        public string Describe() { return _name; }

        // StringGetAt/StringSetAt/StringTestAndSetAt/StringRemoveAt — `IEdmDictionary5`.
        public bool TryGet(string key, out string value) { return D.StringGetAt(key, out value); }
        public void Set(string key, string value) { D.StringSetAt(key, value); }
        /// <summary>
        /// Returns the dictionary call's result, so add-if-absent is a single vault operation
        /// rather than a separate check followed by a set.
        /// </summary>
        public bool TryAdd(string key, string value) { return D.StringTestAndSetAt(key, value); }
        public void Remove(string key) { D.StringRemoveAt(key); }

        /// <summary>
        /// LIKE joker karakterleri.
        /// </summary>
        private static readonly char[] LikeWildcards = new[] { '_', '%', '[', ']' };

        /// <summary>
        /// Sunucu aramasına joker karakter içermeyen en uzun parça verilir; tam eşleşme
        /// istemcide süzülür.
        /// </summary>
        internal static string ServerSearchable(string sub)
        {
            // Example: "AB_12%X" splits into "AB", "12" and "X"; the longest is chosen and, on a
            // tie, the first piece wins, so the result is "AB". Input made only of wildcards gives
            // "".
            return (sub ?? "").Split(LikeWildcards, StringSplitOptions.RemoveEmptyEntries)
                .OrderByDescending(x => x.Length).FirstOrDefault() ?? "";
        }

        public IEnumerable<KeyValuePair<string, string>> Find(string keySubstring)
        {
            string sub = keySubstring ?? "";
            string serverPart = ServerSearchable(sub);
            var hits = new List<KeyValuePair<string, string>>();
            // With no searchable part, every entry is enumerated from the first position.
            IEdmPos5 pos = serverPart.Length > 0 ? D.StringFindKeys(serverPart) : D.StringGetFirstPosition();
            while (pos != null && !pos.IsNull)
            {
                string key, val; D.StringGetNextAssoc(pos, out key, out val);
                // The client filter is ordinal and case-sensitive and treats wildcard characters
                // literally; an empty substring keeps every non-null key.
                if (key != null && key.IndexOf(sub, StringComparison.Ordinal) >= 0)
                    hits.Add(new KeyValuePair<string, string>(key, val));
            }
            return hits;
        }
    }
}
