/*
 * Defines the AutoPublish settings tree and the objects used at run time. ApSettings holds general
 * options and a list of profiles, each with states, conditions, outputs, variable mappings, stamp
 * and merge options. Normalize replaces missing lists and objects and drops null entries, and
 * Clone copies through JSON and then normalizes. ApSource describes one source file: its name,
 * extension and document kind derive from LocalPath, variables are read through a supplied
 * callback, and Dispose runs a supplied release callback once. ApTokenContext resolves template
 * tokens from a source plus per-output values such as configuration, sheet, format and count, and
 * With gives shallow copies per configuration or sheet.
 */
using Sofa.Core;
using Sofa.Core.Localization;
using Sofa.Core.Text;
using Sofa.Core.Util;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorriTix.Modules.AutoPublish
{
    // =====================================================  Settings model ==

    // Özel işaret (damga). Satır başına bir yazı; renk / boyut / konum / sayfa.
    public sealed class ApStampItem
    {
        public bool Enabled { get; set; } = true;
        public string Text { get; set; } = "";
        // BottomRight | BottomLeft | TopRight | TopLeft | BottomCenter | TopCenter | Center
        public string Position { get; set; } = "BottomRight";
        public double OffsetX { get; set; } = 10;       // punto, kenardan içeri
        public double OffsetY { get; set; } = 8;
        public double FontSize { get; set; } = 9;
        public string Color { get; set; } = "#C00000";
        public bool Bold { get; set; }
        public double Opacity { get; set; } = 100;      // yüzde 0..100
        public double Rotation { get; set; }            // derece; 0 = yatay
        /// <summary>
        /// Defaults to every page; the text is not checked here.
        /// </summary>
        public string Pages { get; set; } = "All";
    }

    public sealed class ApStamp
    {
        /// <summary>
        /// Off by default, unlike ApStampItem.Enabled, which defaults to true.
        /// </summary>
        public bool Enabled { get; set; }
        public List<ApStampItem> Items { get; set; } = new List<ApStampItem>();

        // Orta çapraz filigran yazısı. Boş = yok.
        public string WatermarkText { get; set; } = "";
        public double WatermarkFontSize { get; set; } = 72;
        public double WatermarkOpacity { get; set; } = 15;   // yüzde 0..100
        public double WatermarkAngle { get; set; } = -35;
        public string WatermarkColor { get; set; } = "#FF0000";

        // Eklenen metnin fontu.
        public string FontName { get; set; } = "Arial";
    }

    // Birleştirilmiş PDF çıktısı.
    public sealed class ApMerge
    {
        public bool Enabled { get; set; }
        /// <summary>
        /// Written as a token template; {Count} is resolved from ApTokenContext.Count.
        /// </summary>
        public string NameTemplate { get; set; } = "{Date:yyyyMMdd-HHmm}_{FileName}_{Count}";
        /// <summary>
        /// As a folder template, this relative form points to a PDF folder beside the source
        /// folder.
        /// </summary>
        public string TargetFolder { get; set; } = @"..\PDF";
        public string BookmarkTemplate { get; set; } = "{FileName}";
        public bool LinkToSources { get; set; } = true;
        // "Selection" = profildeki kaynak sırası; "Bom" = montaj ağacı sırası.
        public string Order { get; set; } = "Selection";
    }

    public sealed class ApProfile
    {
        public string Name { get; set; } = "";
        public bool Enabled { get; set; } = true;
        /// <summary>
        /// Defaults to true, as does RunInTask, so a new profile can run both ways unless turned
        /// off.
        /// </summary>
        public bool RunOnMenu { get; set; } = true;
        public bool RunInTask { get; set; } = true;

        public List<string> States { get; set; } = new List<string>();
        public string Match { get; set; } = "All";           // "All" | "Any"
        public List<ApCondition> Conditions { get; set; } = new List<ApCondition>();

        public List<ApOutput> Outputs { get; set; } = new List<ApOutput>();
        public List<ApVarMap> Variables { get; set; } = new List<ApVarMap>();

        public bool LinkToSource { get; set; } = true;
        /// <summary>
        /// {Version} and {Rev} resolve from the source's Version and Revision.
        /// </summary>
        public string CommentTemplate { get; set; } = "AutoPublish: {FullName} v{Version} {Rev}";
        public bool RunOnTransition { get; set; }
        public bool OnlyIfChanged { get; set; }

        public ApStamp Stamp { get; set; } = new ApStamp();
        public ApMerge Merge { get; set; } = new ApMerge();
    }

    public sealed class ApGeneral
    {
        public string SwProgId { get; set; } = "";
        public bool AllowInProcessTransition { get; set; }
        /// <summary>
        /// Defaults to 40.
        /// </summary>
        public int RestartAfterDocs { get; set; } = 40;
        public bool ReferencesLatest { get; set; } = true;
        public bool SkipLockedSources { get; set; } = true;
        public bool KeepTempFiles { get; set; }
        /// <summary>
        /// The default holds two configuration names separated by "|".
        /// </summary>
        public string ExcludeConfigPattern { get; set; } = @"SM-FLAT-PATTERN|SM-DÜZ-ÇOĞALTMA";
        public string LogFolder { get; set; } = "";
        // Task menüsünde görünen ad.
        public string TaskMenuText { get; set; } = "";
    }

    public sealed class ApSettings
    {
        public const string SettingsName = "AutoPublish";

        /// <summary>
        /// Defaults to 1.
        /// </summary>
        public int Version { get; set; } = 1;
        public ApGeneral General { get; set; } = new ApGeneral();
        public List<ApProfile> Profiles { get; set; } = new List<ApProfile>();

        public ApSettings Normalize()
        {
            // Deserialized settings can carry nulls here, so every list and child object is
            // replaced or filtered before use.
            General = General ?? new ApGeneral();
            // Null profiles are removed before the loop, so names given below count only real
            // profiles.
            Profiles = (Profiles ?? new List<ApProfile>()).Where(p => p != null).ToList();
            foreach (var profile in Profiles)
            {
                profile.Conditions = (profile.Conditions ?? new List<ApCondition>()).Where(c => c != null).ToList();
                profile.Outputs = (profile.Outputs ?? new List<ApOutput>()).Where(o => o != null).ToList();
                profile.Variables = (profile.Variables ?? new List<ApVarMap>()).Where(v => v != null).ToList();
                profile.States = profile.States ?? new List<string>();
                profile.Stamp = profile.Stamp ?? new ApStamp();
                // Stamp is replaced first so that its Items can be filtered safely.
                profile.Stamp.Items = (profile.Stamp.Items ?? new List<ApStampItem>()).Where(i => i != null).ToList();
                profile.Merge = profile.Merge ?? new ApMerge();
                // A blank name takes its 1-based position, e.g. the third profile becomes "Profile
                // 3"; IndexOf finds the profile by reference, as ApProfile does not override
                // Equals.
                if (string.IsNullOrWhiteSpace(profile.Name))
                    profile.Name = "Profile " + (Profiles.IndexOf(profile) + 1);
            }
            // Returns the same instance so calls can be chained, as Clone does.
            return this;
        }

        public ApProfile Find(string name)
        {
            // Case-insensitive; with duplicate names the first wins, and null comes back when none
            // matches.
            return Profiles.FirstOrDefault(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        public ApSettings Clone()
        {
            // A JSON round trip gives a deep copy, so edits to the clone leave this instance
            // untouched; Normalize repairs anything the round trip left null.
            return Json.Deserialize<ApSettings>(Json.Serialize(this)).Normalize();
        }

        // Başlangıç örneği: PDF + DXF + STEP.
        public static ApSettings Starter()
        {
            // Profile, state and variable names are chosen by the UI language.
            var tr = L.IsTurkish;
            var settings = new ApSettings();
            var profile = new ApProfile
            {
                Name = tr ? "Standart çıktılar" : "Standard outputs",
                States = new List<string> { tr ? "Onaylandı" : "Approved" },
                Outputs = new List<ApOutput>
                {
                    new ApOutput { Format = "PDF", NameTemplate = "{FileName}", TargetFolder = @"..\PDF" },
                    new ApOutput { Format = "DXF", NameTemplate = "{FileName}", TargetFolder = @"..\DXF",
                        Enabled = false, Stamp = false, Merge = false },
                    new ApOutput { Format = "FLATDXF", NameTemplate = "{FileName}_{Config}", TargetFolder = @"..\DXF",
                        Configs = "All", Stamp = false, Merge = false },
                    new ApOutput { Format = "STEP", NameTemplate = "{FileName}", TargetFolder = @"..\STEP",
                        Stamp = false, Merge = false },
                },
                Variables = new List<ApVarMap>
                {
                    new ApVarMap { Target = tr ? "Açıklama" : "Description",
                        Template = tr ? "{Var:Açıklama}" : "{Var:Description}" },
                },
                Stamp = new ApStamp
                {
                    Enabled = true,
                    Items = new List<ApStampItem>
                    {
                        new ApStampItem { Text = "{State} · {Date:dd.MM.yyyy} · {User}", Position = "BottomRight" },
                    },
                },
            };
            // Added after the initializer, into the Conditions list that the ApProfile constructor
            // already created.
            profile.Conditions.Add(new ApCondition { Field = "Extension", Op = "In", Value = "slddrw;sldprt;sldasm" });
            settings.Profiles.Add(profile);
            return settings;
        }
    }

    // =====================================================  Runtime model ===

    // Yayınlanacak kaynak dosya; Dispose'da Release çağrılır.
    public sealed class ApSource : IDisposable
    {
        public int FileId { get; set; }
        public int FolderId { get; set; }
        public string LocalPath { get; set; } = "";
        public string FolderPath { get; set; } = "";
        public string State { get; set; } = "";
        public string Revision { get; set; } = "";
        public int Version { get; set; }
        public List<string> Configurations { get; set; } = new List<string>();
        /// <summary>
        /// Stays null when no lock holder is set.
        /// </summary>
        public string LockedBy { get; set; }

        /// <summary>
        /// Called with a variable name and a configuration name, where "@" stands for the
        /// file-level scope.
        /// </summary>
        public Func<string, string, string> ReadVar { get; set; }
        public Action Release { get; set; }

        /// <summary>
        /// FileName, BaseName and Extension all treat a null LocalPath as "".
        /// </summary>
        public string FileName { get { return Path.GetFileName(LocalPath ?? ""); } }
        public string BaseName { get { return Path.GetFileNameWithoutExtension(LocalPath ?? ""); } }
        /// <summary>
        /// Lowercased with its dot, e.g. "A.SLDPRT" gives ".sldprt", so the Kind switch matches
        /// regardless of case.
        /// </summary>
        public string Extension { get { return (Path.GetExtension(LocalPath ?? "") ?? "").ToLowerInvariant(); } }
        public ApDocKind Kind
        {
            get
            {
                switch (Extension)
                {
                    case ".sldprt": return ApDocKind.Part;
                    case ".sldasm": return ApDocKind.Assembly;
                    case ".slddrw": return ApDocKind.Drawing;
                    default: return ApDocKind.Other;
                }
            }
        }

        public string Var(string name, string config = null)
        {
            // Returns null when there is no reader or no name.
            if (ReadVar == null || string.IsNullOrEmpty(name)) return null;
            string value = null;
            // Tries the configuration first and then "@": for example, Var("Description",
            // "Default") reads ("Description", "Default") and, only if that is empty,
            // ("Description", "@").
            if (!string.IsNullOrEmpty(config) && config != "@")
                value = ReadVar(name, config);
            if (string.IsNullOrEmpty(value))
                value = ReadVar(name, "@");
            return value;
        }

        public void Dispose()
        {
            // Exceptions from Release are swallowed, and the callback is cleared so a second
            // Dispose does nothing.
            try { if (Release != null) Release(); } catch { }
            Release = null;
        }

        public override string ToString() { return FileName; }
    }

    // Ad ve hedef klasör için token bağlamı.
    public sealed class ApTokenContext
    {
        public ApSource Source { get; set; }
        public string Config { get; set; }
        public string Sheet { get; set; }
        public int SheetNo { get; set; }
        public string Format { get; set; }
        public string Profile { get; set; }
        public int Count { get; set; }
        public string VaultRoot { get; set; }
        public string UserName { get; set; }
        /// <summary>
        /// Looked up case-insensitively by Resolve for any token name it does not know.
        /// </summary>
        public Dictionary<string, string> Extra { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public string Resolve(string name, string arg)
        {
            var src = Source;
            // Names match case-insensitively; filename, fullname, var and prop give null without a
            // source, while most other tokens give "".
            switch ((name ?? "").ToLowerInvariant())
            {
                case "filename": return src == null ? null : src.BaseName;
                case "fullname": return src == null ? null : src.FileName;
                // Gives the extension without its dot, e.g. "sldprt".
                case "ext": return ((src == null ? null : src.Extension) ?? "").TrimStart('.');
                case "config": return Config ?? "";
                case "sheet": return Sheet ?? "";
                // A SheetNo of 0 or below renders as "".
                case "sheetno": return SheetNo > 0 ? SheetNo.ToString(CultureInfo.InvariantCulture) : "";
                case "version": return src == null ? "" : src.Version.ToString(CultureInfo.InvariantCulture);
                // Only the last folder name, e.g. "X:\Vault\Proj\" gives "Proj".
                case "folder": return src == null ? "" : Path.GetFileName((src.FolderPath ?? "").TrimEnd('\\', '/'));
                case "folderpath": return RelativeToRoot(src == null ? null : src.FolderPath, VaultRoot);
                case "rev": return src == null ? "" : (src.Revision ?? "");
                case "state": return src == null ? "" : (src.State ?? "");
                case "format": return Format ?? "";
                case "profile": return Profile ?? "";
                case "count": return Count.ToString(CultureInfo.InvariantCulture);
                case "var":
                case "prop":
                    // arg is the variable name; the context's Config is tried first, then "@".
                    return src == null ? null : src.Var(arg, Config);
                // Internal name that Render substitutes for {User}.
                case "__user": return UserName ?? "";
                default:
                    string extra;
                    // Unknown names fall through to Extra and give null if absent.
                    return Extra.TryGetValue(name ?? "", out extra) ? extra : null;
            }
        }

        public string Render(string template)
        {
            if (string.IsNullOrEmpty(template)) return "";
            // {User} → {__user}
            string t = template;
            // Only rewritten when a user name is set; otherwise {User} resolves through Extra.
            if (!string.IsNullOrEmpty(UserName))
                t = Regex.Replace(t, @"\{User(?=[}|])", "{__user", RegexOptions.IgnoreCase);
            return TokenTemplate.Render(t, Resolve);
        }

        public ApTokenContext With(string config = null, string sheet = null, int sheetNo = 0)
        {
            // The copy is shallow: Source and the Extra dictionary are shared with the original,
            // so an Extra entry added through one is seen by both.
            var copy = (ApTokenContext)MemberwiseClone();
            if (config != null) copy.Config = config;
            // Passing a sheet also resets SheetNo, to 0 when no number is given; a null config or
            // sheet keeps the current value.
            if (sheet != null) { copy.Sheet = sheet; copy.SheetNo = sheetNo; }
            return copy;
        }

        internal static string RelativeToRoot(string path, string root)
        {
            string p = (path ?? "").TrimEnd('\\', '/');
            string r = (root ?? "").TrimEnd('\\', '/');
            // Example: path "X:\Vault\Proj\CAD" with root "X:\Vault\" gives "\Proj\CAD".
            if (r.Length > 0 && p.StartsWith(r, StringComparison.OrdinalIgnoreCase))
                p = p.Substring(r.Length);
            // An empty remainder, as when the path equals the root, gives "\".
            return p.Length > 0 ? (p.StartsWith("\\") ? p : "\\" + p) : "\\";
        }
    }

    /// <summary>
    /// Thrown by ApNaming when a target folder cannot be resolved or falls outside the vault.
    /// </summary>
    public sealed class ApException : Exception
    {
        public ApException(string message) : base(message) { }
    }
}
