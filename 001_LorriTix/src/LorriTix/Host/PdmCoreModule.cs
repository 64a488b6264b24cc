/*
 * Registers two menu commands for a vault: one opens the license dialog for that vault's license,
 * and the other shows an information box. The box lists the product family with each product's
 * licensed state, then the license state, the licensed customer when known, and the vault name.
 * Register empties the module's menu list before adding entries, so registering again rebuilds the
 * same two entries instead of appending to earlier ones.
 */
using EPDM.Interop.epdm;
using Sofa.Core.Catalog;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using System.Linq;

namespace LorriTix.Host
{
    /// <summary>Çekirdek: lisans ve hakkında menüleri.</summary>
    internal sealed class PdmCoreModule : PdmModule
    {
        public override string ProductCode { get { return null; } }
        public override string Title { get { return "PDM+"; } }
        public override int IdBase { get { return 9000; } }

        public override void Register(IEdmVault5 vault)
        {
            // Clearing first keeps repeated Register calls from stacking duplicate menu entries.
            Menus.Clear();
            Menu(1, "Pdm.License", EdmMenuFlags.EdmMenu_Nothing,
                ctx => new LicenseWindow(PdmHost.License(ctx.Vault)).ShowDialogOwned(ctx.ParentWindow), true);

            Menu(2, "Pdm.About", EdmMenuFlags.EdmMenu_Nothing, ShowAbout, false);
        }

        private static void ShowAbout(PdmContext ctx)
        {
            // The license is looked up per call from the vault in the context, so the box reflects
            // the vault the command was invoked from.
            var lic = PdmHost.License(ctx.Vault);
            // Each product in the LORRITIX family is listed with a check when licensed and a dash
            // when not.
            string products = string.Join(" · ",
                ProductCatalog.Instance.Products.Where(p => p.Family == "LORRITIX")
                    .Select(p => (lic.IsEnabled(p.Code) ? "✓ " : "— ") + p.Name));
            // The state text is localized through a key built from the state value, and the
            // customer suffix is added only when license info exists.
            Msg.Info("PDM+ " + PdmHost.Version + "\n" + products + "\n\n" +
                     L.T("Common.License") + ": " + L.T("License.State." + lic.State)
                     + (lic.Info != null ? " — " + lic.Info.Customer : "") + "\n" +
                     L.F("Pdm.VaultLine", ctx.Vault.Name) + "\n© VeltaVio · veltavio.example");
        }
    }
}
