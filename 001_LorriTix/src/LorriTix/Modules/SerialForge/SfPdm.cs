/*
 * Links SerialForge naming to the vault. It reads an optional machine passphrase from the
 * registry, which is used to decrypt the SQL password. It builds a counter store backed either by
 * SQL Server or by a vault dictionary, and for previews it wraps both stores in preview versions.
 * It also resolves the files or target folder a command was run on from its EdmCmdData entries.
 * Most vault and registry errors are swallowed and turn into null, an empty result or a try on the
 * next candidate. The exception is a missing machine passphrase, which throws from DecryptPassword
 * and therefore also from CreateStore and CreateEngine.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using Sofa.Core.Logging;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>SerialForge'un PDM bağlayıcısı: sayaç depolarını ve adlandırma motorunu kurar, komut seçimini çözer.</summary>
    internal static class SfPdm
    {
        public const string PassphraseKey = @"SOFTWARE\VeltaVio\SerialForge";
        public const string PassphraseValue = "Passphrase";

        public static string MachinePassphrase()
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so the same key is read whether
                // the process is 32-bit or 64-bit. The method returns null when the key or value
                // is absent, when the value is not a string, or on any error.
                using (RegistryKey h = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey k = h.OpenSubKey(PassphraseKey))
                    return k?.GetValue(PassphraseValue) as string;
            }
            catch { return null; }
        }

        public static string DecryptPassword(SfSqlSettings sql, string vaultName)
        {
            // Returns an empty password for Windows authentication or when no encrypted password
            // is stored, without touching the passphrase.
            if (sql.WindowsAuth || string.IsNullOrEmpty(sql.PasswordEnc)) return "";
            string passphrase = null;
            // The passphrase stays null unless the settings ask for the machine passphrase. In
            // that case a missing or empty value throws instead of attempting decryption.
            if (sql.UseMachinePassphrase)
            {
                passphrase = MachinePassphrase();
                if (string.IsNullOrEmpty(passphrase))
                    throw new InvalidOperationException(
                        @"SerialForge: machine passphrase missing (HKLM\SOFTWARE\VeltaVio\SerialForge\Passphrase)");
            }
            return SfCrypto.Decrypt(sql.PasswordEnc, vaultName, passphrase);
        }

        public static ISfCounterStore CreateStore(SfSettings s, EPDM.Interop.epdm.IEdmVault5 vault)
        {
            // Only the SqlServer backend uses SQL. Every other backend value falls through to the
            // vault dictionary named in the settings.
            if (s.Store.Backend == SfBackend.SqlServer)
                return new SfSqlCounterStore(
                    SfSqlCounterStore.BuildConnectionString(s.Store.Sql, DecryptPassword(s.Store.Sql, vault.Name)),
                    s.Store.Sql.Schema);
            return new SfDictCounterStore(new SfPdmDictionary(vault, s.Store.DictionaryName));
        }

        public static SfNamingEngine CreateEngine(SfSettings s, EPDM.Interop.epdm.IEdmVault5 vault,
                                                  int parentWnd, bool preview)
        {
            // The real store is created even in preview, so SQL password decryption and its
            // exceptions still happen there.
            ISfCounterStore store = CreateStore(s, vault);
            ISfCounterStore serial = new SfPdmSerialStore(vault, parentWnd);
            // In preview the counter store is wrapped around the real one, while the serial store
            // is replaced entirely by SfPreviewSerial.
            if (preview) { store = new SfPreviewCounterStore(store); serial = new SfPreviewSerial(); }
            return new SfNamingEngine(s, store, serial, new SfPdmVaultQuery(vault)) { User = UserName(vault) };
        }

        public static string UserName(EPDM.Interop.epdm.IEdmVault5 v)
        { try { return PdmVault.CurrentUser(v).Name; } catch { return System.Environment.UserName; } }

        /// <summary>Dosyanın birden fazla konumu varsa onu içeren (varsa adaylardan) ilk klasör.</summary>
        public static EPDM.Interop.epdm.IEdmFolder5 FolderFor(EPDM.Interop.epdm.IEdmVault5 v,
            EPDM.Interop.epdm.IEdmFile5 file, params int[] candidates)
        {
            // Walks every folder that holds the file and returns the first one whose ID matches a
            // candidate, otherwise the first folder seen. For example, a file in folders 12 and 40
            // with candidates (0, 40) yields 40, and with no candidates yields 12. The result is
            // null if no folder was reached before an error.
            EPDM.Interop.epdm.IEdmFolder5 first = null;
            try
            {
                EPDM.Interop.epdm.IEdmPos5 p = file.GetFirstFolderPosition();
                while (p != null && !p.IsNull)
                {
                    EPDM.Interop.epdm.IEdmFolder5 f = file.GetNextFolder(p);
                    if (f == null) continue;
                    if (first == null) first = f;
                    // Zero or negative candidates are ignored, so empty ID slots in command data
                    // never match.
                    if (candidates.Any(c => c > 0 && c == f.ID)) return f;
                }
            }
            catch { }
            return first;
        }

        /// <summary>Eklenti komut argümanlarından dosya listesi (kayıt bilgisiyle, tekrarsız).</summary>
        public static List<(EPDM.Interop.epdm.IEdmFile5 File, EPDM.Interop.epdm.IEdmFolder5 Folder)>
            Files(EPDM.Interop.epdm.IEdmVault5 v, EPDM.Interop.epdm.EdmCmdData[] data)
        {
            var list = new List<(EPDM.Interop.epdm.IEdmFile5, EPDM.Interop.epdm.IEdmFolder5)>();
            // Deduplicates by file ID, so when a file appears twice the folder from its first
            // entry is kept.
            var seen = new HashSet<int>();
            foreach (EPDM.Interop.epdm.EdmCmdData d in data ?? new EPDM.Interop.epdm.EdmCmdData[0])
            {
                try
                {
                    EPDM.Interop.epdm.IEdmFile5 f = null;
                    EPDM.Interop.epdm.IEdmFolder5 folder = null;
                    //  Önce yol (v7 — v5'te yok), sonra kimlik.
                    if (!string.IsNullOrEmpty(d.mbsStrData1) && System.IO.Path.HasExtension(d.mbsStrData1))
                        try { f = ((EPDM.Interop.epdm.IEdmVault7)v).GetFileFromPath(d.mbsStrData1, out folder); }
                        catch { f = null; }
                    if (f == null && d.mlObjectID1 > 0)
                    {
                        try { f = v.GetObject(EPDM.Interop.epdm.EdmObjectType.EdmObject_File, d.mlObjectID1)
                                 as EPDM.Interop.epdm.IEdmFile5; }
                        catch { f = null; }
                        // ID2 to ID4 of the entry are offered as candidate folders for a file
                        // found by ID.
                        if (f != null) folder = FolderFor(v, f, d.mlObjectID2, d.mlObjectID3, d.mlObjectID4);
                    }
                    if (f == null || !seen.Add(f.ID)) continue;
                    try { f.Refresh(); } catch { }
                    // When the path lookup gave no folder, the file's first folder is used.
                    list.Add((f, folder ?? FolderFor(v, f)));
                }
                catch (Exception ex) { Log.Warn("SerialForge: seçim çözümlenemedi: " + ex.Message); }
            }
            return list;
        }

        /// <summary>Komut bağlamından hedef klasör: önce argüman yolu, sonra argüman kimliği, sonra geçerli klasör.</summary>
        public static EPDM.Interop.epdm.IEdmFolder5 TargetFolder(EPDM.Interop.epdm.IEdmVault5 v,
            EPDM.Interop.epdm.EdmCmdData[] data, int currentFolderId)
        {
            // For each entry it tries the path as a folder, then ID1, then ID2. The first folder
            // resolved from any entry wins, and currentFolderId is used only when no entry
            // resolves. The result is null if that lookup also fails.
            foreach (EPDM.Interop.epdm.EdmCmdData d in data ?? new EPDM.Interop.epdm.EdmCmdData[0])
            {
                if (!string.IsNullOrEmpty(d.mbsStrData1))
                    try
                    {
                        // A trailing backslash is removed first, so "C:\Vault\Parts\" is looked up
                        // as "C:\Vault\Parts".
                        var f = ((EPDM.Interop.epdm.IEdmVault7)v).GetFolderFromPath(d.mbsStrData1.TrimEnd('\\'));
                        if (f != null) return f;
                    }
                    catch { }
                if (d.mlObjectID1 > 0 && (string.IsNullOrEmpty(d.mbsStrData1) || !System.IO.Path.HasExtension(d.mbsStrData1)))
                {   //  Yol bir dosyayı gösteriyorsa kimlik klasör kimliği değildir — atla.
                    EPDM.Interop.epdm.IEdmFolder5 f = null;
                    try { f = PdmVault.Folder(v, d.mlObjectID1); } catch { }
                    if (f != null) return f;
                }
                // A folder selected in the file list comes with ID1 = 0 and its own ID in ID2.
                if (d.mlObjectID1 == 0 && d.mlObjectID2 > 0)
                    try { var f = PdmVault.Folder(v, d.mlObjectID2); if (f != null) return f; } catch { }
            }
            try { return PdmVault.Folder(v, currentFolderId); } catch { return null; }
        }

        public static List<string> VariableNames(EPDM.Interop.epdm.IEdmVault5 v)
        {
            // On an enumeration error the names collected so far are still returned, after a
            // warning is logged.
            var list = new List<string>();
            try
            {
                EPDM.Interop.epdm.IEdmVariableMgr5 vm = (EPDM.Interop.epdm.IEdmVariableMgr5)v;
                EPDM.Interop.epdm.IEdmPos5 p = vm.GetFirstVariablePosition();
                while (p != null && !p.IsNull)
                {
                    EPDM.Interop.epdm.IEdmVariable5 variable = vm.GetNextVariable(p);
                    if (variable != null) list.Add(variable.Name);
                }
            }
            catch (Exception ex) { Log.Warn("Değişken listesi okunamadı: " + ex.Message); }
            // Sorted case-insensitively in the current culture, so "weight", "Material" and "Code"
            // come back as Code, Material, weight.
            return list.OrderBy(x => x, System.StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
