/*
 * Plain settings classes for the numbering module: where counters are stored, which schemes, rules
 * and folder templates exist, and the options the naming engine reads. Every list and nested
 * object starts with a default, so a fresh instance can be used without null checks, although
 * values loaded from elsewhere can still replace them.
 */
namespace LorriTix.Modules.SerialForge
{
using System.Collections.Generic;

/// <summary>
/// إعداد الترقيم: المخازن والمخطّطات والقواعد وقوالب المجلّدات والخيارات.
/// </summary>
public sealed class SfSettings
{
    public const int CurrentVersion = 1;

    /// <summary>
    /// A new instance starts at 0, not at CurrentVersion.
    /// </summary>
    public int Version { get; set; }
    public SfStoreSettings Store { get; set; } = new SfStoreSettings();

    public List<SfFolderPattern> FolderPatterns { get; set; } = new List<SfFolderPattern>();
    public List<SfScheme> Schemes { get; set; } = new List<SfScheme>();
    public List<SfFolderTemplate> FolderTemplates { get; set; } = new List<SfFolderTemplate>();
    public List<SfRule> Rules { get; set; } = new List<SfRule>();
    public SfTriggers Triggers { get; set; } = new SfTriggers();
    public SfOptions Options { get; set; } = new SfOptions();
}

public sealed class SfStoreSettings
{
    public SfBackend Backend { get; set; }

    public string DictionaryName { get; set; } = "SofaLorriTix.SerialForge";
    public SfSqlSettings Sql { get; set; } = new SfSqlSettings();
}

public sealed class SfSqlSettings
{
    public string Server { get; set; } = "";
    public string Database { get; set; } = "";
    public string Schema { get; set; } = "sofa";
    public bool WindowsAuth { get; set; } = true;
    public string User { get; set; } = "";
    public string PasswordEnc { get; set; } = "";
    public bool UseMachinePassphrase { get; set; } = false;
    public bool Encrypt { get; set; } = false;
    public bool TrustServerCertificate { get; set; } = true;
    public int TimeoutSec { get; set; } = 15;
}

public sealed class SfScheme
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// With a counter the engine loops over allocated numbers; without one it renders the name
    /// once.
    /// </summary>
    public string Pattern { get; set; } = "";       // may contain {Counter}
    public SfAllocMode Mode { get; set; }
    public SfCounterSource Source { get; set; }

    public string CounterName { get; set; } = "";
    /// <summary>
    /// Rendered strictly for each plan to choose which sequence a number comes from; when seeding
    /// it is rendered from the values captured in names.
    /// </summary>
    public string CounterScope { get; set; } = "";
    public long Start { get; set; } = 1;
    public long Step { get; set; } = 1;
    public string PdmSerialName { get; set; } = "";
    public string Description { get; set; } = "";

    /// <summary>
    /// A blank CounterName falls back to Id, and " Parts " becomes "Parts"; seeding registers
    /// numbers under this name.
    /// </summary>
    public string EffectiveCounter => string.IsNullOrWhiteSpace(CounterName) ? Id : CounterName.Trim();
}

public sealed class SfVarAssign
{
    public string Variable { get; set; } = "";
    public string Template { get; set; } = "";
    public SfVarScope Scope { get; set; }
}

public sealed class SfRule
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>
    /// Disabled rules are passed over by FindRule.
    /// </summary>
    public bool Enabled { get; set; } = true;
    public bool MatchAll { get; set; } = true;
    public List<SfCondition> Conditions { get; set; } = new List<SfCondition>();

    /// <summary>
    /// Empty means the rule only writes variables and never takes a number.
    /// </summary>
    public string SchemeId { get; set; } = "";
    /// <summary>
    /// When false, the engine still allocates but turns off the rename and drawing handling.
    /// </summary>
    public bool RenameFile { get; set; } = true;
    public SfDrawingMode Drawings { get; set; }
    public List<SfVarAssign> Variables { get; set; } = new List<SfVarAssign>();

    /// <summary>إن طابق الاسم <see cref="SkipRegex"/>: تحديث المتغيّرات فقط بدل التخطّي.</summary>
    public bool UpdateVariablesIfNamed { get; set; } = false;
    /// <summary>
    /// A blank value is treated like "{FileName}".
    /// </summary>
    public string SkipSource { get; set; } = "{FileName}";
    /// <summary>
    /// Empty turns off the already-named check.
    /// </summary>
    public string SkipRegex { get; set; } = "";
    public SfCollision Collision { get; set; }
}

public sealed class SfOptions
{
    /// <summary>
    /// Parsed once when an engine is constructed.
    /// </summary>
    public string TypeCodes { get; set; } = "sldprt=P; sldasm=A; slddrw=D";
    public string CheckInComment { get; set; } = "SerialForge";
    public int LockRetries { get; set; } = 6;
    public int RetryDelayMs { get; set; } = 400;
    /// <summary>
    /// Read only by the engine's public Release; failures during planning release numbers
    /// regardless of this option.
    /// </summary>
    public bool ReleaseOnFailure { get; set; } = true;
    /// <summary>
    /// Values below 1 are treated as 1.
    /// </summary>
    public int MaxCollisionAttempts { get; set; } = 200;
    public bool GetLocalCopyBeforeRename { get; set; } = true;
    public bool ShowSummary { get; set; } = true;
}
}
