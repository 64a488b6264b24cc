/*
 * Moves a project's values between its vault folder's card variables and a PhProject, driven by
 * the settings' CardFields list, which pairs each project key with a variable name. Read fills the
 * project from the folder's variables, turns every value into text, and then resolves the main
 * assembly. It tries the card value first and falls back to PhVaultData. Write queues every mapped
 * value into one batch update and commits it. It then gathers localized warnings for unknown
 * variables, rejected writes and values that cannot be read back from the card.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>EPDM kart alanlarının proje sözlüğüyle alış verişi.</summary>
    internal static class PhCard
    {
        public static PhProject Read(IEdmVault5 v, PhSettings s, IEdmFolder5 folder)
        {
            // A null LocalPath gives an empty FolderPath, and trailing backslashes are trimmed.
            var p = new PhProject
            {
                VaultName = v.Name,
                FolderId = folder.ID,
                FolderPath = (folder.LocalPath ?? "").TrimEnd('\\')
            };

            // If the folder cannot be used as a variable enumerator, ev stays null and every card
            // field is skipped, so the project carries only vault and folder identity.
            IEdmEnumeratorVariable5 ev = null;
            try { ev = folder as IEdmEnumeratorVariable5; }
            catch { }

            foreach (var f in s.CardFields)
            {
                if (string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Variable) || ev == null) continue;
                object val = null;
                // A false return and a thrown error both leave null, which ToText turns into an
                // empty string, so a missing variable reads the same as an empty one.
                try { if (!ev.GetVar(f.Variable.Trim(), "", out val)) val = null; }
                catch { val = null; }
                p.Set(f.Key, ToText(val, f.KindEnum));
            }

            ResolveMainAssembly(v, p, p.Get("MainAssembly"));
            // The fallback lookup runs only when the card's MainAssembly value did not resolve to
            // a file.
            if (p.MainAssemblyFileId <= 0)
            {
                var rel = PhVaultData.GetMainAssembly(v, folder.ID);
                if (!string.IsNullOrEmpty(rel)) ResolveMainAssembly(v, p, rel);
            }
            return p;
        }

        public static void ResolveMainAssembly(IEdmVault5 v, PhProject p, string relativeOrFull)
        {
            // Blank input, or a path that matches no file, leaves MainAssemblyFileId and
            // MainAssemblyPath unchanged.
            if (string.IsNullOrWhiteSpace(relativeOrFull)) return;
            var full = PhVault.ToFull(v, relativeOrFull);
            IEdmFolder5 f;
            var file = PhVault.FileFromPath(v, full, out f);
            if (file == null) return;
            p.MainAssemblyFileId = file.ID;
            p.MainAssemblyPath = full;
        }

        /// <summary>
        /// Projeyi kasanın klasör kartına işler. Dönüş: kart alanı uyarıları.
        /// </summary>
        public static List<string> Write(IEdmVault5 v, PhSettings s, PhProject p)
        {
            var warnings = new List<string>();
            // Every SetFolderVar below only queues a value; nothing reaches the vault until
            // CommitUpdate.
            var b = (IEdmBatchUpdate2)((IEdmVault7)v).CreateUtility(EdmUtility.EdmUtil_BatchUpdate);
            var names = new Dictionary<int, string>();
            var nonEmpty = new HashSet<int>();
            int count = 0;

            foreach (var f in s.CardFields)
            {
                if (string.IsNullOrWhiteSpace(f.Key) || string.IsNullOrWhiteSpace(f.Variable)) continue;
                var name = f.Variable.Trim();
                // An id of zero means the vault has no variable by this name, so the field is
                // reported and skipped.
                int id = PdmVars.VariableId(v, name);
                if (id == 0) { warnings.Add(L.F("PH.Warn.VarMissing", name)); continue; }

                object val;
                // The MainAssembly field is written from the resolved MainAssemblyPath, converted
                // back to vault-relative form, and not from the key's text value.
                if (string.Equals(f.Key, "MainAssembly", StringComparison.OrdinalIgnoreCase))
                    val = PhVault.ToRelative(v, p.MainAssemblyPath);
                else if (f.KindEnum == PhFieldKind.Date)
                {
                    var dt = PhDates.Parse(p.Get(f.Key));
                    // Date text that does not parse, including empty text, is written as an empty
                    // string instead of a DateTime.
                    val = dt.HasValue ? (object)dt.Value : "";
                }
                else val = p.Get(f.Key);

                b.SetFolderVar(p.FolderId, id, ref val, 0);
                // The names map turns variable ids back into names for messages; if two fields map
                // to the same variable, both values are queued and the last name is kept.
                names[id] = name;
                var str = val as string;
                // Only an empty string counts as empty; a DateTime value is never a string, so it
                // is always included in the read-back check.
                if (str == null || str.Length > 0) nonEmpty.Add(id);
                count++;
            }
            if (count == 0) return warnings;

            EdmBatchError2[] errs;
            // Errors are reported only when CommitUpdate returns a positive count. Each one names
            // the variable, or its numeric id if unknown, and gives the error code as eight hex
            // digits.
            int n = b.CommitUpdate(out errs, null);
            var failedIds = new HashSet<int>();
            if (n > 0 && errs != null)
                foreach (var e in errs)
                {
                    failedIds.Add(e.mlVariableID);
                    warnings.Add(L.F("PH.Warn.VarWrite",
                        names.TryGetValue(e.mlVariableID, out var nm)
                            ? nm : e.mlVariableID.ToString(CultureInfo.InvariantCulture),
                        "0x" + ((uint)e.mlErrorCode).ToString("X8")));
                }

            // Yazılıp kartta okunamayan alanlar için uyarı.
            var ev = PdmVault.Folder(v, p.FolderId) as IEdmEnumeratorVariable5;
            if (ev != null)
                foreach (var kv in names.Where(kv => nonEmpty.Contains(kv.Key) && !failedIds.Contains(kv.Key)))
                {
                    bool has;
                    // A GetVar exception is treated as present, so only a clean false result
                    // produces the warning.
                    try { has = ev.GetVar(kv.Value, "", out _); }
                    catch { has = true; }
                    if (!has) warnings.Add(L.F("PH.Warn.VarNotOnCard", kv.Value));
                }
            return warnings;
        }

        /// <summary>Kasada olmayan + eşlenmiş değişken adları (tekilleştirilmiş).</summary>
        public static List<string> MissingVariables(IEdmVault5 v, PhSettings s)
        {
            // Names are trimmed and deduplicated case-insensitively before the lookup, so a
            // variable mapped by several fields is listed once.
            return s.CardFields.Where(f => !string.IsNullOrWhiteSpace(f.Variable))
                                .Select(f => f.Variable.Trim())
                                .Distinct(StringComparer.OrdinalIgnoreCase)
                                .Where(n => PdmVars.VariableId(v, n) == 0)
                                .ToList();
        }

        /// <summary>
        /// A DateTime is formatted directly, and other values are converted with the current
        /// culture. For Date fields the text is parsed and reformatted to normalize it, and
        /// unparsable text is kept as it is.
        /// </summary>
        private static string ToText(object value, PhFieldKind kind)
        {
            if (value == null) return "";
            if (value is DateTime dt) return PhDates.Format(dt);
            var s = Convert.ToString(value, CultureInfo.CurrentCulture) ?? "";
            if (kind == PhFieldKind.Date)
            {
                var d = PhDates.Parse(s);
                return d.HasValue ? PhDates.Format(d) : s;
            }
            return s;
        }

        internal static void LogWarnings(string context, IEnumerable<string> warnings)
        {
            foreach (var w in warnings) Sofa.Core.Logging.Log.Warn("ProjectHub " + context + ": " + w);
        }
    }
}
