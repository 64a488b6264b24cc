/*
 * Holds the switches for the vault health checks; every check starts enabled except MissingVars,
 * which starts off.
 */
using System.Windows;
using EPDM.Interop.epdm;
using Sofa.Core;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Modules.VaultTools
{
    internal sealed class VtHealthOptions
    {
        public bool MissingVars, CheckedOut = true, MissingRefs = true, Duplicates = true, EmptyFolders = true, LocalCache = true;
    }
}
