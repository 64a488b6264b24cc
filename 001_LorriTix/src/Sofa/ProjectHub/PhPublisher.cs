/*
 * Writes generated output files into the vault beside their source. GetLatest fetches the source
 * locally and refuses when someone else has it locked. Publish takes an already prepared temp file
 * and either adds it as a new file or overwrites the local copy of an existing one. It then
 * optionally links it to the source, copies chosen variables from the source, and checks it in
 * with a comment built from a template. EnsureFolder, TryGetFile and OnCard resolve the target
 * folder, the file and the card controls that Publish relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Core.Logging;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>Çıktı dosyalarının kasaya yazılması: her format kendi dosya adıyla
    /// kaydedilir, kaynağa bağlanır ve kaynağın değerlerini kartına taşır.</summary>
    internal static class PhPublisher
    {
        /// <summary>Kaynağın son sürümünü yerele alır ve yerel yolunu döndürür.</summary>
        public static string GetLatest(IEdmVault5 vault, PhBomNode source, int parentWnd = 0)
        {
            // Refresh first so the lock state checked next is current.
            var f = (IEdmFile5)vault.GetObject(EdmObjectType.EdmObject_File, source.FileId);
            f.Refresh();
            // A source locked by someone throws with that user's name before any download.
            if (f.IsLocked) { throw new PhException(Sofa.Core.Localization.L.F("PH.Err.SourceLocked", PhVault.LockedBy(f))); }
            PhVault.GetLatest(f, source.FolderId, true, parentWnd);
            return f.GetLocalPath(source.FolderId);
        }

        /// <summary>Hazır geçici dosyayı çıktı adıyla kasaya yazar.</summary>
        public static string Publish(IEdmVault5 vault, PhSettings s, PhProject project, PhBomNode source,
                                     PhOutputFormat format, string tempFile, int parentWnd = 0)
        {
            var recorded = source.GetOutput(format.Name);
            // A recorded output path is reused only when it has a positive FileId and a non-empty
            // path, so republishing overwrites the same file; otherwise PhOutputRules derives the
            // target.
            var recordedPath = recorded != null && recorded.FileId > 0 && !string.IsNullOrEmpty(recorded.Path)
                                   ? recorded.Path : null;
            var target = recordedPath ?? PhOutputRules.TargetPath(project, format, source.Path);

            var folder = EnsureFolder(vault, Path.GetDirectoryName(target), parentWnd);
            var name = Path.GetFileName(target);
            var file = TryGetFile(folder, name);
            // Whether the file was found decides between adding it and overwriting the existing
            // one.
            var wasNew = file == null;

            try
            {
                if (wasNew)
                {
                    var id = folder.AddFile(parentWnd, tempFile, name, 0);
                    file = (IEdmFile5)vault.GetObject(EdmObjectType.EdmObject_File, id);
                }
                else
                {
                    file.Refresh();
                    // The file is checked out only if it is not already locked, so a file the
                    // caller already holds is not locked twice.
                    if (!file.IsLocked) { file.LockFile(folder.ID, parentWnd, 0); }
                    var localPath = file.GetLocalPath(folder.ID);
                    // The attributes are cleared because a read-only local copy would make
                    // File.Copy fail.
                    if (File.Exists(localPath)) { File.SetAttributes(localPath, FileAttributes.Normal); }
                    File.Copy(tempFile, localPath, true);
                }

                if (s.LinkOutputsToSource) { LinkToSource(file, source); }
                CopyVariables(vault, s, source, file);
                // The check-in comment template may use Source, Version, Revision and Format. A
                // missing revision becomes "".
                var comment = PhNaming.Render(s.OutputCheckInComment, project, new Dictionary<string, string>
                {
                    ["Source"] = source.Name,
                    ["Version"] = source.Version.ToString(),
                    ["Revision"] = source.Revision ?? "",
                    ["Format"] = format.Name
                });
                // Check-in uses EdmUnlock_OverwriteLatestVersion with the rendered comment.
                file.UnlockFile(parentWnd, comment, (int)EdmUnlockFlag.EdmUnlock_OverwriteLatestVersion, null);
            }
            catch
            {
                // Hata olursa kilit geri alınır.
                try { if (file.CurrentVersion > 0) { file.UndoLockFile(parentWnd, true); } } catch { }
                // After a best-effort undo of the checkout, the original exception is rethrown.
                throw;
            }
            return target;
        }

        /// <summary>Çıktıyı kaynağa bağlar; zaten bağlıysa dokunmaz.</summary>
        static void LinkToSource(IEdmFile5 output, PhBomNode source)
        {
            var refs = (IEdmEnumeratorCustomReference6)output;
            var pos = refs.GetFirstRefPosition();
            int id = 0, folderId = 0;
            // Existing references are walked first so the source is added only once.
            while (!pos.IsNull)
            {
                refs.GetNextRef(pos, ref id, ref folderId);
                if (id == source.FileId) { return; }
            }
            refs.AddReference2(source.FileId, source.FolderId, 1);
        }

        /// <summary>Kaynağın değişken değerlerini çıktının kartına kopyalar.</summary>
        static void CopyVariables(IEdmVault5 vault, PhSettings s, PhBomNode source, IEdmFile5 output)
        {
            // Blank names are dropped and the rest are trimmed.
            var names = s.CopyVariablesToOutput.Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => n.Trim()).ToList();
            if (names.Count == 0) { return; }

            // Variables with no control on the output's card are logged with the file extension
            // and removed. For example, with [Material, Weight] and no Weight control, only
            // Material is copied.
            var missing = names.Where(n => !OnCard(output, n)).ToList();
            if (missing.Count > 0)
            {
                Log.Warn("ProjectHub: \"" + Path.GetExtension(output.Name) + "\" kartında olmayan değişkenler kopyalanmadı: " + string.Join(", ", missing));
                names = names.Except(missing, StringComparer.OrdinalIgnoreCase).ToList();
                if (names.Count == 0) { return; }
            }

            var sourceFile = (IEdmFile5)vault.GetObject(EdmObjectType.EdmObject_File, source.FileId);
            IEdmEnumeratorVariable8 inSrc = null, inOut = null;
            try
            {
                inSrc = (IEdmEnumeratorVariable8)sourceFile.GetEnumeratorVariable("");
                inOut = (IEdmEnumeratorVariable8)output.GetEnumeratorVariable("");

                // Configurations are tried in order and the first non-empty value wins. Without
                // configured fallbacks, "@" is tried first and then "".
                var configs = s.ConfigFallbacks.Count > 0 ? s.ConfigFallbacks : new List<string> { "@", "" };
                foreach (var n in names)
                {
                    try
                    {
                        object v = null;
                        foreach (var config in configs)
                        {
                            if (inSrc.GetVarFromDb(n.Trim(), config ?? "", ref v) && v != null && Convert.ToString(v).Length > 0)
                            {
                                break;
                            }
                        }
                        // If no configuration gives a value, the variable is skipped and the
                        // output keeps its current value.
                        if (v == null || Convert.ToString(v).Length == 0) { continue; }
                        // The value is always written to the output's "@" configuration.
                        inOut.SetVar(n, "@", ref v, true);
                    }
                    catch (Exception ex) { Log.Warn("ProjectHub: \"" + n + "\" değişkeni çıktıya kopyalanamadı: " + ex.Message); }
                }
            }
            finally
            {
                // The source is closed without saving, while the output is closed with true so its
                // new values are stored.
                try { if (inSrc != null) { inSrc.CloseFile(false); } } catch { }
                try { if (inOut != null) { inOut.CloseFile(true); } } catch { }
            }
        }

        /// <summary>Değişken, dosyanın klasöründeki kartta var mı?</summary>
        /// <remarks>Kart okunamazsa ya da yoksa <c>false</c>; beklenmeyen bir hatada
        /// <c>true</c> döner.</remarks>
        internal static bool OnCard(IEdmFile5 file, string variable)
        {
            try
            {
                var pos = file.GetFirstFolderPosition();
                // Only the first folder the file is listed in is used.
                var folder = pos.IsNull ? null : file.GetNextFolder(pos) as IEdmFolder6;

                IEdmCard5 card;
                // The card is chosen by extension without the dot, so "part.pdf" uses the "pdf"
                // card. A COM error here counts as no card.
                try { card = folder != null ? folder.GetCard((Path.GetExtension(file.Name) ?? "").TrimStart('.')) : null; }
                catch (System.Runtime.InteropServices.COMException) { return false; }
                if (card == null) { return false; }

                object id = variable;
                // A non-zero control ID means the card has a control for this variable.
                return card.GetControlID(ref id) != 0;
            }
            catch { return true; }
        }

        /// <summary>Klasör yolunu kasa kökünün altında kurar.</summary>
        public static IEdmFolder5 EnsureFolder(IEdmVault5 vault, string folderPath, int parentWnd = 0)
        {
            var existing = PhVault.FolderFromPath(vault, folderPath);
            if (existing != null) { return existing; }
            // The root is normalized to one trailing backslash, so "C:\\Vault" and "C:\\Vault\\"
            // both become "C:\\Vault\\".
            var root = vault.RootFolderPath.TrimEnd('\\') + "\\";
            if (!folderPath.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                throw new PhException(Sofa.Core.Localization.L.F("PH.Err.OutsideVault", folderPath));
            }
            // Only the part after the root is created, so "C:\\Vault\\Out\\PDF" becomes
            // "Out\\PDF".
            return vault.RootFolder.EnsurePath(folderPath.Substring(root.Length), parentWnd);
        }

        /// <summary>
        /// A COM error is treated as file absent, which makes Publish add the output as new.
        /// </summary>
        static IEdmFile5 TryGetFile(IEdmFolder5 folder, string name)
        {
            try { return folder.GetFile(name); }
            catch (System.Runtime.InteropServices.COMException) { return null; }
        }
    }
}
