using System;
using System.Collections.Generic;
using System.Linq;
using Sofa.Core.Settings;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// ProjectHub'ın kasa geneli ayarı; kasa sözlüğünde "ProjectHub" adıyla JSON olarak durur.
    /// Seçimler (kaynak, eşleştirme, rol) enum adı olarak saklanır.
    /// </summary>
    internal sealed class PhSettings
    {
        public const string StoreName = "ProjectHub";

        public List<string> ProjectRoots { get; set; } = new List<string>();
        public bool RootChildrenAreProjects { get; set; }
        public bool RestrictCreateToRoots { get; set; }
        public string FolderNameTemplate { get; set; } = "{Code} {Name}";
        public string CodeTemplate { get; set; } = "";
        public List<string> SubFolders { get; set; } = new List<string>();
        public string ProjectSource { get; set; } = nameof(PhProjectSource.Auto);
        public string DashboardExePath { get; set; } = "";

        public List<PhCardField> CardFields { get; set; } = new List<PhCardField>();
        public List<PhPermissionPreset> PermissionPresets { get; set; } = new List<PhPermissionPreset>();
        public string DefaultPreset { get; set; } = "";
        public List<PhRoleAssignment> Roles { get; set; } = new List<PhRoleAssignment>();
        public string DefaultRole { get; set; } = nameof(PhRole.Viewer);
        public bool VaultAdminsAreAdmins { get; set; } = true;

        public List<PhOutputFormat> OutputFormats { get; set; } = new List<PhOutputFormat>();
        public string OutputMatch { get; set; } = nameof(PhOutputMatch.ReferenceThenName);
        public int StaleToleranceSeconds { get; set; } = 60;
        public bool LinkOutputsToSource { get; set; } = true;
        public List<string> CopyVariablesToOutput { get; set; } = new List<string>();
        /// <summary>Tokens: {Source} {Version} {Revision} {Format} and the card keys.</summary>
        public string OutputCheckInComment { get; set; } = "{Format}: {Source} v{Version}";
        public string SolidWorksProgId { get; set; } = "";

        public List<PhBomColumn> BomColumns { get; set; } = new List<PhBomColumn>();
        public List<string> ConfigFallbacks { get; set; } = new List<string> { "@", "" };

        public List<PhNewFileTemplate> NewFileTemplates { get; set; } = new List<PhNewFileTemplate>();
        public string CheckInComment { get; set; } = "";

        public PhSqlSettings Sql { get; set; } = new PhSqlSettings();

        /// <summary>SQL is used when it is enabled and the source is not set to the vault alone.</summary>
        public bool UseSql
        {
            get { return Sql != null && Sql.Enabled && !string.Equals(ProjectSource, nameof(PhProjectSource.Vault), StringComparison.OrdinalIgnoreCase); }
        }

        public IEnumerable<PhOutputFormat> ActiveFormats
        {
            get { return OutputFormats.Where(f => f.Enabled && !string.IsNullOrWhiteSpace(f.Name)); }
        }

        public PhCardField Field(string key)
        {
            return CardFields.FirstOrDefault(f => string.Equals((f.Key ?? "").Trim(), key, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>The card variable mapped to a key; null when none is.</summary>
        public string VariableFor(string key)
        {
            var f = Field(key);
            return f == null || string.IsNullOrWhiteSpace(f.Variable) ? null : f.Variable.Trim();
        }

        public PhPermissionPreset Preset(string name)
        {
            return PermissionPresets.FirstOrDefault(p => string.Equals((p.Name ?? "").Trim(), (name ?? "").Trim(), StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Derin kopya (SQL ayarı dahil), JSON üzerinden.</summary>
        public PhSettings Clone()
        {
            return Normalize(Sofa.Core.Util.Json.Deserialize<PhSettings>(Sofa.Core.Util.Json.Serialize(this)));
        }

        /// <summary>Başlangıç şablonu: kökler, alt klasörler, kart alanları, erişim, çıktılar.</summary>
        public void ApplyStarterTemplate()
        {
            ProjectRoots = new List<string> { "Projects" };
            FolderNameTemplate = "{Code} {Name}";
            CodeTemplate = "P-{Date:yy}{N:3}";
            SubFolders = new List<string> { "CAD", "Drawings", "Documents", "Outputs\\PDF", "Outputs\\DXF", "Outputs\\STEP" };
            CardFields = new List<PhCardField>
            {
                new PhCardField { Key = "Code", Variable = "Project Number", Label = "Code", Kind = "Text", Required = true, ShowInList = true },
                new PhCardField { Key = "Name", Variable = "Project Name", Label = "Name", Kind = "Text", Required = true, ShowInList = true },
                new PhCardField { Key = "Customer", Variable = "Customer", Label = "Customer", Kind = "Text", ShowInList = true },
                new PhCardField { Key = "Manager", Variable = "Project Manager", Label = "Manager", Kind = "User" },
                new PhCardField { Key = "StartDate", Variable = "Start Date", Label = "Start", Kind = "Date" },
                new PhCardField { Key = "DueDate", Variable = "Due Date", Label = "Due", Kind = "Date" },
                new PhCardField { Key = "Status", Variable = "Project Status", Label = "Status", Kind = "List",
                                  Values = new List<string> { "Active", "On hold", "Closed" } },
            };
            PermissionPresets = new List<PhPermissionPreset>
            {
                new PhPermissionPreset
                {
                    Name = "Standard",
                    Rules = new List<PhPermissionRule>
                    {
                        new PhPermissionRule { Subfolder = "", Owner = "{Manager}", Level = "Admin" },
                        new PhPermissionRule { Subfolder = "", Owner = "{Creator}", Level = "Work" },
                    }
                }
            };
            DefaultPreset = "Standard";
            DefaultRole = nameof(PhRole.Viewer);
            VaultAdminsAreAdmins = true;
            OutputFormats = new List<PhOutputFormat>
            {
                new PhOutputFormat { Enabled = true, Name = "PDF", Extension = ".pdf", SourceExtensions = new List<string> { ".slddrw" }, Subfolder = "Outputs\\PDF" },
                new PhOutputFormat { Enabled = true, Name = "DXF", Extension = ".dxf", AlternateExtensions = new List<string> { ".dwg" },
                                     SourceExtensions = new List<string> { ".slddrw" }, Subfolder = "Outputs\\DXF" },
                new PhOutputFormat { Enabled = true, Name = "STEP", Extension = ".step", AlternateExtensions = new List<string> { ".stp" },
                                     SourceExtensions = new List<string> { ".sldprt", ".sldasm" }, Subfolder = "Outputs\\STEP" },
            };
            OutputMatch = nameof(PhOutputMatch.ReferenceThenName);
            LinkOutputsToSource = true;
            BomColumns = new List<PhBomColumn>
            {
                new PhBomColumn { Variable = "Description", Label = "Description" },
                new PhBomColumn { Variable = "Material", Label = "Material" },
            };
            ConfigFallbacks = new List<string> { "@", "" };
        }

        public void Save(ISettingsBackend backend)
        {
            SettingsStore.Save(backend, StoreName, this);
        }

        public static PhSettings Load(ISettingsBackend backend)
        {
            return Normalize(SettingsStore.Load<PhSettings>(backend, StoreName));
        }

        /// <summary>Boş listeleri ve eksik değerleri doldurur; aynı nesneyi döndürür.</summary>
        public static PhSettings Normalize(PhSettings s)
        {
            s = s ?? new PhSettings();
            s.ProjectRoots = s.ProjectRoots ?? new List<string>();
            s.SubFolders = s.SubFolders ?? new List<string>();
            s.CardFields = (s.CardFields ?? new List<PhCardField>()).Where(f => f != null).ToList();
            foreach (var f in s.CardFields) f.Values = f.Values ?? new List<string>();
            s.PermissionPresets = (s.PermissionPresets ?? new List<PhPermissionPreset>()).Where(p => p != null).ToList();
            foreach (var p in s.PermissionPresets) p.Rules = (p.Rules ?? new List<PhPermissionRule>()).Where(r => r != null).ToList();
            s.Roles = (s.Roles ?? new List<PhRoleAssignment>()).Where(r => r != null).ToList();
            s.OutputFormats = (s.OutputFormats ?? new List<PhOutputFormat>()).Where(f => f != null).ToList();
            foreach (var f in s.OutputFormats)
            {
                f.Extension = PhOutputRules.NormalizeExt(f.Extension);
                f.AlternateExtensions = (f.AlternateExtensions ?? new List<string>()).Select(PhOutputRules.NormalizeExt).Where(x => x.Length > 0).ToList();
                f.SourceExtensions = (f.SourceExtensions ?? new List<string>()).Select(PhOutputRules.NormalizeExt).Where(x => x.Length > 0).ToList();
            }
            s.CopyVariablesToOutput = s.CopyVariablesToOutput ?? new List<string>();
            s.BomColumns = (s.BomColumns ?? new List<PhBomColumn>()).Where(c => c != null).ToList();
            s.ConfigFallbacks = s.ConfigFallbacks == null || s.ConfigFallbacks.Count == 0 ? new List<string> { "@", "" } : s.ConfigFallbacks;
            s.NewFileTemplates = s.NewFileTemplates ?? new List<PhNewFileTemplate>();
            s.FolderNameTemplate = s.FolderNameTemplate ?? "";
            s.CodeTemplate = s.CodeTemplate ?? "";
            s.DashboardExePath = s.DashboardExePath ?? "";
            s.OutputCheckInComment = s.OutputCheckInComment ?? "";
            s.CheckInComment = s.CheckInComment ?? "";
            s.SolidWorksProgId = s.SolidWorksProgId ?? "";
            s.ProjectSource = string.IsNullOrWhiteSpace(s.ProjectSource) ? nameof(PhProjectSource.Auto) : s.ProjectSource;
            s.OutputMatch = string.IsNullOrWhiteSpace(s.OutputMatch) ? nameof(PhOutputMatch.ReferenceThenName) : s.OutputMatch;
            s.DefaultRole = s.DefaultRole ?? nameof(PhRole.None);
            if (s.StaleToleranceSeconds < 0) s.StaleToleranceSeconds = 60;
            s.Sql = s.Sql ?? new PhSqlSettings();
            if (s.Sql.ConnectTimeout <= 0) s.Sql.ConnectTimeout = 10;
            s.Sql.PasswordProtected = s.Sql.PasswordProtected ?? "";
            return s;
        }
    }

    /// <summary>ProjectHub SQL Server bağlantısı; parola mühürlü saklanır (PhSecret).</summary>
    internal sealed class PhSqlSettings
    {
        public bool Enabled { get; set; }
        public string Server { get; set; } = "";
        public string Database { get; set; } = "ProjectHub";
        public bool IntegratedSecurity { get; set; } = true;
        public string User { get; set; } = "";
        public string PasswordProtected { get; set; } = "";
        public bool UsesPassphrase { get; set; }
        public bool RegisterOnCreate { get; set; } = true;
        public bool SaveScans { get; set; }
        public int ConnectTimeout { get; set; } = 10;

        public bool IsConfigured { get { return !string.IsNullOrWhiteSpace(Server) && !string.IsNullOrWhiteSpace(Database); } }
    }

    /// <summary>Proje kartında bir alan: anahtar, kasa değişkeni ve düzenleyici türü.</summary>
    internal sealed class PhCardField
    {
        public string Key { get; set; }
        public string Variable { get; set; }
        public string Label { get; set; }
        public string Kind { get; set; } = nameof(PhFieldKind.Text);
        public bool Required { get; set; }
        public bool ShowInList { get; set; }
        public List<string> Values { get; set; } = new List<string>();

        public PhFieldKind KindEnum
        {
            get { PhFieldKind k; return Enum.TryParse(Kind, true, out k) ? k : PhFieldKind.Text; }
        }

        public string Display { get { return string.IsNullOrWhiteSpace(Label) ? Key : Label; } }
    }

    internal sealed class PhPermissionPreset
    {
        public string Name { get; set; }
        public List<PhPermissionRule> Rules { get; set; } = new List<PhPermissionRule>();

        public override string ToString() { return Name; }
    }

    /// <summary>Alt klasör şablonu, sahibi (kullanıcı, grup, {Manager}, {Creator}) ve düzeyi.</summary>
    internal sealed class PhPermissionRule
    {
        public string Subfolder { get; set; } = "";
        public string Owner { get; set; }
        public string Level { get; set; } = nameof(PhPermissionLevel.View);

        /// <summary>Null for a level name that is not known.</summary>
        public PhPermissionLevel? LevelEnum
        {
            get { PhPermissionLevel l; return Enum.TryParse((Level ?? "").Trim(), true, out l) && Enum.IsDefined(typeof(PhPermissionLevel), l) ? l : (PhPermissionLevel?)null; }
        }
    }

    internal sealed class PhRoleAssignment
    {
        public string Owner { get; set; }
        public bool IsGroup { get; set; }
        public string Role { get; set; } = nameof(PhRole.Designer);
    }

    /// <summary>Bir çıktı biçimi: uzantısı, kabul edilen diğer uzantılar, kaynak uzantıları ve alt klasörü.</summary>
    internal sealed class PhOutputFormat
    {
        public bool Enabled { get; set; } = true;
        public string Name { get; set; }
        public string Extension { get; set; }
        public List<string> AlternateExtensions { get; set; } = new List<string>();
        public List<string> SourceExtensions { get; set; } = new List<string>();
        /// <summary>Under the project folder (a template); blank puts the output beside its source.</summary>
        public string Subfolder { get; set; } = "";
    }

    internal sealed class PhBomColumn
    {
        public string Variable { get; set; }
        public string Label { get; set; }

        public string Display { get { return string.IsNullOrWhiteSpace(Label) ? Variable : Label; } }
    }

    internal sealed class PhNewFileTemplate
    {
        public string Name { get; set; }
        public string Kind { get; set; }
        public string TemplatePath { get; set; }
        public string TargetSubfolder { get; set; }
        public string NameTemplate { get; set; }
        public string DescriptionProperty { get; set; }
        public bool AddToVault { get; set; }
    }
}
