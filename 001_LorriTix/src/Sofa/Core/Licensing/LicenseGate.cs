using Sofa.Core.Localization;
using Sofa.Core.UI;

namespace Sofa.Core.Licensing
{
    /// <summary>The check in front of a licensed command.</summary>
    public static class LicenseGate
    {
        /// <summary>True when <paramref name="productCode"/> is enabled; otherwise tells the user why and returns false.</summary>
        public static bool Require(LicenseManager manager, string productCode)
        {
            if (manager != null && manager.IsEnabled(productCode)) return true;
            string state = L.T("License.State." + (manager?.State ?? LicenseState.NotLicensed));
            Msg.Warn(L.F("License.Required", productCode, state));
            return false;
        }
    }
}
