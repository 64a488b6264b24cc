/*
 * Carries out a naming plan on one vault file in a fixed order: rename the file, rename the
 * drawings that reference it to the new base name, then write its variables. The drawing list is
 * read before the rename because filtering uses the old base name. A failed file rename stops
 * everything. Drawing failures only add warnings, and variable failures are warnings once a rename
 * has taken place. COM calls run through Retry, which retries failures other than permission and
 * locked-by-other errors. Variable writing checks the file out when needed and always tries to
 * release a lock it took.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// Result of Apply: Ok and Error describe hard failure, Warnings collect tolerated problems and
    /// Done lists completed steps as localized text.
    /// </summary>
    internal sealed class SfExecResult
    {
        public bool Ok = true;
        public string Error;
        public List<string> Warnings = new List<string>();
        public List<string> Done = new List<string>();
    }

    /// <summary>
    /// Planı gerçeğe uygular. Sıra BİLİNÇLİ:
    /// 1) Dosyayı yeniden adlandır.
    /// 2) Teknik çizimleri yeni ADIN aynısına yeniden adlandır.
    /// 3) Değişkenleri yaz.
    ///
    /// Hata yönetimi: <c>E_PERMISSION</c> ve <c>E_LOCKED_BY_OTHER</c> dışındaki
    /// COM hataları yeniden denenir.
    /// </summary>
    internal sealed class SfExecutor
    {
        /// <summary>
        /// COM error codes that Retry never retries, since repeating the call would get the same
        /// refusal.
        /// </summary>
        private const uint E_PERMISSION = 0x8004020B;
        private const uint E_LOCKED_BY_OTHER = 0x80040270;
        /// <summary>
        /// Flag value passed to the fallback check-in when the normal check-in throws.
        /// </summary>
        private const int UnlockIgnoreRefs = 128;

        private readonly IEdmVault5 _v;
        private readonly SfOptions _options;
        private readonly int _wnd;
        /// <summary>
        /// -1 means the current user's ID has not been looked up yet; see MyId.
        /// </summary>
        private int _myId = -1;

        public SfExecutor(IEdmVault5 vault, SfOptions options, int parentWnd)
        {
            _v = vault;
            // A null options argument falls back to default options.
            _options = options ?? new SfOptions();
            _wnd = parentWnd;
        }

        public SfExecResult Apply(SfPlan plan)
        {
            var r = new SfExecResult();
            var fileItem = plan.File as SfPdmFile;
            if (fileItem == null) { r.Ok = false; r.Error = "Invalid plan"; return r; }
            IEdmFile5 f = fileItem.File;
            // 0 when the file has no folder object; that disables the drawing lookup and the local
            // copy step.
            int folderId = fileItem.FolderObj?.ID ?? 0;

            // Example: OldName "Part.sldprt" gives oldBase "Part". It is used to keep only
            // same-named drawings.
            string oldBase = Path.GetFileNameWithoutExtension(plan.OldName);
            var drawings = new List<IEdmReference5>();
            // Drawings are collected before the rename, while the component still has its old
            // name.
            if (plan.Rename && plan.Drawings != SfDrawingMode.None && folderId > 0)
            {
                try
                {
                    drawings = PdmRefs.Drawings(f, folderId);

                    // Example: for oldBase "Part", "part.slddrw" is kept (case-insensitive) and
                    // "Part-A.slddrw" is dropped.
                    if (plan.Drawings == SfDrawingMode.SameNameOnly)
                        drawings = drawings
                            .Where(d => string.Equals(Path.GetFileNameWithoutExtension(d.Name ?? ""),
                                                      oldBase, StringComparison.OrdinalIgnoreCase))
                            .ToList();
                }
                catch (Exception ex)
                {
                    // A failed drawing lookup leaves the list empty and only warns, so the
                    // component rename still goes ahead.
                    r.Warnings.Add(L.F("SF.Exec.DrawingsReadFailed",
                        Sofa.Pdm.PdmVault.Describe(ex)));
                }
            }

            // --- 1. komponent ---
            if (plan.Rename)
            {
                try
                {
                    Rename(f, folderId, plan.NewName);
                    r.Done.Add(L.F("SF.Exec.Renamed", plan.OldName, plan.NewName));
                }
                catch (Exception ex)
                {
                    // Returning here means neither drawings nor variables are touched after a
                    // failed component rename.
                    r.Ok = false;
                    r.Error = L.F("SF.Exec.RenameFailed", plan.OldName, plan.NewName, Sofa.Pdm.PdmVault.Describe(ex));
                    Log.Error("SerialForge RenameEx başarısız: " + plan.OldName + " → " + plan.NewName, ex);
                    return r;
                }

                // --- 2. çizimler ---
                foreach (IEdmReference5 d in drawings)
                {
                    try
                    {
                        // Each drawing is handled in its own try, so one failure becomes a warning
                        // and the loop goes on.
                        IEdmFile5 dwg = d.File;
                        if (dwg == null) continue;
                        // Keeps the drawing's own extension: NewBase "P-0042" and "Part.slddrw"
                        // give "P-0042.slddrw".
                        string newDwgName = plan.NewBase + Path.GetExtension(dwg.Name);
                        // A drawing that already has the target name is skipped without a rename
                        // or a Done entry.
                        if (string.Equals(dwg.Name, newDwgName, StringComparison.OrdinalIgnoreCase)) continue;

                        // If the reference has no folder, it is resolved from the drawing and the
                        // reference's folder ID; a null result skips the clash check and renames
                        // with folder ID 0.
                        IEdmFolder5 folder = d.Folder ?? SfPdm.FolderFor(_v, dwg, d.FolderID);
                        // An existing file with the target name in that folder is not overwritten;
                        // the drawing is skipped with a warning.
                        if (folder != null && Exists(folder, newDwgName))
                        {
                            r.Warnings.Add(L.F("SF.Exec.DrawingExists", newDwgName));
                            continue;
                        }
                        string old = dwg.Name;
                        Rename(dwg, folder?.ID ?? 0, newDwgName);
                        r.Done.Add(L.F("SF.Exec.Renamed", old, newDwgName));
                    }
                    catch (Exception ex)
                    {
                        r.Warnings.Add(L.F("SF.Exec.DrawingFailed", d.Name, Sofa.Pdm.PdmVault.Describe(ex)));
                    }
                }
            }

            // --- 3. değişkenler ---
            if (plan.Vars.Count > 0)
            {
                List<string> varErrors = WriteVars(f, folderId, plan.Vars);
                // Variable errors mark the plan failed only when no rename was requested;
                // otherwise they become warnings.
                if (varErrors.Count > 0)
                {
                    // Rename başarılıysa varlık zaten yeni isimde — yazılamayan değişken
                    // başarısızlık DEĞİL, uyarı.
                    if (!plan.Rename) { r.Ok = false; r.Error = string.Join("; ", varErrors); }
                    else r.Warnings.AddRange(varErrors);
                }
                else r.Done.Add(L.F("SF.Exec.VarsWritten", plan.Vars.Count));
            }
            return r;
        }

        /// <summary>
        /// Any COM error while looking up the name counts as "does not exist".
        /// </summary>
        private static bool Exists(IEdmFolder5 folder, string name)
        {
            try { return folder.GetFile(name) != null; } catch (COMException) { return false; }
        }

        private int MyId
        {
            get
            {
                if (_myId < 0)
                {
                    // If the lookup throws, 0 is cached, so it is never retried and LockedByMe
                    // then compares lock owners against 0.
                    try { _myId = Sofa.Pdm.PdmVault.CurrentUser(_v).ID; }
                    catch { _myId = 0; }
                }
                return _myId;
            }
        }

        private bool LockedByMe(IEdmFile5 f)
        {
            try
            {
                // A lock counts as ours only when both the user ID and the computer name match; a
                // checkout by the same user on another machine counts as someone else's. Any
                // exception gives false.
                return f.IsLocked
                    && f.LockedByUserID == MyId
                    && string.Equals(f.LockedOnComputer, Environment.MachineName,
                                     StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        private void Rename(IEdmFile5 f, int folderId, string newName)
        {
            // A file locked by anyone else is refused before any vault change is attempted.
            if (f.IsLocked && !LockedByMe(f))
                throw new InvalidOperationException(L.F("SF.Exec.LockedBy", f.Name, SafeUser(f)));

            // Runs only when the options ask for it and a real folder ID is known.
            if (_options.GetLocalCopyBeforeRename && folderId > 0)
            {
                EnsureLocalCopy(f, folderId);
            }

            // The rename goes through IEdmFile6, so the file object must support that interface.
            Retry(delegate
            {
                ((IEdmFile6)f).RenameEx(_wnd, newName, 0);
            }, f.Name, "RenameEx");

            // The file is refreshed so its properties read the new name; a failed refresh is
            // ignored.
            try { f.Refresh(); } catch { }
        }

        private static string SafeUser(IEdmFile5 f)
        {
            try { return f.LockedByUser?.Name ?? "?"; } catch { return "?"; }
        }

        /// <summary>
        /// Yerel kopya yoksa çek.
        /// </summary>
        private void EnsureLocalCopy(IEdmFile5 f, int folderId)
        {
            // Any failure here is only logged, so the rename that follows still runs.
            try
            {
                string local = f.GetLocalPath(folderId);
                // A local copy that already exists on disk is not fetched again.
                if (!string.IsNullOrEmpty(local) && File.Exists(local)) return;
                object version = 0; object pathOrFolderId = folderId;
                f.GetFileCopy(_wnd, ref version, ref pathOrFolderId, 0, null);
            }
            catch (Exception ex)
            {
                Log.Warn("SerialForge yerel kopya alınamadı: " + f.Name + " — " + ex.Message);
            }
        }

        private void Retry(Action a, string item, string what)
        {
            // At least one attempt is always made. Example: LockRetries 3 means attempts 1 and 2
            // log a warning and sleep, and a failure on attempt 3 is rethrown.
            int attempts = Math.Max(1, _options.LockRetries);
            for (int n = 1; ; n++)
            {
                try { a(); return; }
                catch (COMException ex)
                {
                    // ErrorCode is a signed HRESULT; the unchecked cast lets it be compared with
                    // the uint constants.
                    uint code = unchecked((uint)ex.ErrorCode);
                    // Only COMException is caught; any other exception leaves on the first
                    // attempt.
                    if (code == E_PERMISSION || code == E_LOCKED_BY_OTHER || n >= attempts) throw;
                    Log.Warn("SerialForge " + what + " deneme " + n + "/" + attempts + " (" + item + "): " + PdmFiles.Describe(ex));
                    // The delay between attempts is at least 50 ms, whatever the options say.
                    Thread.Sleep(Math.Max(50, _options.RetryDelayMs));
                }
            }
        }

        /// <summary>
        /// Returns the list of error messages, which is empty on full success. Locking, writing and
        /// check-in problems are recorded as messages rather than thrown.
        /// </summary>
        public List<string> WriteVars(IEdmFile5 file, int folderId, IList<SfVarWrite> vars)
        {
            var errors = new List<string>();
            // True only while this method holds a lock it took itself; the finally block relies on
            // it to release that lock.
            bool weLocked = false;
            try
            {
                // A file locked by someone else gets no writes at all; one error is returned.
                if (file.IsLocked && !LockedByMe(file))
                {
                    errors.Add(L.F("SF.Exec.LockedBy", file.Name, SafeUser(file)));
                    return errors;
                }
                // A file we already hold locked is written as it is and left locked; only a lock
                // taken here is checked in.
                if (!file.IsLocked)
                {
                    Retry(delegate { file.LockFile(folderId, _wnd); }, file.Name, "LockFile");
                    weLocked = true;
                }

                var ev = file.GetEnumeratorVariable();
                int written = 0;
                // "@" is removed here because it is added back as the first target below, so it is
                // never written twice.
                var configs = PdmVars.Configurations(file).Where(c => c != "@").ToList();
                foreach (SfVarWrite w in vars)
                {
                    List<string> targets;
                    if (!w.AllConfigs)
                    {
                        // null/boş Config = ortak yapılandırma ("@").
                        targets = new List<string> { string.IsNullOrEmpty(w.Config) ? "@" : w.Config };
                    }
                    else
                    {
                        // Example: configurations "Default" and "Alt" give the targets "@",
                        // "Default", "Alt".
                        targets = configs.Prepend("@").ToList();
                    }
                    foreach (string cfg in targets)
                    {
                        // A null value is written as an empty string.
                        object value = w.Value ?? "";
                        // A failed write of one variable and configuration is recorded and the
                        // remaining writes go ahead.
                        try { ev.SetVar(w.Variable, cfg, ref value); written++; }
                        catch (Exception ex) { errors.Add(L.F("SF.Exec.BatchError", Sofa.Pdm.PdmVault.Describe(ex), w.Variable + "[" + cfg + "]")); }
                    }
                }
                ((IEdmEnumeratorVariable8)ev).CloseFile(true);

                // weLocked is cleared only after a successful check-in; if CheckIn throws, the
                // finally block undoes the checkout instead.
                if (weLocked)
                {
                    CheckIn(file);
                    weLocked = false;
                }
            }
            catch (Exception ex)
            {
                errors.Add(L.F("SF.Exec.VarsFailed", file.Name, Sofa.Pdm.PdmVault.Describe(ex)));
                Log.Error("SerialForge değişken yazımı başarısız: " + file.Name, ex);
            }
            finally
            {
                // Reached after an early error or a failed check-in; the checkout is then undone
                // so the file is not left locked.
                if (weLocked)
                {
                    try { file.UndoLockFile(_wnd, false); }
                    catch (Exception ex)
                    {
                        errors.Add(L.F("SF.Exec.StillLocked", file.Name));
                        Log.Error("SerialForge UndoLockFile başarısız: " + file.Name, ex);
                    }
                }
            }
            return errors;
        }

        private void CheckIn(IEdmFile5 file)
        {
            // A blank option falls back to the comment "SerialForge".
            string comment = string.IsNullOrWhiteSpace(_options.CheckInComment) ? "SerialForge" : _options.CheckInComment;
            // The normal check-in uses the retry rules first; only if it still throws a
            // COMException is the IgnoreRefs flag tried, and a failure there propagates.
            try { Retry(delegate { file.UnlockFile(_wnd, comment, 0); }, file.Name, "UnlockFile"); }
            catch (COMException ex)
            {
                Log.Warn("SerialForge normal check-in başarısız, IgnoreReferences ile deneniyor: "
                         + file.Name + " — " + PdmFiles.Describe(ex));
                Retry(delegate { file.UnlockFile(_wnd, comment, UnlockIgnoreRefs); }, file.Name, "UnlockFile(IgnoreRefs)");
            }

            // UnlockFile döndükten sonra kilit hemen boşalmayabilir: kısa bekleme + Refresh ile kontrol.
            for (int i = 0; i < 6; i++)
            {
                try { file.Refresh(); } catch { }
                if (!file.IsLocked) return;
                Thread.Sleep(Math.Max(50, _options.RetryDelayMs));
            }
            // Worst case the loop waits six retry delays; a lock that is still there makes CheckIn
            // throw, and WriteVars then undoes the checkout.
            if (file.IsLocked) throw new InvalidOperationException(L.F("SF.Exec.StillLocked", file.Name));
        }
    }
}
