/*
 * Wraps a PDM vault for the auto-publish loop: it reads a source file's metadata and card values,
 * fetches its latest copy, writes an output file back into the vault, links it to its sources and
 * records what was published. CreateSource builds an ApSource whose ReadVar reads card values
 * lazily through one shared enumerator and caches them, and whose Release closes that enumerator.
 * Put then adds a new file or locks and overwrites an existing one, links and fills its card, and
 * checks it in. If any step fails, it undoes a lock it took itself. LastPublishedVersion and
 * MarkPublished keep a per-vault dictionary keyed by profile and file ID, so the loop can skip
 * versions it has already published.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;
using Sofa.Core.Logging;
using Sofa.Pdm;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// EPDM'e <c>Sofa.Pdm</c> seam'i üzerinden konuşan `IApVault` — döngü bunu görür,
    /// EPDM.Interop'u doğrudan değil.
    /// </summary>
    internal sealed class ApPdmVault : IApVault
    {
        /// <summary>Vault başına yayın sicili: anahtar "{profil}|{dosyaID}",
        /// değer "{version}|{zaman}". Dosyanın iş kurallarına (revizyon prefix'i) DOKUNMAZ.</summary>
        public const string LedgerDict = "SofaLorriTix.AutoPublish.Ledger";

        /// <summary>
        /// Opaque flag values passed to GetFileCopy and UnlockFile; GetRefsLatestFlag is OR-ed in
        /// only when ReferencesLatest is set.
        /// </summary>
        private const int GetLatestFlags = 4;
        private const int GetRefsLatestFlag = 16;
        private const int UnlockFlags = 128;

        private readonly IEdmVault5 _vault;
        private readonly ApGeneral _general;
        private readonly int _hwnd;
        private string _user;
        /// <summary>
        /// -1 until UserName first succeeds in reading the vault user; lock-ownership checks
        /// compare against it.
        /// </summary>
        private int _userId = -1;

        public ApPdmVault(IEdmVault5 vault, ApGeneral general, int parentWnd = 0)
        {
            _vault = vault;
            _general = general ?? new ApGeneral();
            _hwnd = parentWnd;
        }

        public string RootPath => _vault.RootFolderPath;

        public string UserName
        {
            get
            {
                // Resolved once and cached; on failure it falls back to the Windows login name,
                // and _userId stays -1, so no later retry happens.
                if (_user == null)
                {
                    try
                    {
                        IEdmUser5 u = PdmVault.CurrentUser(_vault);
                        _user = u.Name;
                        _userId = u.ID;
                    }
                    catch { _user = Environment.UserName; }
                }
                return _user;
            }
        }

        public ApSource CreateSource(IEdmFile5 file, int folderId)
        {
            IEdmFolder5 f = PdmVault.Folder(_vault, folderId);
            var s = new ApSource
            {
                FileId = file.ID,
                FolderId = folderId,
                LocalPath = file.GetLocalPath(folderId),
                FolderPath = f?.LocalPath ?? Path.GetDirectoryName(file.GetLocalPath(folderId)),
                Revision = file.CurrentRevision ?? "",
                Version = file.CurrentVersion
            };

            try { s.State = file.CurrentState?.Name ?? ""; }
            catch { s.State = ""; }

            string ext = (Path.GetExtension(s.LocalPath) ?? "").ToLowerInvariant();
            // Only part and assembly files get a configuration list; other files leave
            // Configurations as ApSource initialises it.
            if (ext == ".sldprt" || ext == ".sldasm")
            {
                // "@" = nominal
                s.Configurations = PdmVars.Configurations(file).Where(c => c != "@").ToList();
            }

            try
            {
                if (file.IsLocked)
                {
                    // yerel bir lock (kullanıcı + makine) başkasının kilidi sayılmaz
                    string me = UserName;
                    bool own = file.LockedByUserID == _userId
                               && string.Equals(file.LockedOnComputer, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                    // LockedBy stays empty for unlocked files and for our own lock, and GetLatest
                    // relies on that to tell them apart.
                    if (!own) s.LockedBy = (file.LockedByUser?.Name ?? "?") + "@" + file.LockedOnComputer;
                }
            }
            catch { /* lock bilgisi okunamadıysa hatayı sürece yedirmiyorum */ }

            // kart belleği dosya başına bir kez açılır; Release() bırakır
            var cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            IEdmEnumeratorVariable5 en = null;
            s.ReadVar = (name, cfg) =>
            {
                string key = (cfg ?? "@") + "\u0001" + name;
                if (cache.TryGetValue(key, out string hit)) return hit;
                string val = null;
                try
                {
                    // The enumerator is created on the first uncached read and reused by every
                    // later read on this source.
                    en = en ?? file.GetEnumeratorVariable("");
                    object v = null;
                    bool ok = en is IEdmEnumeratorVariable8 v8
                        ? v8.GetVarFromDb(name, cfg ?? "@", ref v)
                        : en.GetVar(name, cfg ?? "@", out v);
                    if (!ok || v == null)
                    {
                        // nominal: "@" yoksa dosyanın varsayılan konfigürasyonundan okunur
                        if ((cfg ?? "@") == "@") ok = en.GetVar(name, "", out v);
                    }
                    if (ok && v != null) val = Convert.ToString(v, CultureInfo.CurrentCulture);
                }
                catch { val = null; }
                // Failures are cached as null too, so a missing variable is queried only once per
                // source.
                cache[key] = val;
                return val;
            };
            s.Release = () =>
            {
                try { (en as IEdmEnumeratorVariable8)?.CloseFile(false); } catch { }
            };
            return s;
        }

        public string GetLatest(ApSource source)
        {
            IEdmFile5 f = PdmVault.File(_vault, source.FileId);
            if (f == null) throw new ApException($"File not found in vault: {source.FileName}");
            string local = f.GetLocalPath(source.FolderId); // fiili indirme yolu (kart/vault ayrışmasına dayanıklı)
            // An empty LockedBy on a locked file means our own lock, so the local working copy is
            // returned without being overwritten.
            if (f.IsLocked && string.IsNullOrEmpty(source.LockedBy))
            {
                // kilit bizde: yerel çalışma kopyasının üzerine yazmak yerine olduğu gibi kullanırım
                return local;
            }
            // Passed by reference as requested version 0, together with the source folder ID, to
            // GetFileCopy.
            object version = 0;
            object folderId = source.FolderId;
            int flags = GetLatestFlags
                        | (_general.ReferencesLatest ? GetRefsLatestFlag : 0);
            f.GetFileCopy(_hwnd, ref version, ref folderId, flags, "");
            return local;
        }

        public ApPutResult Put(ApPutRequest req)
        {
            IEdmFolder5 folder = EnsureFolder(req.Folder);
            IEdmFile5 existing = TryGetFile(folder, req.FileName);

            // "Skip" is compared case-insensitively and only matters when the file already exists;
            // a new file is always added.
            if (existing != null && string.Equals(req.Overwrite, "Skip", StringComparison.OrdinalIgnoreCase))
                return new ApPutResult { Action = "Skipped", Path = req.TargetPath };

            IEdmFile5 target = null;
            bool added = false;
            // Set only when this call took the lock, so the catch block never undoes a lock the
            // user already held.
            bool locked = false;
            try
            {
                if (existing == null)
                {
                    // AddFile: kasadaki veriyi temp dosyayla besler ve yerel copy'ye taşır
                    int id = folder.AddFile(_hwnd, req.TempFile, req.FileName, 0);
                    target = PdmVault.File(_vault, id) ?? throw new ApException($"AddFile returned no file: {req.FileName}");
                    added = true;
                }
                else
                {
                    target = existing;
                    // Refreshes the lock state before it is checked, because the object came from
                    // GetFile and the lock may have changed since.
                    target.Refresh();
                    if (target.IsLocked)
                    {
                        // başkasının kilidi varsa sessizce üzerine yazmak yasak
                        string me = UserName;
                        // This uses the same own-lock rule as CreateSource: our user ID and this
                        // machine's name, compared case-insensitively.
                        bool own = target.LockedByUserID == _userId
                                   && string.Equals(target.LockedOnComputer, Environment.MachineName, StringComparison.OrdinalIgnoreCase);
                        if (!own)
                            throw new ApException($"Output is checked out by {(target.LockedByUser?.Name ?? "?")}@{target.LockedOnComputer}: {req.FileName}");
                    }
                    else
                    {
                        target.LockFile(folder.ID, _hwnd, 0);
                        locked = true;
                    }

                    string local = target.GetLocalPath(folder.ID);
                    // Clears attributes such as read-only on the working copy so that File.Copy
                    // can overwrite it.
                    if (File.Exists(local)) File.SetAttributes(local, FileAttributes.Normal);
                    File.Copy(req.TempFile, local, overwrite: true);
                }

                // Links and card values are applied before check-in, so they are part of the same
                // unlock.
                foreach (var src in req.LinkSources ?? new List<ApSource>())
                    Link(target, src);

                if (req.Variables != null && req.Variables.Count > 0)
                    SetVariables(target, req.Variables);

                // Both added and updated files are checked in with the request comment, or an
                // empty one if it is null.
                target.UnlockFile(_hwnd, req.Comment ?? "", UnlockFlags, null);
            }
            catch
            {
                // bu çalıştırmada alınan kilidi yarım durumda bırakmamak için geri al
                if (locked)
                {
                    try { target.UndoLockFile(_hwnd, true); } catch { }
                }
                // Rethrows the original exception after the best-effort undo, and any failure of
                // the undo itself is swallowed.
                throw;
            }

            return new ApPutResult { Action = added ? "Added" : "Updated", Path = req.TargetPath };
        }

        /// <summary>Çıktı → kaynak bağlantısı.</summary>
        private static void Link(IEdmFile5 output, ApSource source)
        {
            // Null sources and non-positive file IDs are ignored.
            if (source == null || source.FileId <= 0) return;
            var cr = (IEdmEnumeratorCustomReference6)output;
            IEdmPos5 pos = cr.GetFirstRefPosition();
            int cid = 0, cfolder = 0;
            // Walks the existing custom references, and an existing reference to the same file ID
            // stops the method before a duplicate is added.
            while (pos != null && !pos.IsNull)
            {
                cr.GetNextRef(pos, ref cid, ref cfolder);
                if (cid == source.FileId) return; // zaten bağlı (bir önceki çalışmanın kalıntısı)
            }
            cr.AddReference2(source.FileId, source.FolderId, 1);
        }

        /// <summary>Kart değerlerini yazar. Kartta kontrolü olmayan değişkenler
        /// yazılmaz, uyarı olarak loglanır.</summary>
        private static void SetVariables(IEdmFile5 output, Dictionary<string, string> values)
        {
            // Variables whose control is not on the output's card are collected once up front;
            // they are logged together and skipped in the write loop.
            var drop = values.Keys.Where(k => !OnCard(output, k)).ToList();
            if (drop.Count > 0)
                Log.Warn($"AutoPublish: \"{Path.GetExtension(output.Name)}\" kartında olmayan değişkenler yazılamadı: {string.Join(", ", drop)}");

            IEdmEnumeratorVariable5 e = output.GetEnumeratorVariable("");
            try
            {
                foreach (var kv in values)
                {
                    if (drop.Contains(kv.Key)) continue;
                    try
                    {
                        // A null value is written as an empty string, always to the nominal "@"
                        // configuration.
                        object v = kv.Value ?? "";
                        e.SetVar(kv.Key, "@", ref v, true);
                    }
                    catch (COMException) { /* bazı kart tipleri yazılamaz — çıktı yine de üretildi */ }
                }
            }
            finally
            {
                // Newer enumerators are closed with a commit; older ones are flushed, and any
                // error from the flush is ignored.
                if (e is IEdmEnumeratorVariable8 v8) v8.CloseFile(true);
                else { try { e.Flush(); } catch { } }
            }
        }

        /// <summary>Kartta <c>variable</c> adını taşıyan alan var mı? Kart bulunamazsa YAZMA;
        /// beklenmeyen bir hatada güvenli taraf: YAZ.</summary>
        private static bool OnCard(IEdmFile5 file, string variable)
        {
            try
            {
                // Only the file's first folder is consulted; its card is looked up by the
                // extension without the dot, so "X.pdf" uses card "pdf".
                IEdmPos5 pos = file.GetFirstFolderPosition();
                IEdmFolder6 folder = pos.IsNull ? null : file.GetNextFolder(pos) as IEdmFolder6;
                IEdmCard5 card;
                try { card = folder?.GetCard((Path.GetExtension(file.Name) ?? "").TrimStart('.')); }
                catch (COMException) { return false; }
                if (card == null) return false;
                object vn = variable;
                // A control ID of 0 means the card has no control for this variable name.
                return card.GetControlID(ref vn) != 0;
            }
            catch { return true; /* kart durumu belirsiz — veri kaybetmemek için yaz */ }
        }

        /// <summary>Hedef klasörü döndürür — eksik alt zincir oluşturulur.</summary>
        private IEdmFolder5 EnsureFolder(string path)
        {
            IEdmFolder5 existing = null;
            // A lookup error is treated like a missing folder, so creation is attempted.
            try { existing = _vault.GetFolderFromPath(path); } catch (COMException) { }
            if (existing != null) return existing;

            string root = ApNaming.Normalize(_vault.RootFolderPath);
            if (!ApNaming.IsInside(path, root))
                throw new ApException($"Target folder is outside the vault: {path}");
            // Strips the root to get a relative path; with normalized root "C:\Vault" and path
            // "C:\Vault\Out\A", rel becomes "Out\A", and the missing parts of that chain are
            // created under the root.
            string rel = ApNaming.Normalize(path).Substring(root.Length).TrimStart('\\');
            return PdmFolders.EnsurePath(_vault.RootFolder, rel, _hwnd);
        }

        private static IEdmFile5 TryGetFile(IEdmFolder5 folder, string name)
        {
            // Any error, including a missing file, returns null, and Put then takes the add path.
            try { return folder.GetFile(name); }
            catch { return null; }
        }

        // ── Sicil (altyapı) ──────────────────────────────────────────

        public int LastPublishedVersion(string profile, ApSource source)
        {
            try
            {
                string v = PdmVault.DictGet(_vault, LedgerDict, LedgerKey(profile, source));
                if (string.IsNullOrEmpty(v)) return 0;
                // Only the version part before the first "|" is parsed; "12|…" gives 12, while an
                // empty, unparsable or unreadable entry gives 0.
                return int.TryParse(v.Split('|')[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int n) ? n : 0;
            }
            catch
            {
                return 0;
            }
        }

        public void MarkPublished(string profile, ApSource source)
        {
            // Stores the source's current version and the local time in the sortable "s" format,
            // replacing any earlier entry for the key.
            PdmVault.DictSet(_vault, LedgerDict, LedgerKey(profile, source),
                             source.Version.ToString(CultureInfo.InvariantCulture) + "|"
                             + DateTime.Now.ToString("s", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// The profile is trimmed and a null profile becomes empty, so " Pdf " with file 42 gives
        /// "Pdf|42".
        /// </summary>
        private static string LedgerKey(string profile, ApSource s)
            => (profile ?? "").Trim() + "|" + s.FileId.ToString(CultureInfo.InvariantCulture);
    }
}
