/*
 * Entry point of the ProjectHub panel. Main installs the assembly resolver, and Start sets up
 * logging, localized text and a WPF Application that lives until it is shut down explicitly. Run
 * then picks and connects a vault, checks the PDM+ license and the user's access, and opens either
 * settings or the dashboard. The returned code becomes the exit code: 0 for normal runs,
 * cancellations and settings, 1 for unexpected startup errors, 2 for no vault or failed login, 3
 * for a disabled license, and 4 for no view access.
 */
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using Sofa.Pdm;
using Sofa.ProjectHub;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Threading;

namespace ProjectHub.App
{
    /// <summary>
    /// ProjectHub → Proje Paneli. Kasa seçilir ve bağlanılır, PDM+ lisansı ve
    /// kullanıcı erişimi denetlenir; ardından ayarlar ya da panel penceresi açılır.
    /// </summary>
    internal static class Program
    {
        public static readonly string Version =
            Assembly.GetExecutingAssembly().GetName().Version.ToString(3);

        [STAThread]
        private static int Main(string[] args)
        {
            Sofa.Shared.AssemblyResolver.Install();
            // Start is compiled only when first called, so the assemblies it refers to load after
            // the resolver is in place.
            return Start(args);
        }

        private static int Start(string[] args)
        {
            Log.Init("ProjectHub");
            PhText.Register(typeof(Program).Assembly, "ProjectHub.i18n.App");
            Msg.AppTitle = "ProjectHub";

            // Closing the picker, message boxes or the dashboard does not end the application; it
            // ends only at the Shutdown call below.
            Application app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
            // Unhandled UI-thread exceptions are shown and marked handled, so an open window keeps
            // running.
            app.DispatcherUnhandledException += delegate(object s, DispatcherUnhandledExceptionEventArgs e)
            {
                Msg.Error(L.T("Common.UnexpectedError"), e.Exception);
                e.Handled = true;
            };

            int code;
            // An OperationCanceledException thrown anywhere in Run ends quietly with code 0.
            try
            {
                code = Run(PhArgs.Parse(args));
            }
            catch (OperationCanceledException)
            {
                code = 0;
            }
            catch (Exception ex)
            {
                Log.Error("ProjectHub başlatılamadı", ex);
                Msg.Error(L.T("PH.App.StartFailed") + "\n" + PhText.Error(ex));
                code = 1;
            }

            app.Shutdown();
            return code;
        }

        private static int Run(PhArgs args)
        {
            Log.Info("ProjectHub " + Version + " başlıyor: " + args.ToCommandLine());

            string vault = args.Vault;
            if (string.IsNullOrWhiteSpace(vault))
            {
                List<PhVaultView> views = PhVault.Views();
                if (views.Count == 0)
                {
                    Msg.Warn(L.T("PH.App.NoVaults"));
                    return 2;
                }
                // A single vault is used without asking. With several, cancelling the picker
                // yields a null name and exits with 0.
                vault = views.Count == 1 ? views[0].Name
                    : (PhListPicker.Pick(L.T("PH.App.PickVault"), L.T("PH.App.PickVaultHelp"), views, 0) as PhVaultView)?.Name;
                if (string.IsNullOrEmpty(vault))
                {
                    return 0;
                }
            }

            IEdmVault5 kasa;
            try
            {
                kasa = PhVault.Connect(vault);
            }
            catch (Exception ex)
            {
                Msg.Error(L.F("PH.Err.Login", vault) + "\n" + PhText.Error(ex));
                return 2;
            }

            PdmFiles.ParentWindow = 0;

            PhLicenseStatus lic = PhLicense.Check(kasa, Version);
            Log.Info("ProjectHub lisans: " + lic.State + " etkin=" + lic.Enabled
                     + (lic.NotInstalled ? " (PDM+ kurulu değil)" : ""));

            // A disabled license stops here with code 3, before any context or access check.
            if (!lic.Enabled)
            {
                Msg.Warn(lic.Message + "\n\n" + L.T("PH.App.ActivateHint"));
                return 3;
            }

            PhContext ctx = new PhContext(kasa);
            if (!ctx.Access.CanView)
            {
                Msg.Warn(L.F("PH.App.NoAccess", ctx.UserName));
                return 4;
            }

            if (args.Settings)
            {
                // Settings open for ProjectHub admins or vault admins; either way the run ends
                // with 0 and no dashboard.
                if (ctx.Access.IsAdmin || PdmVault.IsAdmin(kasa))
                {
                    PhCommands.OpenSettings(ctx, 0);
                }
                else
                {
                    Msg.Warn(L.T("Pdm.AdminOnly"));
                }
                return 0;
            }

            // ShowDialog blocks until the window closes, and the generator is disposed right
            // after.
            using (PhGenerator gen = new PhGenerator())
            {
                PhDashboardWindow pencere = new PhDashboardWindow(ctx, args.FolderId, gen, standalone: true);
                // In the grace period, the license message stays visible in the window title.
                if (lic.State == Sofa.Core.Licensing.LicenseState.Grace)
                {
                    pencere.Title = pencere.Title + "  ·  " + lic.Message;
                }
                pencere.ShowDialog();
            }
            return 0;
        }
    }
}
