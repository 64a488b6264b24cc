/*
 * Turns a permission preset's rules into vault folder permissions for one project. Apply indexes
 * user groups and users by name, and users also by full name. For each rule it resolves the owner
 * placeholder, the level and the subfolder into an owner id and a folder id, then merges rights
 * per owner and folder. All entries go to the vault in one SetFolderPermissions call. Unknown
 * owners, unknown levels, missing folders and a rejected call come back as localized messages
 * instead of exceptions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Hazır erişim şablonlarını veri kasası klasör izinlerine uygular.
    /// </summary>
    internal static class PhPermissions
    {
        private const int ReadNamedBom = 0x00008000;
        private const int AssignGroupMembership = 0x00001000;
        private const int AssignFilePermissions = 0x00002000;
        private const int PermitGroupAccess = 0x00004000;

        public const int ViewRights = 0x00028801;
        public const int WorkRights = 0x01A38EFF;
        public const int AdminRights = 0x03B7FFFF;

        public static int Rights(PhPermissionLevel level)
        {
            switch (level)
            {
                case PhPermissionLevel.View: return ViewRights;
                case PhPermissionLevel.Work: return WorkRights;
                case PhPermissionLevel.Admin: return AdminRights;
                // A level outside the three known values maps to no rights.
                default: return 0;
            }
        }

        /// <summary>
        /// The localization key is built from the enum member's name.
        /// </summary>
        public static string LevelLabel(PhPermissionLevel l) => L.T("PH.Perm.Level." + l);

        /// <summary>
        /// Şablonu projeye uygular (kayıt SONRASI çağrılmalı — klasör varsa
        /// izin olur). Atlananlar/hatalar için kullanıcı dostu liste döner.
        /// </summary>
        public static List<string> Apply(IEdmVault5 vault, PhProject project, PhPermissionPreset preset)
        {
            var issues = new List<string>();
            // A null or rule-less preset returns an empty list without touching the vault.
            if (preset == null || preset.Rules.Count == 0) return issues;

            IEdmUserMgr10 um;
            // A failed cast means the vault object does not offer this user manager, and Apply
            // stops with one warning.
            try { um = (IEdmUserMgr10)vault; }
            catch (InvalidCastException) { issues.Add(L.T("PH.Warn.PermUnsupported")); return issues; }

            var names = new Dictionary<string, KeyValuePair<int, EdmObjectType>>(StringComparer.OrdinalIgnoreCase);
            var pos = um.GetFirstUserGroupPosition();
            while (!pos.IsNull)
            {
                var g = um.GetNextUserGroup(pos);
                names[g.Name] = new KeyValuePair<int, EdmObjectType>(g.ID, EdmObjectType.EdmObject_UserGroup);
            }
            // Kullanıcılar tam adıyla (FullName) da aranabilsin diye tam ada göre sözlük.
            var usersByFullName = new Dictionary<string, KeyValuePair<int, EdmObjectType>>(StringComparer.OrdinalIgnoreCase);
            pos = um.GetFirstUserPosition();
            while (!pos.IsNull)
            {
                var u = um.GetNextUser(pos);
                var owner = new KeyValuePair<int, EdmObjectType>(u.ID, EdmObjectType.EdmObject_User);
                // Groups and users share one case-insensitive map, and users are added after
                // groups, so a user whose name matches a group replaces that group.
                names[u.Name] = owner;
                if (u is IEdmUser8 u8 && !string.IsNullOrWhiteSpace(u8.FullName))
                    usersByFullName[u8.FullName.Trim()] = owner;
            }

            // Oturum sahibi ve "Admin" kullanıcısı şablonla değiştirilmez.
            var protectedOwners = new HashSet<int>();
            protectedOwners.Add(um.GetLoggedInUser().ID);
            KeyValuePair<int, EdmObjectType> admin;
            // The name "Admin" is protected only when it resolves to a user, not to a group.
            if (names.TryGetValue("Admin", out admin) && admin.Value == EdmObjectType.EdmObject_User)
                protectedOwners.Add(admin.Key);

            var desired = new Dictionary<Tuple<int, EdmObjectType, int>, int>();
            foreach (var rule in preset.Rules)
            {
                var owner = ResolveOwner(rule.Owner, project);
                // An owner that resolves to empty, such as a {Manager} placeholder with no manager
                // set, skips the rule without any message.
                if (owner.Length == 0) continue;
                KeyValuePair<int, EdmObjectType> o;
                // Full names are consulted only when the text matches no login or group name.
                if (!names.TryGetValue(owner, out o) && !usersByFullName.TryGetValue(owner, out o))
                {
                    issues.Add(L.F("PH.Warn.OwnerMissing", owner));
                    continue;
                }
                var lvl = rule.LevelEnum;
                if (lvl == null) { issues.Add(L.F("PH.Warn.LevelUnknown", rule.Level)); continue; }
                // Rules for the logged-in user or the Admin user are dropped silently.
                if (o.Value == EdmObjectType.EdmObject_User && protectedOwners.Contains(o.Key)) continue;

                var rel = PhNaming.RelativePath(rule.Subfolder, project, null);
                // An empty relative path targets the project folder itself.
                var full = rel.Length == 0 ? project.FolderPath : Path.Combine(project.FolderPath, rel);
                var folder = PhVault.FolderFromPath(vault, full);
                if (folder == null) { issues.Add(L.F("PH.Warn.FolderMissing", full)); continue; }

                var key = Tuple.Create(o.Key, o.Value, folder.ID);
                int prev;
                // Rules for the same owner and folder are OR-combined; a View rule and a Work rule
                // for one group on one folder become a single entry of ViewRights | WorkRights.
                desired[key] = desired.TryGetValue(key, out prev) ? prev | Rights(lvl.Value) : Rights(lvl.Value);
            }
            // When no rule survives, no vault call is made.
            if (desired.Count == 0) return issues;

            var perms = desired.Select(kv => new EdmFolderPermission
            {
                mlOwnerID = kv.Key.Item1,
                meOwnerType = kv.Key.Item2,
                mlFolderID = kv.Key.Item3,
                mlEdmRightFlag = kv.Value
            }).ToArray();
            try
            {
                // Only COMException is turned into a message; any other exception reaches the
                // caller.
                um.SetFolderPermissions(perms);
            }
            catch (System.Runtime.InteropServices.COMException ex)
            {
                issues.Add(L.F("PH.Warn.PermFailed", PhText.Error(ex)));
            }
            return issues;
        }

        public static string ResolveOwner(string owner, PhProject p)
        {
            var o = (owner ?? "").Trim();
            // Placeholders match case-insensitively after trimming, and a null project or field
            // yields an empty string.
            if (string.Equals(o, "{Manager}", StringComparison.OrdinalIgnoreCase)) return (p?.Manager ?? "").Trim();
            if (string.Equals(o, "{Creator}", StringComparison.OrdinalIgnoreCase)) return (p?.CreatedBy ?? "").Trim();
            return o;
        }
    }
}
