using System.Collections.Generic;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// A folder-name pattern: a matching folder binds its whole name under <see cref="Name"/> and
    /// each named group under its own name.
    /// </summary>
    public sealed class SfFolderPattern
    {
        public string Name { get; set; } = "";
        public string Regex { get; set; } = "";
        public bool Enabled { get; set; } = true;
    }

    /// <summary>
    /// A menu that creates a numbered folder with its subfolders and folder-card variables.
    /// </summary>
    public sealed class SfFolderTemplate
    {
        public string Id { get; set; } = "";
        /// <summary>A '\' makes nested submenus.</summary>
        public string MenuTitle { get; set; } = "";
        public string SchemeId { get; set; } = "";
        /// <summary>One subfolder template per line.</summary>
        public string SubFolders { get; set; } = "";
        /// <summary>Blank allows any parent.</summary>
        public string ParentNameRegex { get; set; } = "";
        /// <summary>Matched against the parent's vault-relative path; blank allows any.</summary>
        public string ParentPathRegex { get; set; } = "";
        /// <summary>Names asked for before creating, separated by ';', ',' or newline.</summary>
        public string InputFields { get; set; } = "";
        public bool Confirm { get; set; } = true;
        public bool Enabled { get; set; } = true;
        public List<string> Users { get; set; } = new List<string>();
        public List<string> Groups { get; set; } = new List<string>();
        public List<SfVarAssign> FolderVariables { get; set; } = new List<SfVarAssign>();
    }

    /// <summary>One test of a rule.</summary>
    public sealed class SfCondition
    {
        public SfCondField Field { get; set; }
        public SfCondOp Op { get; set; }
        /// <summary>The variable, capture or folder-variable name the field reads.</summary>
        public string Name { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>Who may name from the menu, and the hooks that name files by themselves.</summary>
    public sealed class SfTriggers
    {
        public List<string> MenuUsers { get; set; } = new List<string>();
        public List<string> MenuGroups { get; set; } = new List<string>();
        public List<SfStateTrigger> StateTriggers { get; set; } = new List<SfStateTrigger>();
        public SfAddTrigger PostAdd { get; set; } = new SfAddTrigger();
    }

    /// <summary>Names files entering one of <see cref="TargetStates"/> with <see cref="RuleIds"/> (empty: all rules).</summary>
    public sealed class SfStateTrigger
    {
        public bool Enabled { get; set; } = true;
        public SfHookEvent Event { get; set; }
        public List<string> TargetStates { get; set; } = new List<string>();
        public List<string> RuleIds { get; set; } = new List<string>();
        public List<string> Users { get; set; } = new List<string>();
        public List<string> Groups { get; set; } = new List<string>();
        /// <summary>On PreState, a failure cancels the transition.</summary>
        public bool CancelOnFailure { get; set; }
    }

    /// <summary>Names files as they are added to the vault.</summary>
    public sealed class SfAddTrigger
    {
        public bool Enabled { get; set; } = true;
        public List<string> RuleIds { get; set; } = new List<string>();
        public List<string> Users { get; set; } = new List<string>();
        public List<string> Groups { get; set; } = new List<string>();
    }
}
