/*
 * Gives the settings window access to one PDM vault: the vault name and current user, user, group,
 * state, variable and serial-number name lists, password encryption, SQL connection tests,
 * counter-store creation and saving of settings. Every member reads the vault through the shared
 * context on each call rather than holding its own handle. Scan walks a vault folder tree
 * depth-first and collects files and/or subfolders with vault-relative paths, each paired with a
 * naming context built for the folder that contains it.
 */
using System;
using System.Collections.Generic;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// Tam ayar penceresi için altyapı.
    /// </summary>
    internal sealed class SfAdminServices : ISfAdminServices
    {
        private readonly PdmContext _ctx;

        public SfAdminServices(PdmContext ctx)
        {
            _ctx = ctx;
        }

        /// <summary>
        /// Re-read from the context on every access, so each call uses whatever vault the context
        /// holds at that moment.
        /// </summary>
        private IEdmVault5 V
        {
            get { return _ctx.Vault; }
        }

        public string VaultName
        {
            get { return V.Name; }
        }

        public string User
        {
            get { return SfPdm.UserName(V); }
        }

        public List<string> Users()
        {
            return PdmVault.UserNames(V);
        }

        public List<string> Groups()
        {
            return PdmVault.GroupNames(V);
        }

        public List<string> States()
        {
            return PdmVault.StateNames(V);
        }

        public List<string> Variables()
        {
            return SfPdm.VariableNames(V);
        }

        public List<string> SerialNames()
        {
            return SfPdmSerialStore.Names(V);
        }

        public bool HasMachinePassphrase()
        {
            return !string.IsNullOrEmpty(SfPdm.MachinePassphrase());
        }

        public string EncryptPassword(string plain, bool useMachinePassphrase)
        {
            // Stays null unless the machine passphrase is requested, so the encryption call then
            // receives a null passphrase.
            string pass = null;
            if (useMachinePassphrase)
            {
                pass = SfPdm.MachinePassphrase();
                // When the machine passphrase is requested but none exists, this fails with an
                // error instead of encrypting without it.
                if (string.IsNullOrEmpty(pass))
                    throw new InvalidOperationException(L.T("SF.Plant.NoMachineSecret"));
            }
            return SfCrypto.Encrypt(plain, V.Name, pass);
        }

        public string TestSql(SfSqlSettings sql, string plainPasswordOrNull, bool createSchema)
        {
            // Only null falls back to the stored, decrypted password; an empty string is used as
            // given.
            string pass = plainPasswordOrNull ?? SfPdm.DecryptPassword(sql, V.Name);
            return new SfSqlCounterStore(SfSqlCounterStore.BuildConnectionString(sql, pass), sql.Schema).Test(createSchema);
        }

        public ISfCounterStore CreateStore(SfSettings s)
        {
            return SfPdm.CreateStore(s, V);
        }

        public void Save(SfSettings s)
        {
            // The settings are stored before the commands are invalidated, so anything reloaded
            // afterwards sees the new values.
            SfDefaults.Save(_ctx.Settings, s);
            SfCommands.Invalidate();
            Log.Info("SerialForge ayarları kaydedildi (" + V.Name + ")");
        }

        /// <paramref name="localFolder"/> dosya SİSTEMİ yolu (ekran kalıbını değil).
        public List<(string Name, string Path, SfContext Ctx)> Scan(
            SfSettings s, string localFolder, bool folders, bool files, bool recursive, JobContext job)
        {
            var result = new List<(string Name, string Path, SfContext Ctx)>();
            // A trailing backslash is trimmed before the lookup; if the path is not inside the
            // vault, the null result ends the scan with an error.
            IEdmFolder5 root = V.GetFolderFromPath(localFolder.TrimEnd('\\'));
            if (root == null) throw new InvalidOperationException(L.T("Pdm.NotInVault"));
            // A single naming engine is shared by the whole walk, and the user is set on it once.
            var engine = new SfNamingEngine(s, null) { User = User };
            // Declared as null first so the lambda can call itself for subfolders.
            Action<IEdmFolder5> walk = null;
            walk = (f) =>
            {
                // Called once per visited folder; a null job skips both the check and the progress
                // text.
                job?.Check();
                var pf = new SfPdmFolder(V, f);
                job?.SetCurrent(pf.RelativePath);
                // Built once per folder and shared by that folder's files and its direct
                // subfolders, so a listed subfolder carries its parent's context, not its own.
                SfContext ctx = engine.BuildContext(pf, null);
                if (files)
                {
                    // Files are listed before subfolders. The name has no extension but the path
                    // keeps it: with RelativePath "A\B", "X.sldprt" gives ("X", "A\B\X.sldprt");
                    // at the vault root the path is just "X.sldprt".
                    foreach (IEdmFile5 ef in PdmFolders.Files(f))
                        result.Add((System.IO.Path.GetFileNameWithoutExtension(ef.Name),
                                    string.IsNullOrEmpty(pf.RelativePath) ? ef.Name : pf.RelativePath + "\\" + ef.Name, ctx));
                }
                foreach (IEdmFolder5 sub in PdmFolders.SubFolders(f))
                {
                    if (folders)
                        result.Add((sub.Name,
                                    string.IsNullOrEmpty(pf.RelativePath) ? sub.Name : pf.RelativePath + "\\" + sub.Name,
                                    ctx));
                    // Recursion comes right after each subfolder entry, so results follow
                    // depth-first order.
                    if (recursive) walk(sub);
                }
            };
            walk(root);
            return result;
        }
    }
}
