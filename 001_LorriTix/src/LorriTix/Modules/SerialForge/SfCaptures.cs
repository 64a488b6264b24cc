using System;
using System.Collections.Generic;
using System.Linq;

namespace LorriTix.Modules.SerialForge {
    /// <summary>
    /// Values captured from the folder chain, leaf → root so the nearest folder wins. A pattern
    /// carrying a name binds the matching folder's full name under it; each named group adds
    /// its own value.
    /// </summary>
    internal static class SfCaptures {
        public static Dictionary<string, string> FromFolders(ISfFolder start, IEnumerable<SfFolderPattern> patterns) {
            var caps = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            var enabled = (patterns ?? Enumerable.Empty<SfFolderPattern>())
                .Where(p => p.Enabled && !string.IsNullOrWhiteSpace(p.Regex)).ToList();
            // Walks from the start folder up to the root; the first value stored for a key wins,
            // so the nearest folder takes precedence.
            for (ISfFolder f = start; f != null; f = f.Parent) {
                foreach (var p in enabled) {
                    var re = SfRegex.Get(p.Regex);
                    if (re == null) continue;
                    System.Text.RegularExpressions.Match m;
                    try { m = re.Match(f.Name ?? ""); } catch (System.Text.RegularExpressions.RegexMatchTimeoutException) { continue; }
                    if (!m.Success) continue;
                    // Stores the whole folder name, not the match, under the pattern's name.
                    if (!string.IsNullOrWhiteSpace(p.Name) && !caps.ContainsKey(p.Name.Trim())) caps[p.Name.Trim()] = f.Name;
                    foreach (string gn in re.GetGroupNames()) {
                        // Numbered groups, including the implicit group 0, are skipped; only named
                        // groups become captures.
                        int n; if (int.TryParse(gn, out n)) continue;        // numbered groups are skipped
                        var g = m.Groups[gn];
                        if (g.Success && !caps.ContainsKey(gn)) caps[gn] = g.Value;
                    }
                }
            }
            return caps;
        }

        /// <summary>The first non-empty folder variable, from the folder up through its parents.</summary>
        public static string FolderVar(ISfFolder start, string name) {
            for (ISfFolder f = start; f != null; f = f.Parent) {
                string v = null;
                // A folder that fails to read a variable is treated as not having it, and the
                // search moves on to its parent.
                try { v = f.Var(name); } catch { }
                if (!string.IsNullOrEmpty(v)) return v;
            }
            return null;
        }
    }
}
