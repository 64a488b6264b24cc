using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Sofa.Core.Text;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Şablonlardan ad üretimi. Jetonlar: kart anahtarları ({Code}, {Name}, {Customer} ...),
    /// {Date:biçim} (TokenTemplate'in), sayaç {N} / {N:3} (3 haneye doldurur) ve verilen ekler.
    /// </summary>
    internal static class PhNaming
    {
        public static string Render(string template, PhProject project, IDictionary<string, string> extra)
        {
            return Render(template, project, extra, null);
        }

        private static string Render(string template, PhProject project, IDictionary<string, string> extra, int? counter)
        {
            if (string.IsNullOrEmpty(template)) return "";
            return TokenTemplate.Render(template, (name, arg) =>
            {
                string v;
                if (extra != null && extra.TryGetValue(name, out v)) return v ?? "";
                if (string.Equals(name, "N", StringComparison.OrdinalIgnoreCase))
                {
                    if (counter == null) return "";
                    int width;
                    return counter.Value.ToString(CultureInfo.InvariantCulture)
                        .PadLeft(int.TryParse(arg, out width) ? width : (arg ?? "").Length, '0');
                }
                if (string.Equals(name, "Date", StringComparison.OrdinalIgnoreCase)) return null;
                if (project == null) return "";
                return project.Get(name);
            }) ?? "";
        }

        /// <summary>Proje klasörünün adı; boş çıkarsa null.</summary>
        public static string FolderName(string template, PhProject project)
        {
            var name = (TokenTemplate.SafeFileName(Render(template, project, null).Trim()) ?? "").Trim().TrimEnd('.');
            return name.Length == 0 ? null : name;
        }

        public static IEnumerable<string> SubFolders(IEnumerable<string> templates, PhProject project)
        {
            return (templates ?? new string[0]).Select(t => RelativePath(t, project, null)).Where(r => r.Length > 0).ToList();
        }

        /// <summary>A relative path under the project folder, with backslashes; "" for the project folder itself.</summary>
        public static string RelativePath(string template, PhProject project, IDictionary<string, string> extra)
        {
            var parts = Render(template, project, extra).Replace('/', '\\').Split('\\')
                .Select(p => (TokenTemplate.SafeFileName(p.Trim()) ?? "").Trim()).Where(p => p.Length > 0 && p != "." && p != "..");
            return string.Join("\\", parts);
        }

        /// <summary>
        /// Şablonun ilk boş kodu: sayaç first'ten başlar, alınmış (büyük/küçük harf duyarsız) kodlar
        /// atlanır. Sayaç jetonu olmayan şablon tek bir kod verir.
        /// </summary>
        public static string Next(string template, PhProject project, IEnumerable<string> taken, int first = 1,
                                  IDictionary<string, string> extra = null)
        {
            if (string.IsNullOrWhiteSpace(template)) return "";
            var used = new HashSet<string>((taken ?? new string[0]).Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()),
                                           StringComparer.OrdinalIgnoreCase);
            var one = Render(template, project, extra, first).Trim();
            if (one == Render(template, project, extra, first + 1).Trim()) return one;
            for (int n = first; n < first + 1000000; n++)
            {
                var code = Render(template, project, extra, n).Trim();
                if (!used.Contains(code)) return code;
            }
            return one;
        }
    }

    /// <summary>Kartta tarih biçimi: yyyy-MM-dd.</summary>
    internal static class PhDates
    {
        public const string CardFormat = "yyyy-MM-dd";

        public static string Format(DateTime? date)
        {
            return date.HasValue ? date.Value.ToString(CardFormat, CultureInfo.InvariantCulture) : "";
        }

        /// <summary>The card format first, then invariant and current-culture text; null for blank or unreadable text.</summary>
        public static DateTime? Parse(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) return null;
            DateTime d;
            var t = text.Trim();
            if (DateTime.TryParseExact(t, CardFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out d)
                || DateTime.TryParse(t, CultureInfo.CurrentCulture, DateTimeStyles.None, out d)
                || DateTime.TryParse(t, CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
            {
                return d.Date;
            }
            return null;
        }
    }

    /// <summary>Roller ve atamalardan kullanıcının rolü.</summary>
    internal static class PhRoles
    {
        /// <summary>Every role but None.</summary>
        public static IEnumerable<PhRole> Assignable
        {
            get { return Enum.GetValues(typeof(PhRole)).Cast<PhRole>().Where(r => r != PhRole.None); }
        }

        public static PhRole Parse(string name)
        {
            PhRole r;
            return Enum.TryParse((name ?? "").Trim(), true, out r) && Enum.IsDefined(typeof(PhRole), r) ? r : PhRole.None;
        }

        /// <summary>
        /// Vault admins first (when the setting allows), then the user's own assignment, then the
        /// highest role among the user's groups, then the default role.
        /// </summary>
        public static PhAccess Resolve(PhSettings s, string user, bool vaultAdmin, IEnumerable<string> groups)
        {
            if (vaultAdmin && s.VaultAdminsAreAdmins) return PhAccess.For(PhRole.Admin, PhRoleSource.VaultAdmin, user);
            var own = s.Roles.FirstOrDefault(r => !r.IsGroup && string.Equals((r.Owner ?? "").Trim(), user, StringComparison.OrdinalIgnoreCase));
            if (own != null) return PhAccess.For(Parse(own.Role), PhRoleSource.User, user);
            var mine = new HashSet<string>(groups ?? new string[0], StringComparer.OrdinalIgnoreCase);
            var byGroup = s.Roles.Where(r => r.IsGroup && mine.Contains((r.Owner ?? "").Trim()))
                                 .OrderByDescending(r => Parse(r.Role)).FirstOrDefault();
            if (byGroup != null) return PhAccess.For(Parse(byGroup.Role), PhRoleSource.Group, byGroup.Owner.Trim());
            return PhAccess.For(Parse(s.DefaultRole), PhRoleSource.Default, user);
        }
    }

    /// <summary>Çıktı kuralları: hangi kaynak hangi biçimi ister, nereye yazılır, sorunlu mu.</summary>
    internal static class PhOutputRules
    {
        /// <summary>".pdf" form, lower case; "" for blank.</summary>
        public static string NormalizeExt(string extension)
        {
            var e = (extension ?? "").Trim().ToLowerInvariant();
            if (e.Length == 0) return "";
            return e.StartsWith(".", StringComparison.Ordinal) ? e : "." + e;
        }

        /// <summary>Does the format apply to this source? No source extensions means any SOLIDWORKS file.</summary>
        public static bool Applies(PhOutputFormat format, string sourcePath)
        {
            var ext = NormalizeExt(System.IO.Path.GetExtension(sourcePath ?? ""));
            if (format.SourceExtensions == null || format.SourceExtensions.Count == 0)
                return ext == ".sldprt" || ext == ".sldasm" || ext == ".slddrw";
            return format.SourceExtensions.Any(x => NormalizeExt(x) == ext);
        }

        public static bool IsProblem(PhBomNode node)
        {
            return node.Outputs.Values.Any(IsProblem);
        }

        private static bool IsProblem(PhOutputInfo o)
        {
            return o.State == PhOutputState.Missing || o.State == PhOutputState.Stale;
        }

        /// <summary>
        /// Üretilecek işler: her dosya bir kez, her biçim için uygulanabilir çıktılar; onlyProblems
        /// ile yalnız eksik ve eskimiş olanlar.
        /// </summary>
        public static List<PhExportJob> Jobs(IEnumerable<PhBomNode> nodes, IList<PhOutputFormat> formats, bool onlyProblems)
        {
            var jobs = new List<PhExportJob>();
            var seen = new HashSet<int>();
            foreach (var n in nodes)
            {
                if (n == null || !seen.Add(n.FileId)) continue;
                foreach (var f in formats)
                {
                    var o = n.GetOutput(f.Name);
                    if (o == null || o.State == PhOutputState.NotApplicable) continue;
                    if (onlyProblems && !IsProblem(o)) continue;
                    jobs.Add(new PhExportJob { Source = n, Format = f });
                }
            }
            return jobs;
        }

        /// <summary>Counts outputs by state, each file once.</summary>
        public static (int current, int stale, int missing) Summarize(IEnumerable<PhBomNode> nodes)
        {
            int current = 0, stale = 0, missing = 0;
            var seen = new HashSet<int>();
            foreach (var n in nodes)
            {
                if (!seen.Add(n.FileId)) continue;
                foreach (var o in n.Outputs.Values)
                {
                    if (o.State == PhOutputState.Current) current++;
                    else if (o.State == PhOutputState.Stale) stale++;
                    else if (o.State == PhOutputState.Missing) missing++;
                }
            }
            return (current, stale, missing);
        }

        /// <summary>
        /// Kaynağın adıyla, biçimin uzantısıyla; biçimin alt klasörü proje klasörünün altındadır,
        /// alt klasör boşsa çıktı kaynağın yanına yazılır.
        /// </summary>
        public static string TargetPath(PhProject project, PhOutputFormat format, string sourcePath)
        {
            var name = System.IO.Path.GetFileNameWithoutExtension(PhVault.LeafName(sourcePath)) + NormalizeExt(format.Extension);
            var rel = PhNaming.RelativePath(format.Subfolder, project, new Dictionary<string, string> { ["Format"] = format.Name ?? "" });
            var dir = rel.Length == 0 || project == null || string.IsNullOrEmpty(project.FolderPath)
                ? PhVault.ParentPath(sourcePath)
                : System.IO.Path.Combine(project.FolderPath, rel.Replace('\\', System.IO.Path.DirectorySeparatorChar));
            return System.IO.Path.Combine(dir, name);
        }
    }
}
