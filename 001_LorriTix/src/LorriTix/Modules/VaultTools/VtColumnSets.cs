/*
 * Switches the PDM browser's column set in response to browse and search commands. The folder path
 * comes from the command data or a folder id, is made vault-relative and is matched against the
 * configured rules. Settings and the vault's column-set list are cached per vault name,
 * case-insensitively, and both caches are guarded by one lock on SettingsCache so that Invalidate
 * can clear them together. Names serves the settings window directly from the vault, bypassing the
 * cache. Without IEdmVault22, nothing is switched and a warning is logged once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Logging;
using Sofa.Core.Settings;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// Sütun seti kuralları: tarayıcı hook'unda geçerli klasör yolu vault-göreli olarak kurallarla eşleştirilir ve
    /// ilk eşleşen kuralın sütun setine geçilir (IEdmVault22). IEdmVault22 olmayan istemcilerde sessizce atlanır.
    /// Ayarlar 60 sn, sütun setleri 5 dk önbelleklenir; kural değişikliğinden sonra Invalidate ile temizlenir.
    /// </summary>
    internal static class VtColumnSets
    {
        /// <summary>
        /// The tuple's DateTime is the UTC time the entry was loaded and drives its expiry.
        /// </summary>
        private static readonly Dictionary<string, Tuple<DateTime, VtSettings>> SettingsCache = new Dictionary<string, Tuple<DateTime, VtSettings>>(StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<string, Tuple<DateTime, List<EdmColumnSet>>> SetsCache = new Dictionary<string, Tuple<DateTime, List<EdmColumnSet>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A static flag, so the missing-API warning appears at most once for the lifetime of this
        /// static class.
        /// </summary>
        private static bool _warnedUnsupported;

        public static void Invalidate(string vault)
        {
            // A null vault maps to "", the same key Cached and Sets use for a vault with no name.
            lock (SettingsCache) { SettingsCache.Remove(vault ?? ""); SetsCache.Remove(vault ?? ""); }
        }

        public static void OnBrowse(PdmContext ctx)
        {
            var s = Cached(ctx);
            // Returns before touching the column-set API when the feature is off or no rules are
            // defined.
            if (!s.Columns.Enabled || s.Columns.Rules.Count == 0) return;
            var v22 = ctx.Vault as IEdmVault22;
            if (v22 == null) { if (!_warnedUnsupported) { _warnedUnsupported = true; Log.Warn("VaultTools: sütun seti API'si (IEdmVault22) bu PDM istemcisinde yok"); } return; }

            string path = FolderPath(ctx);
            if (string.IsNullOrEmpty(path)) return;
            var rule = VtRules.Match(s.Columns.Rules, VtPdm.Relative(ctx.Vault, path));
            if (rule == null) return;

            // EdmColumnSet is a struct, so when no name matches, FirstOrDefault returns a zeroed
            // value; the next line detects that by ID 0 together with a null name.
            var set = Sets(ctx.Vault, v22).FirstOrDefault(c => string.Equals(c.mbsColumnSetName, rule.ColumnSet, StringComparison.OrdinalIgnoreCase));
            if (set.mlColumnSetID == 0 && set.mbsColumnSetName == null) { Log.Warn("VaultTools: sütun seti bulunamadı: " + rule.ColumnSet); return; }
            EdmColumnSet cur = new EdmColumnSet();
            v22.GetCurrentColumnSet(ref cur);
            // Returns when the matching set is already active, so repeated browsing in the same
            // folder makes no SetColumnSetID call.
            if (cur.mlColumnSetID == set.mlColumnSetID) return;
            v22.SetColumnSetID(set.mlColumnSetID);
        }

        /// <summary>Ayarlar penceresi için vault'taki sütun seti adları; IEdmVault22 yoksa null.</summary>
        public static List<string> Names(IEdmVault5 v, out string current)
        {
            current = null;
            var v22 = v as IEdmVault22;
            if (v22 == null) return null;
            // Reads live from the vault instead of SetsCache, so the settings window lists sets
            // added since the last cache fill.
            v22.GetColumnSets(out EdmColumnSet[] sets);
            var cur = new EdmColumnSet();
            // If the current set cannot be read, current stays null and the names are still
            // returned.
            try { v22.GetCurrentColumnSet(ref cur); current = cur.mbsColumnSetName; } catch { }
            // Drops empty names, merges case-insensitive duplicates and sorts the rest for
            // display.
            return (sets ?? new EdmColumnSet[0]).Select(c => c.mbsColumnSetName).Where(n => !string.IsNullOrEmpty(n))
                .Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Tarayıcı hook'unun taşıdığı klasör yolunu çıkarır.</summary>
        private static string FolderPath(PdmContext ctx)
        {
            // 1) Komut verisindeki mutlak yol
            foreach (EdmCmdData d in ctx.Data)
                if (!string.IsNullOrEmpty(d.mbsStrData1) && (d.mbsStrData1.Contains(":\\") || d.mbsStrData1.StartsWith("\\\\"))) return d.mbsStrData1;
            // 2) Komut verisindeki nesne kimliklerinden ya da geçerli klasör kimliğinden yol
            foreach (int id in ctx.Data.Select(d => d.mlObjectID1).Concat(new[] { ctx.CurrentFolderId }))
            {
                // Object ids from the command data are tried in order, then ctx.CurrentFolderId
                // last; the first id TryFolder resolves gives the path.
                var f = VtPdm.TryFolder(ctx.Vault, id);
                if (f != null) return f.LocalPath;
            }
            // Null when no data string looks like a drive or UNC path and no id resolves to a
            // folder; OnBrowse then does nothing.
            return null;
        }

        private static VtSettings Cached(PdmContext ctx)
        {
            string key = ctx.Vault.Name ?? "";
            lock (SettingsCache)
            {
                Tuple<DateTime, VtSettings> hit;
                // An entry younger than 60 seconds is reused; for example, one loaded 59 seconds
                // ago is returned, while at 60 seconds the settings are loaded again.
                if (SettingsCache.TryGetValue(key, out hit) && (DateTime.UtcNow - hit.Item1).TotalSeconds < 60) return hit.Item2;
                var s = SettingsStore.Load<VtSettings>(ctx.Settings, "VaultTools").Normalize();
                SettingsCache[key] = new Tuple<DateTime, VtSettings>(DateTime.UtcNow, s);
                return s;
            }
        }

        private static List<EdmColumnSet> Sets(IEdmVault5 v, IEdmVault22 v22)
        {
            string key = v.Name ?? "";
            // Locks SettingsCache, not SetsCache, so this method, Cached and Invalidate all share
            // one lock.
            lock (SettingsCache)
            {
                Tuple<DateTime, List<EdmColumnSet>> hit;
                if (SetsCache.TryGetValue(key, out hit) && (DateTime.UtcNow - hit.Item1).TotalMinutes < 5) return hit.Item2;
                v22.GetColumnSets(out EdmColumnSet[] sets);
                // A null array is cached as an empty list, so the vault is not asked again until
                // the 5-minute entry expires.
                var list = (sets ?? new EdmColumnSet[0]).ToList();
                SetsCache[key] = new Tuple<DateTime, List<EdmColumnSet>>(DateTime.UtcNow, list);
                return list;
            }
        }
    }
}
