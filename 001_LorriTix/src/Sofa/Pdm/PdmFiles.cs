using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace Sofa.Pdm
{
    /// <summary>Client-level helpers: the parent window for vault dialogs, vault objects and COM errors.</summary>
    public static class PdmFiles
    {
        /// <summary>The window handle vault dialogs are parented to; set per command.</summary>
        public static int ParentWindow { get; set; }

        /// <summary>A new, separate vault object (not logged in), as the PDM client creates one.</summary>
        public static IEdmVault5 CreateVault()
        {
            return new EdmVault5();
        }

        /// <summary>The message of a COM error with its HRESULT.</summary>
        public static string Describe(COMException ex)
        {
            if (ex == null) return "";
            return ex.Message + " (0x" + unchecked((uint)ex.ErrorCode).ToString("X8") + ")";
        }
    }
}
