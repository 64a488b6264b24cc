/*
 * Finds, reads and writes project folders in a vault. Roots turns configured paths into folders,
 * and IsProjectFolder combines root membership, settings and a code variable to decide whether a
 * folder is a project. Discover and List enumerate projects from folder cards or the SQL
 * repository. Load, Refresh and Save keep the card and the repository row in step, and Create,
 * Adopt and SetMainAssembly all write through Save. Most failures are gathered as warning strings
 * or logged instead of thrown.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>Proje kartlarının oluşturulması, keşfi, benimsenmesi, okunup
    /// yazılması.</summary>
    internal static class PhProjects
    {
        /// <summary>Proje kökleri: ayarda verilmiş kasa kökleri.</summary>
        public static List<IEdmFolder5> Roots(IEdmVault5 v, PhSettings s)
        {
            var list = new List<IEdmFolder5>();
            foreach (var path in s.ProjectRoots.Where(r => !string.IsNullOrWhiteSpace(r)))
            {
                // A blank or slash-only entry means the vault root: "\\" trims to "" and gives
                // v.RootFolder, while "Projects/" is resolved through ToFull and FolderFromPath.
                var f = path.Trim().Trim('\\', '/') == "" ? v.RootFolder : PhVault.FolderFromPath(v, PhVault.ToFull(v, path));
                if (f == null) { Log.Warn("ProjectHub proje kökü kasada yok: " + path); continue; }
                // Roots are de-duplicated by ID, so "Projects" and "\\Projects\\" yield one root.
                if (!list.Any(x => x.ID == f.ID)) list.Add(f);
            }
            return list;
        }

        /// <summary>Bu klasör bir proje kökü mü?</summary>
        static bool IsRoot(IEdmVault5 v, PhSettings s, IEdmFolder5 f, List<IEdmFolder5> roots = null)
        {
            // Callers testing many folders pass a ready roots list so the settings are not
            // resolved again for each check.
            return f != null && (roots ?? Roots(v, s)).Any(r => r.ID == f.ID);
        }

        /// <summary>Bu klasör bir proje mi?</summary>
        public static bool IsProjectFolder(IEdmVault5 v, PhSettings s, IEdmFolder5 f,
                                           List<IEdmFolder5> roots = null)
        {
            if (f == null) { return false; }
            roots = roots ?? Roots(v, s);
            // A root is never a project itself, even if it carries a code.
            if (IsRoot(v, s, f, roots)) { return false; }

            IEdmFolder5 parent = null;
            // If reading the parent fails, parent stays null and the folder is judged like a
            // top-level one below.
            try { parent = ((IEdmFolder6)f).ParentFolder; } catch { }
            var parentIsRoot = parent != null && roots.Any(r => r.ID == parent.ID);

            // With RootChildrenAreProjects set, every direct child of a root is a project whatever
            // its code.
            if (s.RootChildrenAreProjects && parentIsRoot) { return true; }

            var codeAlias = s.VariableFor("Code");
            if (codeAlias == null) { return false; }
            var code = (PdmVars.ReadFolder(f, codeAlias) ?? "").Trim();
            if (code.Length == 0) { return false; }
            // A coded folder with no parent, or directly under a root, is a project without
            // comparing codes.
            if (parent == null || parentIsRoot) { return true; }
            // Üst klasörle aynı kodu taşıyan alt klasör proje sayılmaz.
            var parentCode = (PdmVars.ReadFolder(parent, codeAlias) ?? "").Trim();
            // The comparison ignores case: a subfolder coded "p-100" under "P-100" is not a
            // project, but one coded "P-101" is a nested project.
            return !string.Equals(code, parentCode, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Bulunduğumuz klasör bir proje değilse üstüne çık.</summary>
        public static IEdmFolder5 FindProjectFolder(IEdmVault5 v, PhSettings s, IEdmFolder5 start)
        {
            var roots = Roots(v, s);
            // The roots list is resolved once and shared by every ancestor tested.
            return PdmFolders.FindAncestor(start, f => IsProjectFolder(v, s, f, roots));
        }

        /// <summary>Tüm projeleri bulur.</summary>
        public static List<PhProject> Discover(IEdmVault5 v, PhSettings s, Action<string> progress = null)
        {
            var list = new List<PhProject>();
            var roots = Roots(v, s);
            var codeAlias = s.VariableFor("Code");
            foreach (var r in roots)
            {
                // Only direct children of each root are examined here, so deeper nested projects
                // are not listed by Discover.
                foreach (var f in r.SubFolders())
                {
                    progress?.Invoke(f.Name);
                    try
                    {
                        // Without RootChildrenAreProjects, a child counts only if it has a
                        // non-blank code, and if no Code variable is configured, no child is
                        // taken.
                        if (!s.RootChildrenAreProjects
                            && (codeAlias == null || string.IsNullOrWhiteSpace(PdmVars.ReadFolder(f, codeAlias))))
                            continue;
                        // An unreadable folder is logged and skipped, so the remaining folders
                        // still load.
                        list.Add(PhCard.Read(v, s, f));
                    }
                    catch (Exception ex) { Log.Warn("ProjectHub klasör okunamadı: " + f.Name + " — " + ex.Message); }
                }
            }
            // Results are sorted by code, then by name, case-insensitively in the current culture.
            return list.OrderBy(p => p.Code, System.StringComparer.CurrentCultureIgnoreCase)
                       .ThenBy(p => p.Name, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Görünür projeler.</summary>
        public static List<PhProject> List(PhContext ctx, Action<string> progress = null)
        {
            if (ctx.UseSql)
            {
                var repo = ctx.Repository;
                // The repository list is returned as it comes, with no card reading or sorting,
                // and progress is never reported on this path.
                if (repo != null) { return repo.GetProjects(ctx.VaultName); }
                Log.Warn("ProjectHub: SQL kullanılamıyor, kart keşfine düşülüyor: " + ctx.RepositoryError);
            }
            // This is reached when SQL is off, or when it is on but the repository could not be
            // opened.
            return Discover(ctx.Vault, ctx.Settings, progress);
        }

        /// <summary>Tek bir projeyi okur: önce kart, sonra SQL kaydı.</summary>
        public static PhProject Load(PhContext ctx, int folderId)
        {
            var f = ctx.Vault.Folder(folderId);
            if (f == null) { return null; }
            // The card is read first so it is the answer whenever SQL is off, no row exists or the
            // repository throws.
            var p = PhCard.Read(ctx.Vault, ctx.Settings, f);
            var repo = ctx.UseSql ? ctx.Repository : null;
            if (repo == null) { return p; }
            try
            {
                var row = repo.GetByFolder(ctx.VaultName, folderId);
                if (row == null) { return p; }
                // When Merge returns true, the updated row is written back, and the row rather
                // than the card object is returned.
                if (PhProject.Merge(row, p)) { repo.Save(row); }
                return row;
            }
            catch (Exception ex) { Log.Error("ProjectHub SQL okuma", ex); return p; }
        }

        /// <summary>Kartı yeniden okur, atanan bilgiyi korur.</summary>
        public static PhProject Refresh(PhContext ctx, PhProject p)
        {
            var f = ctx.Vault.Folder(p.FolderId);
            if (f == null) { return p; }
            var fresh = PhCard.Read(ctx.Vault, ctx.Settings, f);
            // An unregistered project takes the fresh card whole, keeping only its Id and
            // LastScanAt.
            if (p.Id <= 0) { fresh.Id = p.Id; fresh.LastScanAt = p.LastScanAt; return fresh; }
            // For a registered project, card values are merged into p, which is saved only if
            // Merge reports a change and SQL is on, and save errors are only logged.
            if (PhProject.Merge(p, fresh) && ctx.UseSql)
            {
                try { ctx.Repository?.Save(p); }
                catch (Exception ex) { Log.Error("ProjectHub SQL kaydı", ex); }
            }
            return p;
        }

        /// <summary>Karta ve (varsa) SQL'e yazar.</summary>
        public static List<string> Save(PhContext ctx, PhProject p, bool register)
        {
            // The vault name is set before writing so the card and the repository both get it.
            p.VaultName = ctx.VaultName;
            var warnings = PhCard.Write(ctx.Vault, ctx.Settings, p);
            // Ana montaj kartta bir değişkene bağlı değilse ayrıca saklanır.
            if (ctx.Settings.VariableFor("MainAssembly") == null)
            {
                // The main assembly is stored as a vault-relative path through PhVaultData, and a
                // failure becomes a warning.
                try { PhVaultData.SetMainAssembly(ctx.Vault, p.FolderId, PhVault.ToRelative(ctx.Vault, p.MainAssemblyPath)); }
                catch (Exception ex) { warnings.Add(PhText.Error(ex)); }
            }
            // New projects are registered only when register is true, while already registered
            // ones (Id > 0) are always updated. Adopt passes true, and SetMainAssembly passes
            // false, so an unregistered project only has its card changed.
            if (ctx.UseSql && (register || p.Id > 0))
            {
                var repo = ctx.Repository;
                if (repo == null) { warnings.Add(L.F("PH.Warn.SqlUnavailable", ctx.RepositoryError)); }
                else { try { repo.Save(p); } catch (Exception ex) { warnings.Add(L.F("PH.Warn.SqlSave", PhText.Error(ex))); } }
            }
            return warnings;
        }

        /// <summary>Bu klasörün altında proje oluşturulabilir mi?</summary>
        public static bool CanCreateUnder(IEdmVault5 v, PhSettings s, IEdmFolder5 parent)
        {
            // With RestrictCreateToRoots off any parent is allowed; otherwise the parent must be
            // one of the resolved roots.
            return !s.RestrictCreateToRoots || IsRoot(v, s, parent);
        }

        /// <summary>Yeni proje klasörünü kurar ve bilgiyi atar.</summary>
        public static List<string> Create(PhContext ctx, IEdmFolder5 parent, PhProject p,
                                          string presetName)
        {
            var s = ctx.Settings;
            // A null name throws before anything is created in the vault.
            var name = PhNaming.FolderName(s.FolderNameTemplate, p)
                       ?? throw new PhException(L.T("PH.Err.FolderNameEmpty"));
            // An existing folder with the same name is an error; it is not reused.
            if (PdmFolders.SubFolder(parent, name) != null)
                throw new PhException(L.F("PH.Err.FolderExists", name));

            // From here on the folder exists, and failing subfolders only add warnings without
            // removing it.
            var folder = parent.AddFolder(ctx.ParentWnd, name, null);
            var warnings = new List<string>();
            foreach (var sub in PhNaming.SubFolders(s.SubFolders, p))
            {
                try { PdmFolders.EnsurePath(folder, sub, ctx.ParentWnd); }
                catch (Exception ex) { warnings.Add(L.F("PH.Warn.SubFolder", sub, PhText.Error(ex))); }
            }

            p.FolderId = folder.ID;
            // If the new folder has no local path, one is built from the parent's path and the
            // name, and the trailing backslash is removed.
            p.FolderPath = (folder.LocalPath ?? System.IO.Path.Combine(parent.LocalPath ?? "", name)).TrimEnd('\\');
            p.VaultName = ctx.VaultName;
            if (string.IsNullOrEmpty(p.CreatedBy)) { p.CreatedBy = ctx.UserName; }
            p.CreatedAt = DateTime.Now;

            // Save runs only after FolderId and FolderPath are set, and registration follows the
            // RegisterOnCreate setting.
            warnings.AddRange(Save(ctx, p, s.Sql.RegisterOnCreate));

            var preset = string.IsNullOrWhiteSpace(presetName) ? null : s.Preset(presetName);
            // A blank or unknown preset name skips permissions, and permissions are applied only
            // after saving.
            if (preset != null) { warnings.AddRange(PhPermissions.Apply(ctx.Vault, p, preset)); }

            Log.Info("ProjectHub proje oluşturuldu: " + p.FolderPath);
            PhCard.LogWarnings("oluşturma", warnings);
            return warnings;
        }

        /// <summary>Var olan bir klasörü proje olarak tanıtır.</summary>
        public static List<string> Adopt(PhContext ctx, PhProject p, string presetName)
        {
            if (string.IsNullOrEmpty(p.CreatedBy)) { p.CreatedBy = ctx.UserName; }
            // Adopt always asks for registration, unlike Create, which follows the setting.
            var warnings = Save(ctx, p, true);
            var preset = string.IsNullOrWhiteSpace(presetName) ? null : ctx.Settings.Preset(presetName);
            if (preset != null) { warnings.AddRange(PhPermissions.Apply(ctx.Vault, p, preset)); }
            PhCard.LogWarnings("benimseme", warnings);
            return warnings;
        }

        /// <summary>Şablondan bir sonraki boş kodu önerir.</summary>
        public static string ProposeCode(PhContext ctx, IEdmFolder5 parent, PhProject draft)
        {
            var template = ctx.Settings.CodeTemplate;
            // With no template there is nothing to propose, so an empty code is returned.
            if (string.IsNullOrWhiteSpace(template)) { return ""; }
            var names = new List<string>();
            try
            {
                var codeAlias = ctx.Settings.VariableFor("Code");
                // With a parent, only its children are counted as taken; without one, the children
                // of every root are.
                var under = parent != null ? parent.SubFolders().ToList()
                                           : Roots(ctx.Vault, ctx.Settings).SelectMany(r => r.SubFolders()).ToList();
                foreach (var f in under)
                {
                    names.Add(f.Name);
                    if (codeAlias != null) { names.Add(PdmVars.ReadFolder(f, codeAlias) ?? ""); }
                }
                if (ctx.UseSql && ctx.Repository != null)
                {
                    // Repository codes also count, which covers projects whose folders are not
                    // among those scanned.
                    names.AddRange(ctx.Repository.GetProjects(ctx.VaultName).Select(x => x.Code));
                }
            }
            catch (Exception ex) { Log.Warn("ProjectHub kod önerisi: " + ex.Message); }
            // Boşluk içeren adların ilk boşluğa kadarki kısmı da kod sayılır.
            names.AddRange(names.ToList()
                .Where(n => !string.IsNullOrEmpty(n) && n.Contains(' '))
                .Select(n => n.Substring(0, n.IndexOf(' '))));
            // The list is copied with ToList before being extended, because adding to a list while
            // enumerating it throws. A folder named "P-100 Crane" thus also puts "P-100" among the
            // names passed to PhNaming.Next.
            return PhNaming.Next(template, draft, names);
        }

        /// <summary>Proje klasöründeki montajlar.</summary>
        public static List<PhVaultItem> Assemblies(PhContext ctx, PhProject p)
        {
            // The search starts at the project folder and matches names ending in .sldasm, with %
            // as the pattern wildcard.
            return PhVault.Search(ctx.Vault, p.FolderId, "%.sldasm", true);
        }

        /// <summary>Ana montajı atar ve kartına yazar.</summary>
        public static List<string> SetMainAssembly(PhContext ctx, PhProject p, PhVaultItem asm)
        {
            // A null assembly clears the choice: the id becomes 0, the path null and the card
            // value "".
            p.MainAssemblyFileId = asm?.Id ?? 0;
            p.MainAssemblyPath = asm?.Path;
            p.Set("MainAssembly", asm == null ? "" : PhVault.ToRelative(ctx.Vault, asm.Path));
            // Register is false, so the repository is touched only if the project is already
            // registered.
            return Save(ctx, p, false);
        }

        /// <summary>Ağacı SQL'e yazar (geçmiş).</summary>
        public static void SaveScan(PhContext ctx, PhProject p, PhBomNode root)
        {
            // Scans are stored only when SQL and SaveScans are both on and the project has a
            // repository id, and the tree is flattened before saving.
            if (!ctx.UseSql || !ctx.Settings.Sql.SaveScans || p.Id <= 0) { return; }
            try { ctx.Repository?.SaveScan(p, PhBomNode.Flatten(root)); }
            catch (Exception ex) { Log.Error("ProjectHub tarama kaydı", ex); }
        }
    }
}
