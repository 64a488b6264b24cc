using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Sofa.Core.Localization;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Bir proje: klasör kartının değerleri (alan anahtarına göre) ve SQL kaydının kimliği.
    /// Code, Name, Customer, Manager ve StartDate kart değerlerinin görünümleridir.
    /// </summary>
    internal sealed class PhProject
    {
        /// <summary>Card values keyed by PhCardField.Key, ignoring case.</summary>
        public Dictionary<string, string> Values { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>SQL row id; 0 or less means the project is not registered.</summary>
        public int Id { get; set; }
        public string VaultName { get; set; }
        public int FolderId { get; set; }
        public string FolderPath { get; set; }
        public string CreatedBy { get; set; }
        public DateTime? CreatedAt { get; set; }
        public DateTime? LastScanAt { get; set; }
        public int MainAssemblyFileId { get; set; }
        public string MainAssemblyPath { get; set; }

        public string Code { get { return Get("Code"); } set { Set("Code", value); } }
        public string Name { get { return Get("Name"); } set { Set("Name", value); } }
        public string Customer { get { return Get("Customer"); } set { Set("Customer", value); } }
        public string Manager { get { return Get("Manager"); } set { Set("Manager", value); } }

        /// <summary>Stored on the card in the PhDates format.</summary>
        public DateTime? StartDate { get { return PhDates.Parse(Get("StartDate")); } set { Set("StartDate", PhDates.Format(value)); } }

        /// <summary>Code and name; the folder name when both are blank.</summary>
        public string DisplayName
        {
            get
            {
                var text = ((Code ?? "").Trim() + " " + (Name ?? "").Trim()).Trim();
                return text.Length > 0 ? text : PhVault.LeafName(FolderPath);
            }
        }

        /// <summary>Kart değeri; yoksa boş metin.</summary>
        public string Get(string key)
        {
            string v;
            return key != null && Values.TryGetValue(key, out v) ? v ?? "" : "";
        }

        public void Set(string key, string value)
        {
            if (string.IsNullOrWhiteSpace(key)) return;
            Values[key.Trim()] = value ?? "";
        }

        /// <summary>A blank filter lets every project through; otherwise any value may contain it, ignoring case.</summary>
        public bool Matches(string filter)
        {
            if (string.IsNullOrWhiteSpace(filter)) return true;
            var f = filter.Trim();
            return new[] { DisplayName, FolderPath }.Concat(Values.Values)
                .Any(v => v != null && v.IndexOf(f, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        public PhProject Clone()
        {
            var p = (PhProject)MemberwiseClone();
            p.Values = new Dictionary<string, string>(Values, StringComparer.OrdinalIgnoreCase);
            return p;
        }

        /// <summary>
        /// Kart verisini kayda taşır; kaydın Id ve son tarama zamanı korunur. Dönüş: değişti mi?
        /// </summary>
        public static bool Merge(PhProject target, PhProject card)
        {
            bool changed = target.FolderId != card.FolderId || target.FolderPath != card.FolderPath
                           || target.MainAssemblyFileId != card.MainAssemblyFileId || target.MainAssemblyPath != card.MainAssemblyPath;
            foreach (var kv in card.Values)
            {
                if (target.Get(kv.Key) == (kv.Value ?? "")) continue;
                target.Set(kv.Key, kv.Value);
                changed = true;
            }
            target.VaultName = card.VaultName ?? target.VaultName;
            target.FolderId = card.FolderId;
            target.FolderPath = card.FolderPath;
            target.MainAssemblyFileId = card.MainAssemblyFileId;
            target.MainAssemblyPath = card.MainAssemblyPath;
            return changed;
        }
    }

    /// <summary>Kasadaki bir klasör ya da dosya (seçim listeleri için).</summary>
    internal sealed class PhVaultItem
    {
        public int Id { get; set; }
        public int FolderId { get; set; }
        public string Path { get; set; }
        public bool IsFolder { get; set; }

        public override string ToString() { return Path ?? ""; }
    }

    /// <summary>Bu makinedeki bir kasa görünümü.</summary>
    internal sealed class PhVaultView
    {
        public string Name { get; set; }
        public string Path { get; set; }

        public override string ToString() { return Name + (string.IsNullOrEmpty(Path) ? "" : "  ·  " + Path); }
    }

    /// <summary>Kullanıcının ProjectHub rolünden çıkan yetkiler.</summary>
    internal sealed class PhAccess
    {
        public bool CanView { get; set; }
        public bool CanGenerate { get; set; }
        public bool CanManage { get; set; }
        public bool IsAdmin { get; set; }
        public string RoleText { get; set; }
        public string SourceText { get; set; }

        /// <summary>View from Viewer, Generate from Designer, Manage from ProjectManager, admin at Admin.</summary>
        public static PhAccess For(PhRole role, PhRoleSource source, string owner)
        {
            return new PhAccess
            {
                CanView = role >= PhRole.Viewer,
                CanGenerate = role >= PhRole.Designer,
                CanManage = role >= PhRole.ProjectManager,
                IsAdmin = role == PhRole.Admin,
                RoleText = L.T("PH.Role." + role),
                SourceText = L.F("PH.Access.Source." + source, owner ?? "")
            };
        }
    }

    /// <summary>Ayar penceresinin kasadan aldıkları.</summary>
    internal sealed class PhSettingsEnv
    {
        public string VaultName { get; set; }
        public IList<string> Users { get; set; }
        public IList<string> Groups { get; set; }
        public Func<PhSettings, List<string>> MissingVariables { get; set; }
    }

    /// <summary>Açılır listelerde bir seçenek: Value saklanan ad, Text gösterilen metin.</summary>
    internal sealed class PhOption
    {
        public string Value { get; set; }
        public string Text { get; set; }

        public override string ToString() { return Text; }

        /// <summary>One option per enum member (or per member of <paramref name="only"/>), text from keyPrefix + name.</summary>
        public static List<PhOption> Of<TEnum>(string keyPrefix, IEnumerable<TEnum> only) where TEnum : struct
        {
            var members = only ?? Enum.GetValues(typeof(TEnum)).Cast<TEnum>();
            return members.Select(m => new PhOption { Value = m.ToString(), Text = L.T(keyPrefix + m) }).ToList();
        }
    }
}
