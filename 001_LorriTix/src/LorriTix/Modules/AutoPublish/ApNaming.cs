/*
 * Builds output file names and target folders from token templates rendered through an
 * ApTokenContext. FileName renders and sanitizes the name, adds sheet or configuration suffixes
 * that the template does not already supply, falls back to the source base name, and appends the
 * extension. Folder resolves the rendered folder against the source folder, the vault root, a
 * drive path or a UNC share. It walks the segments, applying "." and "..", and throws ApException
 * unless the result lies inside the vault. Normalize and IsInside share one convention: backslash
 * separators with no trailing backslash.
 */
using Sofa.Core.Text;
using System;
using System.IO;
using System.Linq;

namespace LorriTix.Modules.AutoPublish
{
    public static class ApNaming
    {
        // {Config} / {Sheet} şablonda yoksa benzersizlik için eklenir.
        public static string FileName(string template, ApTokenContext ctx,
            string extension, bool perSheet = false, bool multiConfig = false)
        {
            // A blank template means just the source base name.
            string tpl = string.IsNullOrWhiteSpace(template) ? "{FileName}" : template;
            string name = TokenTemplate.SafeFileName(ctx.Render(tpl)) ?? "";
            // Token names are lowercased so the suffix checks below match {Sheet}, {SHEET} and
            // {sheet} alike.
            var tokens = TokenTemplate.Tokens(tpl).Select(t => t.ToLowerInvariant()).ToList();
            // Example: template "{FileName}", perSheet and sheet "Sheet1" for source "Bracket"
            // gives "Bracket_Sheet1"; a template with {Sheet} or {SheetNo} already tells sheets
            // apart, so no suffix is added.
            if (perSheet && !string.IsNullOrEmpty(ctx.Sheet) && !tokens.Contains("sheet") && !tokens.Contains("sheetno"))
                name += "_" + TokenTemplate.SafeFileName(ctx.Sheet);
            if (multiConfig && !string.IsNullOrEmpty(ctx.Config) && !tokens.Contains("config"))
                name += "_" + TokenTemplate.SafeFileName(ctx.Config);
            // If rendering and sanitizing leave nothing, the source base name is used, or "output"
            // when there is no source.
            if (name.Length == 0)
                name = ctx.Source != null ? ctx.Source.BaseName : "output";
            // Accepts the extension with or without its dot, so "pdf" and ".pdf" both become
            // ".pdf".
            string ext = string.IsNullOrEmpty(extension) ? "" : (extension.StartsWith(".") ? extension : "." + extension);
            // Case-insensitive, so a rendered "A.PDF" stays as it is rather than becoming
            // "A.PDF.pdf".
            if (ext.Length > 0 && !name.EndsWith(ext, StringComparison.OrdinalIgnoreCase))
                name += ext;
            return name;
        }

        // "$\" = Vault kökü, "\x" = Vault kökü (kaynağın kökü), "x" = kaynak
        // klasörüne göre göreli. Mutlak yol sadece Vault içindeyse geçerlidir;
        // dışına çıkan yol ulaşılabilir olsa bile reddedilir.
        public static string Folder(string template, ApTokenContext ctx, string sourceFolder, string vaultRoot)
        {
            string root = Normalize(vaultRoot);
            if (string.IsNullOrEmpty(root)) throw new ApException("Vault root unknown");

            // The template is rendered before it is classified, so tokens may expand into "$\",
            // "\" or a drive prefix.
            string raw = (ctx != null ? ctx.Render(template ?? "") : (template ?? "")).Trim().Replace('/', '\\');
            string baseDir;
            string parts;
            // Empty or "." targets the source folder itself.
            if (raw.Length == 0 || raw == ".")
            {
                baseDir = Normalize(sourceFolder);
                parts = "";
            }
            else if (raw.StartsWith("$\\") || raw == "$")
            {
                baseDir = root;
                parts = raw.TrimStart('$').TrimStart('\\');
            }
            else if (raw.StartsWith("\\\\"))
            {
                baseDir = null;
                parts = raw;
            }
            else if (raw.StartsWith("\\"))
            {
                baseDir = root;
                parts = raw.TrimStart('\\');
            }
            else if (raw.Length >= 2 && raw[1] == ':')
            {
                baseDir = null;
                parts = raw;
            }
            else
            {
                baseDir = Normalize(sourceFolder);
                parts = raw;
            }

            string result;
            if (baseDir == null)
            {
                result = CleanAbsolute(parts);
            }
            else
            {
                if (string.IsNullOrEmpty(baseDir)) throw new ApException("Source folder unknown");
                result = baseDir;
                foreach (string segment in parts.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string s = segment.Trim();
                    if (s == "." || s.Length == 0) continue;
                    if (s == "..")
                    {
                        // Throws if ".." reaches a point with no parent directory, before the
                        // vault check runs.
                        string up = Path.GetDirectoryName(result);
                        if (string.IsNullOrEmpty(up)) throw new ApException("Target folder leaves the vault: " + template);
                        result = up;
                        continue;
                    }
                    // Each segment is sanitized on its own, so the backslashes between segments
                    // survive.
                    result = Path.Combine(result, TokenTemplate.SafeFileName(s));
                }
            }
            result = Normalize(result);
            // Every branch, absolute ones included, ends at this containment check.
            if (!IsInside(result, root))
                throw new ApException("Target folder is outside the vault: " + result);
            return result;
        }

        public static bool IsInside(string path, string root)
        {
            // The appended backslash keeps "X:\VaultOld" from matching root "X:\Vault"; a path
            // equal to the root counts as inside.
            string self = Normalize(path) + "\\";
            string parent = Normalize(root) + "\\";
            return self.StartsWith(parent, StringComparison.OrdinalIgnoreCase);
        }

        public static string Normalize(string path)
        {
            // Empty and null both give ""; a lone "\" also trims down to "".
            return string.IsNullOrEmpty(path) ? "" : (path.Replace('/', '\\').TrimEnd('\\'));
        }

        private static string CleanAbsolute(string path)
        {
            // For "C:\a\b" the prefix is "C:\"; for a share it is "\\".
            string prefix = path.StartsWith("\\\\") ? "\\\\" : path.Substring(0, 2) + "\\";
            // Both prefixes stand on the first two characters; the path starts as the prefix less its
            // last backslash, and each segment adds one, so a share keeps its leading "\\".
            string rest = path.Substring(2);
            string acc = prefix.Substring(0, prefix.Length - 1);
            foreach (string segment in rest.Split(new[] { '\\' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string s = segment.Trim();
                if (s == ".") continue;
                // When GetDirectoryName gives null, acc is left as it is and the ".." is dropped.
                if (s == "..") { acc = Path.GetDirectoryName(acc) ?? acc; continue; }
                acc = acc + "\\" + TokenTemplate.SafeFileName(s);
            }
            return acc;
        }
    }
}
