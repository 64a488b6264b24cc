/*
 * Settings classes for the Vault Tools features, all grouped under VtSettings and stored as JSON.
 * Normalize replaces null sub-objects and lists with fresh defaults, as can happen after reading
 * partial JSON, and drops null column rules, so callers can dereference them without checks. Clone
 * round-trips through Json and then normalizes, so the copy shares no objects with the original.
 */
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Util;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>Toplu özellik aktarımı: değişkenler, konfigürasyon kipi, uzantılar, teslim açıklaması.</summary>
    public sealed class VtBulkSettings
    {
        /// <summary>
        /// Variable names give both the exported columns and their order after the path and
        /// configuration columns.
        /// </summary>
        public List<string> Variables { get; set; } = new List<string>();
        /// <summary>"File" (dosya düzeyi "@"), "Configs" (konfigürasyonlar) ya da "Both".</summary>
        public string ConfigMode { get; set; } = "File";
        /// <summary>
        /// Parsed by VtRules.Extensions; a blank value lets every extension through.
        /// </summary>
        public string Extensions { get; set; } = "";
        /// <summary>
        /// When set, files in subfolders of selected folders are included too.
        /// </summary>
        public bool IncludeSubfolders { get; set; } = true;
        /// <summary>
        /// Passed to VtPdm.WriteVariables with each file's changes.
        /// </summary>
        public string Comment { get; set; } = "";
    }

    public sealed class VtAdminSettings
    {
        public List<string> AllowedUsers { get; set; } = new List<string>();
        public List<string> AllowedGroups { get; set; } = new List<string>();
        /// <summary>Korunmuş (VtCrypto) kullanıcı adı ve parola; boş kullanıcı = kimlik bilgisi yok.</summary>
        public string User { get; set; } = "";
        public string Password { get; set; } = "";
        /// <summary>
        /// Default text with {User} and {Comment} placeholders.
        /// </summary>
        public string CommentTemplate { get; set; } = "{User}: {Comment}";
        public bool AllowUndoCheckOut { get; set; }
        public bool AuditToVault { get; set; } = true;
        public bool AuditToFile { get; set; }
    }

    public sealed class VtHealthSettings
    {
        public bool CheckedOut { get; set; } = true;
        public bool MissingReferences { get; set; } = true;
        public bool Duplicates { get; set; } = true;
        public bool EmptyFolders { get; set; } = true;
        public bool LocalCache { get; set; } = true;
        public bool MissingVariables { get; set; }
        public List<string> RequiredVariables { get; set; } = new List<string>();
        /// <summary>Boş liste tüm uzantılar demektir.</summary>
        public string ReferenceExtensions { get; set; } = "sldasm; slddrw";
        public string DuplicateExtensions { get; set; } = "sldprt; sldasm; slddrw";
        public string RequiredExtensions { get; set; } = "";
    }

    public sealed class VtUserReportSettings
    {
        public bool FolderPermissions { get; set; } = true;
        /// <summary>
        /// Default depth is 1.
        /// </summary>
        public int FolderDepth { get; set; } = 1;
        public bool OnlyExplicitPermissions { get; set; } = true;
        public bool StatePermissions { get; set; }
        public bool TransitionPermissions { get; set; }
    }

    /// <summary>Klasör deseni → sütun seti; ilk eşleşen etkin kural geçerlidir.</summary>
    public sealed class VtColumnRule
    {
        public bool Enabled { get; set; } = true;
        /// <summary>Kasa köküne göreli klasör deseni, ör. <c>\Projeler\*</c>.</summary>
        public string Pattern { get; set; } = "";
        /// <summary>
        /// When set, folders below a matching folder match too (see VtRules.Match).
        /// </summary>
        public bool IncludeSubfolders { get; set; } = true;
        public string ColumnSet { get; set; } = "";
    }

    public sealed class VtColumnSettings
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Order matters: VtRules.Match returns the first enabled rule that matches.
        /// </summary>
        public List<VtColumnRule> Rules { get; set; } = new List<VtColumnRule>();
    }

    public sealed class VtSettings
    {
        public VtBulkSettings Bulk { get; set; } = new VtBulkSettings();
        public VtAdminSettings Admin { get; set; } = new VtAdminSettings();
        public VtColumnSettings Columns { get; set; } = new VtColumnSettings();
        public VtHealthSettings Health { get; set; } = new VtHealthSettings();
        public VtUserReportSettings Users { get; set; } = new VtUserReportSettings();

        /// <summary>
        /// Returns this, so it can be chained after deserializing, as Clone does.
        /// </summary>
        public VtSettings Normalize()
        {
            Bulk = Bulk ?? new VtBulkSettings();
            Bulk.Variables = Bulk.Variables ?? new List<string>();
            Admin = Admin ?? new VtAdminSettings();
            Admin.AllowedUsers = Admin.AllowedUsers ?? new List<string>();
            Admin.AllowedGroups = Admin.AllowedGroups ?? new List<string>();
            Columns = Columns ?? new VtColumnSettings();
            // The Where/ToList step also builds a new list, leaving out null entries.
            Columns.Rules = (Columns.Rules ?? new List<VtColumnRule>()).Where(r => r != null).ToList();
            Health = Health ?? new VtHealthSettings();
            Health.RequiredVariables = Health.RequiredVariables ?? new List<string>();
            Users = Users ?? new VtUserReportSettings();
            return this;
        }

        public VtSettings Clone()
        {
            // Serializing and deserializing gives a deep copy; Normalize then fills any gaps.
            return Json.Deserialize<VtSettings>(Json.Serialize(this)).Normalize();
        }
    }
}
