/*
 * Holds the per-session state for one vault: settings, the resolved access, the user name, the
 * parent window handle and a lazily built SQL repository. When no settings are passed in, they are
 * loaded from the vault. ReloadSettings and SaveSettings replace the settings, recompute Access
 * and drop the cached repository, so the next Repository read reconnects with the new settings.
 * ConnectionString prompts for a passphrase only when the machine cache has none that decrypts the
 * stored password.
 */
using System;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Logging;
using Sofa.Core.Localization;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Oturum boyunca paylaşılan bağlam: veri kasası, kasa ayarı, çözümlenmiş
    /// erişim ve SQL havuzu.
    /// </summary>
    internal sealed class PhContext
    {
        private PhRepository _repo;
        /// <summary>
        /// Set on the first Repository read whether that read succeeds, finds SQL unconfigured or
        /// fails, so failures are cached as well.
        /// </summary>
        private bool _repoTried;

        public IEdmVault5 Vault { get; private set; }
        public PhSettings Settings { get; set; }
        public PhAccess Access { get; set; }
        public string UserName { get; private set; }
        public int ParentWnd { get; set; }
        public string VaultName => Vault?.Name ?? "";

        /// <summary>
        /// Parola için etkileşim; varsayılan olarak parola penceresini açar.
        /// </summary>
        public Func<string> AskPassphrase { get; set; }

        /// <summary>SQL havuzu kurulamadıysa son hata metni.</summary>
        public string RepositoryError { get; private set; }

        public PhContext(IEdmVault5 vault, PhSettings settings = null, int parentWnd = 0)
        {
            Vault = vault;
            ParentWnd = parentWnd;
            Settings = settings ?? PhSettings.Load(new VaultSettingsBackend(vault));
            UserName = PhVault.UserName(vault);
            Access = PhVault.ResolveAccess(vault, Settings);
            // VaultName is read when the prompt runs, not when the context is built.
            AskPassphrase = () => PhPassphraseDialog.Ask(VaultName);
        }

        public void ReloadSettings()
        {
            Settings = PhSettings.Load(new VaultSettingsBackend(Vault));
            Access = PhVault.ResolveAccess(Vault, Settings);
            ResetRepository();
        }

        public void SaveSettings(PhSettings s)
        {
            s.Save(new VaultSettingsBackend(Vault));
            // The caller's object is saved unchanged, while the context keeps its normalized form.
            Settings = PhSettings.Normalize(s);
            Access = PhVault.ResolveAccess(Vault, Settings);
            ResetRepository();
        }

        public void ResetRepository()
        {
            _repo = null;
            _repoTried = false;
            RepositoryError = null;
        }

        /// <summary>Ayarlarda SQL seçili mi?</summary>
        public bool UseSql => Settings.UseSql;

        /// <summary>Kaydedilmiş bağlantıyla SQL havuzu; çözülemezse null.</summary>
        public PhRepository Repository
        {
            get
            {
                // After one attempt, the cached result is returned without retrying. For example,
                // a wrong passphrase leaves Repository null for the session until ResetRepository
                // is called.
                if (_repoTried) return _repo;
                _repoTried = true;
                if (!Settings.Sql.IsConfigured) return null;
                try
                {
                    var repo = new PhRepository(ConnectionString(Settings.Sql, VaultName, AskPassphrase));
                    // The schema is ensured before caching, so a failure here also leaves _repo
                    // null and records RepositoryError.
                    repo.EnsureSchema();
                    _repo = repo;
                }
                catch (Exception ex)
                {
                    RepositoryError = PhText.Error(ex);
                    Log.Error("ProjectHub SQL bağlantısı: " + PhSql.Describe(Settings.Sql), ex);
                }
                return _repo;
            }
        }

        /// <summary>
        /// Parolayı önce makine önbelleğinden sonra etkileşimle alır.
        /// </summary>
        public static string ConnectionString(PhSqlSettings sql, string vaultName, Func<string> askPassphrase)
        {
            string password = null;
            // With integrated security, password stays null and no secret is read.
            if (!sql.IntegratedSecurity)
            {
                string passphrase = null;
                if (sql.UsesPassphrase)
                {
                    passphrase = PhSecret.MachineCache.Read(vaultName);
                    // A cached passphrase is used only if it actually decrypts the stored
                    // password; otherwise the user is asked.
                    if (string.IsNullOrEmpty(passphrase) || PhSecret.Unprotect(sql.PasswordProtected, vaultName, passphrase) == null)
                    {
                        passphrase = askPassphrase != null ? askPassphrase() : null;
                        if (string.IsNullOrEmpty(passphrase))
                            throw new PhException(L.T("PH.Err.PassphraseNeeded"));
                        if (PhSecret.Unprotect(sql.PasswordProtected, vaultName, passphrase) == null)
                            throw new PhException(L.T("PH.Err.PassphraseWrong"));
                        // The machine cache is written only after the entered passphrase has been
                        // shown to decrypt the password.
                        PhSecret.MachineCache.Write(vaultName, passphrase);
                    }
                }
                // When UsesPassphrase is false, passphrase is still null here and Unprotect
                // decides with that; a null result is fatal.
                password = PhSecret.Unprotect(sql.PasswordProtected, vaultName, passphrase);
                if (password == null) throw new PhException(L.T("PH.Err.SecretUnreadable"));
            }
            return PhSql.ConnectionString(sql, password);
        }
    }
}
