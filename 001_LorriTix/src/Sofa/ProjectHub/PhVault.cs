using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using EPDM.Interop.epdm;
using Sofa.Core.Logging;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>ProjectHub'ın kasa işlemleri: kimlik, yollar, arama, bağlantı.</summary>
    internal static class PhVault
    {
        public static string UserName(IEdmVault5 vault)
        {
            try { return PdmVault.CurrentUser(vault)?.Name ?? Environment.UserName; }
            catch (COMException) { return Environment.UserName; }
        }

        public static List<string> UserNames(IEdmVault5 vault) { return PdmVault.UserNames(vault); }

        public static List<string> GroupNames(IEdmVault5 vault) { return PdmVault.GroupNames(vault); }

        /// <summary>Groups the logged-in user belongs to.</summary>
        public static List<string> GroupsOf(IEdmVault5 vault, string user)
        {
            var list = new List<string>();
            var um = vault as IEdmUserMgr5;
            if (um == null) return list;
            var pos = um.GetFirstUserGroupPosition();
            while (!pos.IsNull)
            {
                var g = um.GetNextUserGroup(pos);
                if (g == null) continue;
                var up = g.GetFirstUserPosition();
                while (!up.IsNull)
                {
                    var u = g.GetNextUser(up);
                    if (u != null && string.Equals(u.Name, user, StringComparison.OrdinalIgnoreCase)) { list.Add(g.Name); break; }
                }
            }
            return list;
        }

        public static PhAccess ResolveAccess(IEdmVault5 vault, PhSettings settings)
        {
            var user = UserName(vault);
            bool admin;
            try { admin = PdmVault.IsAdmin(vault); }
            catch (COMException) { admin = false; }
            return PhRoles.Resolve(settings, user, admin, GroupsOf(vault, user));
        }

        /// <summary>Null for a blank or unknown path.</summary>
        public static IEdmFolder5 FolderFromPath(IEdmVault5 vault, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return vault.GetFolderFromPath(path.TrimEnd('\\', '/')); }
            catch (COMException) { return null; }
        }

        public static IEdmFile5 FileFromPath(IEdmVault5 vault, string path, out IEdmFolder5 folder)
        {
            folder = null;
            if (string.IsNullOrWhiteSpace(path)) return null;
            try { return vault.GetFileFromPath(path, out folder); }
            catch (COMException) { folder = null; return null; }
        }

        /// <summary>A path relative to the vault root becomes full; a full path stays as it is.</summary>
        public static string ToFull(IEdmVault5 vault, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            var p = path.Trim();
            var root = vault.RootFolderPath.TrimEnd('\\', '/');
            // A drive letter, a UNC path or (off Windows) a leading slash marks a full path.
            if ((p.Length > 1 && p[1] == ':') || p.StartsWith("\\\\", StringComparison.Ordinal)
                || (Path.DirectorySeparatorChar == '/' && p.StartsWith("/", StringComparison.Ordinal)))
            {
                return p;
            }
            return Path.Combine(root, p.Replace('/', '\\').Trim('\\').Replace('\\', Path.DirectorySeparatorChar));
        }

        /// <summary>A path under the vault root without the root; "" for blank; other paths stay as they are.</summary>
        public static string ToRelative(IEdmVault5 vault, string path)
        {
            if (string.IsNullOrWhiteSpace(path)) return "";
            var root = vault.RootFolderPath.TrimEnd('\\', '/');
            return IsUnder(path, root) ? path.Substring(root.Length).TrimStart('\\', '/').Replace('/', '\\') : path;
        }

        /// <summary>Is the path inside the folder (either separator, ignoring case)?</summary>
        public static bool IsUnder(string path, string folder)
        {
            var f = (folder ?? "").TrimEnd('\\', '/');
            return f.Length > 0 && path != null && path.Length > f.Length && path.StartsWith(f, StringComparison.OrdinalIgnoreCase)
                   && (path[f.Length] == '\\' || path[f.Length] == '/');
        }

        /// <summary>The last part of a path, whichever separator it uses.</summary>
        public static string LeafName(string path)
        {
            var p = (path ?? "").TrimEnd('\\', '/');
            return p.Substring(p.LastIndexOfAny(new[] { '\\', '/' }) + 1);
        }

        public static string ParentPath(string path)
        {
            var p = (path ?? "").TrimEnd('\\', '/');
            var i = p.LastIndexOfAny(new[] { '\\', '/' });
            return i < 0 ? "" : p.Substring(0, i);
        }

        /// <summary>Files under a folder whose names match a pattern with % and _ wildcards.</summary>
        public static List<PhVaultItem> Search(IEdmVault5 vault, int folderId, string pattern, bool recursive)
        {
            var list = new List<PhVaultItem>();
            var start = PdmVault.Folder(vault, folderId);
            if (start == null) return list;
            var re = new Regex("^" + Regex.Escape(pattern ?? "%").Replace("%", ".*").Replace("_", ".") + "$", RegexOptions.IgnoreCase);
            Walk(start);
            return list.OrderBy(i => i.Path, StringComparer.CurrentCultureIgnoreCase).ToList();

            void Walk(IEdmFolder5 f)
            {
                foreach (var file in PdmFolders.Files(f).Where(x => re.IsMatch(x.Name)))
                    list.Add(new PhVaultItem { Id = file.ID, FolderId = f.ID, Path = file.GetLocalPath(f.ID) });
                if (!recursive) return;
                foreach (var sub in PdmFolders.SubFolders(f)) Walk(sub);
            }
        }

        /// <summary>"user (computer)" of a checked-out file; "" when nobody holds it.</summary>
        public static string LockedBy(IEdmFile5 file)
        {
            try
            {
                if (!file.IsLocked) return "";
                var user = file.LockedByUser?.Name ?? "";
                var pc = file.LockedOnComputer ?? "";
                return pc.Length > 0 ? user + " (" + pc + ")" : user;
            }
            catch (COMException) { return ""; }
        }

        /// <summary>The latest version into the local cache, with its references when asked.</summary>
        public static void GetLatest(IEdmFile5 file, int folderId, bool withReferences, int parentWnd)
        {
            object version = 0;
            object folder = folderId;
            file.GetFileCopy(parentWnd, ref version, ref folder, withReferences ? 4 : 0, "");
        }

        /// <summary>Bu makinedeki kasa görünümleri.</summary>
        public static List<PhVaultView> Views()
        {
            EdmViewInfo[] views;
            ((IEdmVault8)new EdmVault5()).GetVaultViews(out views, false);
            return (views ?? new EdmViewInfo[0])
                .Select(v => new PhVaultView { Name = v.mbsVaultName, Path = v.mbsPath })
                .OrderBy(v => v.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        /// <summary>Kasaya Windows oturumuyla bağlanır; olmazsa kasanın hatası fırlar.</summary>
        public static IEdmVault5 Connect(string vaultName)
        {
            var v = new EdmVault5();
            v.LoginAuto(vaultName, 0);
            Log.Info("ProjectHub kasaya bağlandı: " + vaultName);
            return v;
        }
    }

    /// <summary>
    /// Kartta değişkene bağlanmamış proje verisi (ana montaj) kasa sözlüğünde, klasör kimliğiyle.
    /// </summary>
    internal static class PhVaultData
    {
        public const string Dictionary = "SofaLorriTix.ProjectHub";

        public static string GetMainAssembly(IEdmVault5 vault, int folderId)
        {
            return PdmVault.DictGet(vault, Dictionary, "MainAssembly." + folderId) ?? "";
        }

        /// <summary>A blank path removes the entry.</summary>
        public static void SetMainAssembly(IEdmVault5 vault, int folderId, string relativePath)
        {
            PdmVault.DictSet(vault, Dictionary, "MainAssembly." + folderId,
                string.IsNullOrWhiteSpace(relativePath) ? null : relativePath);
        }
    }
}
