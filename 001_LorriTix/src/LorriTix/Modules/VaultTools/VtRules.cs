using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// Vault Tools kuralları: klasör deseni eşleştirme, uzantı listeleri, yinelenen adlar.
    /// </summary>
    internal static class VtRules
    {
        /// <summary>İlk eşleşen etkin kural; yoksa null.</summary>
        public static VtColumnRule Match(List<VtColumnRule> rules, string relPath)
        {
            string rel = NormalizeRel(relPath);
            foreach (VtColumnRule r in rules)
            {
                if (!r.Enabled || string.IsNullOrWhiteSpace(r.Pattern)) continue;
                // "*" and "?" stay within one folder name; with IncludeSubfolders a folder below a
                // matching folder matches too, e.g. \Projects\* with \Projects\P1\Parts.
                var rx = new Regex("^" + Regex.Escape(NormalizeRel(r.Pattern)).Replace("\\*", "[^\\\\]*").Replace("\\?", "[^\\\\]")
                    + (r.IncludeSubfolders ? "(\\\\.*)?$" : "$"), RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                if (rx.IsMatch(rel)) return r;
            }
            return null;
        }

        /// <summary>Göreli yol: '/' → '\', tek baştaki '\', sonda '\' yok; kök "\" olur.</summary>
        public static string NormalizeRel(string rel)
        {
            return "\\" + (rel ?? "").Trim().Replace('/', '\\').Trim('\\');
        }

        /// <summary>"sldasm; .slddrw, *.pdf" → {sldasm, slddrw, pdf}.</summary>
        public static HashSet<string> Extensions(string list)
        {
            return new HashSet<string>((list ?? "").Split(new[] { ';', ',', '|', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim().TrimStart('*', '.')).Where(x => x.Length > 0), StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>Boş küme her uzantıya izin verir.</summary>
        public static bool ExtensionAllowed(HashSet<string> extensions, string fileName)
        {
            return extensions.Count == 0 || extensions.Contains(Path.GetExtension(fileName ?? "").TrimStart('.'));
        }

        /// <summary>Birden çok yolda bulunan dosya adları (büyük/küçük harf duyarsız), ada göre sıralı.</summary>
        public static List<KeyValuePair<string, List<string>>> Duplicates(List<(string Name, string Path)> names)
        {
            return names.GroupBy(n => n.Name, StringComparer.OrdinalIgnoreCase).Where(g => g.Count() > 1)
                .OrderBy(g => g.Key, StringComparer.CurrentCultureIgnoreCase)
                .Select(g => new KeyValuePair<string, List<string>>(g.Key, g.Select(n => n.Path).ToList())).ToList();
        }
    }
}
