using System;
using System.Collections.Generic;

namespace LorriTix.Modules.SerialForge {
    /// <summary>
    /// What a write would do for one file.
    /// </summary>
    internal sealed class SfPlan {
        public ISfFile File;
        public SfRule Rule;
        public SfScheme Scheme;
        /// <summary>The new file name.</summary>
        public string NewName;
        /// <summary>The part of the new name without its extension.</summary>
        public string NewBase;
        /// <summary>Whether the file is renamed.</summary>
        public bool Rename;
        public SfAllocated Allocated;
        /// <summary>Already named by the scheme: skipped.</summary>
        public bool AlreadyNamed;
        public string SkipReason;
        public string Error;
        public string OldName = "";
        public SfContext Context;
        public SfDrawingMode Drawings = SfDrawingMode.None;
        /// <summary>Design-tree variable writes, already rendered.</summary>
        public List<SfVarWrite> Vars = new List<SfVarWrite>();
        /// <summary>Counter values passed over during allocation.</summary>
        public List<long> Skipped = new List<long>();

        /// <summary>
        /// The counter series this plan claimed: the rendered scope, or "" when the scheme
        /// shares one counter across all files.
        /// </summary>
        public string Scope = "";

        /// <summary>
        /// A plan with neither a rename nor variable writes has nothing to do even when it has no
        /// error.
        /// </summary>
        public bool HasWork { get { return Error == null && SkipReason == null && (Rename || Vars.Count > 0); } }
    }

    /// <summary>A design-tree variable write.</summary>
    internal sealed class SfVarWrite {
        public string Variable;
        public string Value;
        /// <summary>"@" the active configuration; otherwise the named configuration.</summary>
        public string Config = "@";
        public bool AllConfigs;
        /// <summary>
        /// Example: "Code[Default] = A1", "Code[*] = A1" for all configurations, "Code = A1" for
        /// the active one.
        /// </summary>
        public override string ToString() { return Variable + (AllConfigs ? "[*]" : Config == "@" ? "" : "[" + Config + "]") + " = " + Value; }
    }

    /// <summary>A folder to-be with its (projected) counter.</summary>
    internal sealed class SfFolderPlan {
        public SfFolderTemplate Template;
        public SfScheme Scheme;
        public string Name;
        public SfAllocated Allocated;
        public List<string> SubFolders = new List<string>();
        /// <summary>Variables set on the new folder.</summary>
        public Dictionary<string, string> Vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<long> Skipped = new List<long>();
        public string Error;
        /// <summary>The counter series this plan claimed.</summary>
        public string Scope = "";
    }
}
