/*
 * Registers the SerialForge commands and event hooks with the vault add-in host and forwards every
 * hooked event to SfCommands.OnHook. Register first loads the text table, then clears earlier
 * menus and hooks so repeated calls do not duplicate them. It adds the fixed commands and one
 * folder command for each enabled folder template, capped at MaxTemplateMenus. The state-change
 * and add hooks are registered even when reading the template settings fails, because that failure
 * is caught and only logged.
 */
using System;
using System.Reflection;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Logging;
using Sofa.Core.Localization;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>SerialForge eklentisi: otomatik adlandırma + klasör şablonundan proje/parça açma.</summary>
    internal sealed class SerialForgeModule : PdmModule
    {
        public override string ProductCode { get { return "SERIALFORGE"; } }
        public override string Title { get { return "SerialForge"; } }
        public override int IdBase { get { return 2000; } }

        public override void Register(IEdmVault5 vault)
        {
            RegisterTexts();
            Menus.Clear(); Hooks.Clear();
            var files = EdmMenuFlags.EdmMenu_MustHaveSelection | EdmMenuFlags.EdmMenu_OnlyFiles;
            var folder = EdmMenuFlags.EdmMenu_OnlyFolders | EdmMenuFlags.EdmMenu_OnlySingleSelection;

            Menu(1, "SF.Cmd.NameFiles", files, SfCommands.NameFiles);                // 2001
            Menu(2, "SF.Cmd.Preview", files, SfCommands.Preview);                    // 2002
            Menu(3, "SF.Cmd.NewFolder", folder, SfCommands.NewFolderPick);           // 2003
            Menu(7, "SF.Cmd.Seed", EdmMenuFlags.EdmMenu_Nothing, SfCommands.OpenSeeding, true);
            Menu(9, "SF.Cmd.Settings", EdmMenuFlags.EdmMenu_Nothing, SfCommands.OpenSettings, true);

            //  Şablon menüleri (ID 2020+): etkin her şablon için bir komut.
            try
            {
                var cfg = SfDefaults.Load(new VaultSettingsBackend(vault), L.IsTurkish);
                int i = 0;
                // Only enabled templates count. Each gets local index TemplateMenuBase + i, so 60
                // templates use indexes 20 through 79. Any templates beyond the cap get no menu.
                foreach (var t in System.Linq.Enumerable.Take(
                    System.Linq.Enumerable.Where(cfg.FolderTemplates, x => x.Enabled), MaxTemplateMenus))
                {
                    // The id is copied into a local so that each lambda captures the id of its own
                    // template.
                    string id = t.Id;
                    Menu(TemplateMenuBase + i++, SfDefaults.MenuTitle(t), folder,
                        ctx => SfCommands.NewFolder(ctx, id), false);
                }
            }
            catch (Exception ex) { Log.Warn("SerialForge şablon menüleri kaydedilemedi: " + ex.Message); }

            Hook(EdmCmdType.EdmCmd_PreState);
            Hook(EdmCmdType.EdmCmd_PostState);
            Hook(EdmCmdType.EdmCmd_PostAdd);
        }

        public override void OnHook(PdmContext ctx) { SfCommands.OnHook(ctx); }

        private const int TemplateMenuBase = 20;
        private const int MaxTemplateMenus = 60;

        /// <summary>Metin tablosu; ana derlemede yoksa uydu derlemelerden yüklenir.</summary>
        internal static void RegisterTexts()
        {
            var asm = typeof(SerialForgeModule).Assembly;
            L.Register(asm, "LorriTix.i18n.SerialForge");
            // The text table is taken from the main assembly when it already contains the key. The
            // satellite lookup only runs when the main assembly lacks the texts. Each culture that
            // fails is logged and skipped rather than thrown.
            if (L.Has("SF.Cmd.NameFiles")) return;
            foreach (string culture in new[] { "tr", "en" })
                try { L.Register(asm.GetSatelliteAssembly(new System.Globalization.CultureInfo(culture)), "LorriTix.i18n.SerialForge"); }
                catch (Exception ex) { Log.Warn("SerialForge metinleri bulunamadı (" + culture + "): " + ex.Message); }
        }
    }
}
