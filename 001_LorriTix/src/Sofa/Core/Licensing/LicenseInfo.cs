using System;
using System.Collections.Generic;

namespace Sofa.Core.Licensing
{
    /// <summary>The signed content of a licence (or trial) text.</summary>
    public sealed class LicenseInfo
    {
        public string Family { get; set; }
        public string Scope { get; set; }
        /// <summary>The binding id the licence is issued for (see <see cref="MachineIdentity"/>).</summary>
        public string Binding { get; set; }
        public string Customer { get; set; }
        /// <summary>Product codes the licence enables.</summary>
        public List<string> Products { get; set; } = new List<string>();
        /// <summary>Last day of the term; null for no end.</summary>
        public DateTime? Expires { get; set; }
        /// <summary>True for a trial.</summary>
        public bool Trial { get; set; }
    }
}
