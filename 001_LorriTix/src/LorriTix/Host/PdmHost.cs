/*
 * Loads the add-in's modules, registers their menu commands and hooks with the vault's command
 * manager, and routes each incoming command to the module that owns it. The constructor finds
 * every concrete PdmModule subtype in the assembly through reflection, creates it and sorts the
 * list by IdBase. That order is used both for registration and for hook dispatch. GetAddInInfo
 * fills _menus and the set of hook types; OnCmd then reads _menus for menu commands, or walks the
 * modules that declared the hook. License managers are cached per vault name in a static map that
 * every host instance shares.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using EPDM.Interop.epdm;
using LorriTix.Modules.AutoPublish;
using LorriTix.Modules.SerialForge;
using Sofa.Core.Licensing;
using Sofa.Core.Logging;
using Sofa.Core.Localization;
using Sofa.Core.Settings;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Host
{
    /// <summary>
    /// PDM+ eklenti çekirdeği. GetAddInInfo'da modülleri kaydeder ve komut kancalarını, OnCmd'de dağıtır.
    /// Bir modülün çökmesi diğerlerini etkilemez (her kanca kendi try/catch'inde).
    ///
    /// Çalışma ayarları ve lisans kasa sözlüğünde (SofaLorriTix.Settings / SofaLorriTix) yaşar.
    /// </summary>
    internal sealed class PdmHost
    {
        /// <summary>
        /// Runs once, before the type is first used, so logging, the localization resources of this
        /// assembly and the message title are ready before any command is handled.
        /// </summary>
        static PdmHost()
        {
            Log.Init("LorriTix");
            L.Register(typeof(PdmHost).Assembly, "LorriTix.i18n");
            Msg.AppTitle = "PDM+";
        }

        /// <summary>
        /// Major.Minor.Build of this assembly; it is also passed to every LicenseManager.
        /// </summary>
        public static readonly string Version =
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        /// <summary>Yığma sürüm numarası (ör. 1.0.2 → 10002).</summary>
        public static int AddInVersion
        {
            get
            {
                var v = Assembly.GetExecutingAssembly().GetName().Version;
                // Example: 1.0.2 gives 1*10000 + 0*100 + 2 = 10002. The packing stays unique only
                // while Minor and Build are each below 100.
                return v.Major * 10000 + v.Minor * 100 + v.Build;
            }
        }

        /// <summary>
        /// Static and keyed by vault name, ignoring case, so all hosts and modules share one
        /// manager per vault.
        /// </summary>
        private static readonly ConcurrentDictionary<string, LicenseManager> Licenses =
            new ConcurrentDictionary<string, LicenseManager>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Sorted by IdBase. Hooks run in this order, so an earlier module can cancel before later
        /// ones see the command.
        /// </summary>
        private readonly List<PdmModule> _modules;
        /// <summary>
        /// Maps the full command id (IdBase + menu Id) to its owner. If two menus produce the same
        /// id, the module registered later in IdBase order overwrites the earlier one.
        /// </summary>
        private readonly Dictionary<int, (PdmModule Module, PdmMenu Menu)> _menus =
            new Dictionary<int, (PdmModule, PdmMenu)>();

        public PdmHost()
        {
            // Only types with a public parameterless constructor are created; others are skipped
            // silently. An exception thrown by a module constructor escapes this constructor.
            _modules = typeof(PdmHost).Assembly.GetTypes()
                .Where(t => typeof(PdmModule).IsAssignableFrom(t) && !t.IsAbstract
                            && t.GetConstructor(Type.EmptyTypes) != null)
                .Select(t => (PdmModule)Activator.CreateInstance(t))
                .OrderBy(m => m.IdBase).ToList();
        }

        public IReadOnlyList<PdmModule> Modules => _modules;

        /// <summary>Kasa başına (kasa adı) bir LicenseManager — modüller ortak kullanır.</summary>
        public static LicenseManager License(IEdmVault5 vault)
        {
            // The factory runs only when the name is missing, so Evaluate and the background
            // refresh start once per vault name. Under a race GetOrAdd may run it more than once,
            // but only one manager is kept.
            return Licenses.GetOrAdd(vault.Name, name =>
            {
                var manager = new LicenseManager("LORRITIX", "vault",
                    new VaultLicenseStorage(vault), new VaultTrialStorage(vault),
                    () => MachineIdentity.VaultBindingId(name), Version);
                manager.Evaluate();
                manager.RefreshInBackgroundIfDue();
                return manager;
            });
        }

        /// <summary>
        /// A new backend is made on every call; nothing is cached here, and each read goes to the
        /// vault dictionary.
        /// </summary>
        public ISettingsBackend Settings(IEdmVault5 vault)
        {
            return new VaultSettingsBackend(vault);
        }

        #region IEdmAddIn7

        public void GetAddInInfo(ref EdmAddInInfo info,
            IEdmVault5 vault, IEdmCmdMgr5 cmdMgr)
        {
            info.mbsAddInName = "PDM+";
            info.mbsCompany = "Örnek Firma";
            info.mbsDescription = "ProjectHub · SerialForge · AutoPublish · VaultTools — "
                + L.T("Pdm.Description");
            info.mlAddInVersion = AddInVersion;
            // Declares 10.0 as the lowest host version the add-in accepts.
            info.mlRequiredVersionMajor = 10;
            info.mlRequiredVersionMinor = 0;

            // A set, so a hook type that several modules want is registered with the manager only
            // once.
            var hooks = new HashSet<EdmCmdType>();
            foreach (var module in _modules)
            {
                // One try per module. If Register or a menu fails, that module's later menus and
                // its hooks are skipped, but menus already added stay registered, and the other
                // modules go on.
                try
                {
                    module.Register(vault);
                    foreach (var menu in module.Menus)
                    {
                        // Example: IdBase 1000 and menu Id 3 give command 1003, which OnCmd looks
                        // up in _menus.
                        int id = module.IdBase + menu.Id;
                        _menus[id] = (module, menu);
                        // Licensed modules (ProductCode not null) get their own submenu named
                        // after Title. Unlicensed modules put their items straight under the root
                        // menu.
                        string caption = "PDM+\\" + (module.ProductCode == null ? "" : module.Title + "\\")
                                         + L.T(menu.TextKey);
                        // Falls back to the menu text when no help text is localized for HelpKey.
                        string help = L.Has(menu.HelpKey) ? L.T(menu.HelpKey) : L.T(menu.TextKey);
                        cmdMgr.AddCmd(id, caption, (int)menu.Flags, help, help, -1, 0);
                    }
                    foreach (var h in module.Hooks) hooks.Add(h);
                }
                catch (Exception ex)
                {
                    Log.Error("PDM+ modül kaydı başarısız: " + module.Title, ex);
                }
            }
            foreach (var h in hooks)
                cmdMgr.AddHook(h, null);

            // SafeName keeps a failing vault name lookup from breaking the load log.
            Log.Info("PDM+ " + Version + " yüklendi: kasa " + SafeName(vault) + ", "
                     + _menus.Count + " menü, " + hooks.Count + " kanca");
        }

        /// <summary>
        /// Handles both menu commands and hooks, for the vault the command came with.
        /// </summary>
        public void OnCmd(ref EdmCmd cmd, ref EdmCmdData[] data)
        {
            var vault = cmd.mpoVault as IEdmVault5;
            // Commands without a vault are ignored; nothing runs and nothing is cancelled.
            if (vault == null) return;

            // One context per call, shared by every module that handles this command. A null data
            // array becomes empty so modules can loop over it without checking.
            var ctx = new PdmContext
            {
                Vault = vault,
                Cmd = cmd,
                Data = data ?? new EdmCmdData[0],
                Host = this,
            };
            // Static owner handles are set before any module code runs, so dialogs opened during
            // this command use the caller's window. The last command to arrive wins.
            SofaWindow.DefaultOwnerHandle = new IntPtr(cmd.mlParentWnd);
            PdmFiles.ParentWindow = cmd.mlParentWnd;

            if (cmd.meCmdType == EdmCmdType.EdmCmd_Menu)
            {
                // Özel menü
                if (!_menus.TryGetValue(cmd.mlCmdID, out var entry)) return;
                // Only ids that GetAddInInfo registered reach here; any other id returns at the
                // lookup above.
                var (module, menu) = entry;
                Msg.Guard(() =>
                {
                    // The admin check comes before the license check, so a non-admin is turned
                    // away without reaching the license gate.
                    if (menu.AdminOnly && !PdmVault.IsAdmin(vault))
                    {
                        Msg.Warn(L.T("Pdm.AdminOnly"));
                        return;
                    }
                    // Only licensed modules are gated; if Require returns false the menu does not
                    // run.
                    if (module.ProductCode != null
                        && !LicenseGate.Require(License(vault), module.ProductCode))
                        return;
                    Log.Info("Menü: " + module.Title + " / " + menu.TextKey);
                    menu.Execute(ctx);
                });
                // Menu commands end here; they never enter the hook loop and never set mbCancel.
                return;
            }

            // Kanca — modüller sırayla
            var license = License(vault);
            var type = cmd.meCmdType;
            // Only modules that listed this hook type, in IdBase order.
            foreach (var module in _modules.Where(m => m.Hooks.Contains(type)))
            {
                // A quiet license check: an unlicensed module is skipped without a prompt, unlike
                // the menu path's LicenseGate.
                if (module.ProductCode != null && !license.IsEnabled(module.ProductCode)) continue;
                try
                {
                    module.OnHook(ctx);
                }
                catch (Exception ex)
                {
                    Log.Error("Kanca hatası " + module.Title + " " + cmd.meCmdType, ex);
                    // The error dialog appears only when mbSilentMode is 0 and the command is not
                    // a task command; otherwise the error is only logged. The loop goes on to the
                    // next module either way.
                    if (ctx.Cmd.mbSilentMode == 0 && !IsTaskCmd(type))
                        Msg.Error(module.Title + ": " + L.T("Common.UnexpectedError"), ex);
                }
                // Once a module sets Cancel, the modules after it are not called.
                if (ctx.Cancel) break;
            }
            // Passes the cancel back to the caller through the by-ref cmd.
            if (ctx.Cancel)
                cmd.mbCancel = 1;
        }

        /// <summary>
        /// The three task command types, for which hook errors are logged but never shown in a
        /// dialog.
        /// </summary>
        private static bool IsTaskCmd(EdmCmdType t)
        {
            return t == EdmCmdType.EdmCmd_TaskLaunch
                   || t == EdmCmdType.EdmCmd_TaskDetails
                   || t == EdmCmdType.EdmCmd_TaskRun;
        }

        /// <summary>
        /// Any exception while reading the name gives "?".
        /// </summary>
        private static string SafeName(IEdmVault5 v)
        {
            try { return v.Name; } catch { return "?"; }
        }

        #endregion
    }

    internal sealed class PdmMenu
    {
        /// <summary>
        /// Relative to the owning module's IdBase; the registered command id is IdBase + Id.
        /// </summary>
        public int Id;
        public string TextKey;
        public string HelpKey;
        public EdmMenuFlags Flags;
        /// <summary>
        /// Checked in OnCmd before the license check and before Execute.
        /// </summary>
        public bool AdminOnly;
        /// <summary>
        /// Called with the per-command context once the admin and license checks pass.
        /// </summary>
        public Action<PdmContext> Execute;
    }

    /// <summary>Kanca/menü başına bağlam.</summary>
    internal sealed class PdmContext
    {
        public IEdmVault5 Vault;
        public EdmCmd Cmd;
        public EdmCmdData[] Data;
        public PdmHost Host;

        /// <summary>
        /// ParentWindow and ParentWnd carry the same handle, once as IntPtr and once as int.
        /// </summary>
        public IntPtr ParentWindow => new IntPtr(Cmd.mlParentWnd);
        public int ParentWnd => Cmd.mlParentWnd;
        public int CurrentFolderId => Cmd.mlCurrentFolderID;
        /// <summary>
        /// Setting this stops the later hook modules and makes OnCmd cancel the command.
        /// </summary>
        public bool Cancel { get; set; }

        /// <summary>
        /// A new backend on each access, through the host.
        /// </summary>
        public ISettingsBackend Settings => Host.Settings(Vault);
    }

    internal abstract class PdmModule
    {
        /// <summary>
        /// A null ProductCode puts the module's menus at the root, skips license checks and always
        /// runs its hooks.
        /// </summary>
        public abstract string ProductCode { get; }   // null → lisanssız
        public abstract string Title { get; }
        /// <summary>
        /// Added to each menu Id to form the command id; modules are also sorted by it.
        /// </summary>
        public abstract int IdBase { get; }            // modülün komut blok başlangıcı

        public List<PdmMenu> Menus { get; } = new List<PdmMenu>();
        public List<EdmCmdType> Hooks { get; } = new List<EdmCmdType>();

        public abstract void Register(IEdmVault5 vault);
        public virtual void OnHook(PdmContext ctx) { }

        /// <summary>
        /// Builds a menu, adds it to Menus and returns it. HelpKey is textKey + "Help", e.g.
        /// "X.Open" gives "X.OpenHelp", which is used only if it is localized.
        /// </summary>
        protected PdmMenu Menu(int id, string textKey, EdmMenuFlags flags, Action<PdmContext> execute,
            bool adminOnly = false)
        {
            var m = new PdmMenu { Id = id, TextKey = textKey, HelpKey = textKey + "Help",
                                  Flags = flags, Execute = execute, AdminOnly = adminOnly };
            Menus.Add(m);
            return m;
        }

        protected void Hook(EdmCmdType type)
        {
            // A repeated call with the same type adds nothing, so each type appears once per
            // module.
            if (!Hooks.Contains(type)) Hooks.Add(type);
        }
    }
}
