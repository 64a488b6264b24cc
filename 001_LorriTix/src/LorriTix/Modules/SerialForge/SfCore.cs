/*
 * Contracts and enums for the serial numbering feature. ISfCounterStore is the counter backend,
 * with two implementations sharing one contract. ISfAtomicDictionary is the key-value primitive
 * that a dictionary-based store can use. The folder and file interfaces give the values that
 * conditions test. ISfVaultQuery checks name collisions, and ISfAdminServices groups what the
 * settings screen needs. Only declarations appear here.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace LorriTix.Modules.SerialForge
{
    #region Counter store (backend)

    /// <summary>
    /// Sayaç deposu — iki arka uç aynı sözleşme: Vault sözlüğü veya SQL Server.
    /// </summary>
    internal interface ISfCounterStore
    {
        string Describe();                  // günlük için
        /// <summary>
        /// Capability flags; callers check them before calling Release or Register.
        /// </summary>
        bool CanRelease { get; }
        bool CanRegister { get; }

        void EnsureReady();                 // SQL şemasını eylemle oluştur
        /// <summary>
        /// Allocate returns an SfAllocated, while Peek returns a nullable value, so callers of Peek
        /// must handle null.
        /// </summary>
        SfAllocated Allocate(SfAllocRequest r);
        long? Peek(SfAllocRequest r);
        bool IsUsed(string counter, string scope, long n);
        void Release(string counter, string scope, long n);
        /// <summary>
        /// Returns whether the number was recorded, along with a label and a user.
        /// </summary>
        bool Register(string counter, string scope, long n, string label, string user);
        /// <summary>
        /// Null when the counter has no value in this scope.
        /// </summary>
        long? Max(string counter, string scope);
        List<SfCounterInfo> List();
    }

    internal interface ISfAtomicDictionary
    {
        bool TryGet(string key, out string value);
        void Set(string key, string value);
        /// <summary>
        /// Unlike Set, TryAdd returns a result, so a caller can tell whether its write took effect.
        /// </summary>
        bool TryAdd(string key, string value);
        void Remove(string key);
        /// <summary>
        /// Matches on a substring of the key, not on a prefix.
        /// </summary>
        IEnumerable<KeyValuePair<string, string>> Find(string keySubstring);
        string Describe();
    }

    #endregion

    #region File-model abstractions

    /// <summary>Dosya modeli soyutlaması — SolidWorks'ten bağımsız test için.</summary>
    internal interface ISfFolder
    {
        int Id { get; }
        string Name { get; }
        string RelativePath { get; }
        /// <summary>
        /// Lets callers walk up the folder chain, as ancestor-folder conditions need.
        /// </summary>
        ISfFolder Parent { get; }
        string Var(string name);
        bool HasFile(string fileName);
        bool HasSubFolder(string name);
    }
    internal interface ISfFile
    {
        int Id { get; }
        string Name { get; }
        ISfFolder Folder { get; }
        /// <summary>
        /// File variables are read for a given configuration.
        /// </summary>
        string Var(string name, string config);
        IList<string> Configurations { get; }
    }

    /// <summary>Kasa adı sorgusu.</summary>
    internal interface ISfVaultQuery
    {
        /// <summary>
        /// exceptFileId leaves one file out of the check.
        /// </summary>
        bool FileNameExists(string fileName, int exceptFileId);
    }

    #endregion

    #region Admin services (Ayarlar ekranının bakış açıları)

    /// <summary>Ayarlar ekranının dar bakış açıları — sınıfın tamamı tek arayüz değil.</summary>
    internal interface ISfAdminServices
    {
        string VaultName { get; }
        List<string> Users();
        List<string> Groups();
        List<string> States();
        List<string> Variables();
        List<string> SerialNames();
        /// <summary>
        /// The flag chooses whether the machine passphrase takes part; HasMachinePassphrase tells
        /// whether one is available.
        /// </summary>
        string EncryptPassword(string plain, bool useMachinePassphrase);
        bool HasMachinePassphrase();
        /// <summary>
        /// Takes a plain password or null, and can create the schema while testing.
        /// </summary>
        string TestSql(SfSqlSettings sql, string plainPasswordOrNull, bool createSchema);
        /// <summary>Ayarlar ekranı için sayaç deposu (test bağlantısı + sayaç listesi).</summary>
        ISfCounterStore CreateStore(SfSettings s);
        void Save(SfSettings s);
        /// <summary>
        /// Returns name, path and context for each folder or file found, under the given
        /// JobContext.
        /// </summary>
        List<(string Name, string Path, SfContext Ctx)> Scan(SfSettings s,
            string localFolder, bool folders, bool files, bool recursive, Sofa.Core.UI.JobContext job);
        string User { get; }
    }

    #endregion

    // ------------------------------------------------------------------
    // Enums
    // ------------------------------------------------------------------

    public enum SfAllocMode { FirstFree, MaxPlusOne }
    /// <summary>
    /// Matches the two counter store backends.
    /// </summary>
    public enum SfBackend { VaultDictionary, SqlServer }
    public enum SfDrawingMode { SameNameOnly, All, None }
    public enum SfCollision { Folder, Vault, None }
    /// <summary>
    /// Where a value is written: the file, all configurations, each configuration, or the file plus
    /// each configuration.
    /// </summary>
    public enum SfVarScope { File, AllConfigs, EachConfig, FileAndEachConfig }

    /// <summary>
    /// What a condition reads; Captured and FolderVariable sit beside the file-level fields.
    /// </summary>
    public enum SfCondField
    {
        Extension, FileName, Variable, FolderPath, AncestorFolder,
        Configuration, Captured, FolderVariable
    }

    /// <summary>
    /// Comparison operators for conditions, with negated forms next to Equals and Regex.
    /// </summary>
    public enum SfCondOp
    {
        Equals, NotEquals, Contains, StartsWith,
        Regex, In, Empty, NotEmpty, NotRegex
    }

    /// <summary>"Yeni numara üretildiğinde" kipi: numara durum geçişinden ÖNCE mi, SONRA mı?</summary>
    public enum SfHookEvent { PreState, PostState }

    /// <summary>
    /// Where numbers come from: the counter store or the vault's own serial number.
    /// </summary>
    public enum SfCounterSource { Store, PdmSerial }
}
