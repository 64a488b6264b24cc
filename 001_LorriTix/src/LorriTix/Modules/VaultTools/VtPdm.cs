/*
 * Turns PDM command data into files and folders, writes and reads file variables, and keeps an
 * audit trail. ResolveFolders reads each command entry by path first and by object ID second.
 * ResolveFiles then expands those folders through FolderFiles and merges in the directly named
 * files. WriteVariables checks a file out only when nobody holds it, writes the values, then
 * checks it in or undoes the check-out. Audit records entries in a vault dictionary and a monthly
 * CSV file; ReadAudit returns the dictionary entries newest first, and VarReader caches one file's
 * variable reads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using EPDM.Interop.epdm;
using Sofa.Core.Logging;
using Sofa.Core.Util;
using Sofa.Pdm;

namespace LorriTix.Modules.VaultTools
{
    /// <summary>
    /// Vault Tools'a özgü PDM sarmalayıcıları.
    /// </summary>
    internal static class VtPdm
    {
        /// <summary>
        /// Name of the vault dictionary shared by Audit, which writes entries, and ReadAudit, which
        /// reads them back.
        /// </summary>
        public const string AuditDict = "SofaLorriTix.VaultTools.Audit";

        /// <summary>Komut kimliğinden dosyalar (ve dosya özelliği olarak verilmiş klasörler). (dosya, listelendiği klasör)</summary>
        public static List<(IEdmFile5, int)> ResolveFiles(IEdmVault5 v, EdmCmdData[] data, bool recursive)
        {
            var files = new List<(IEdmFile5, int)>();
            // Deduplicates by file ID, so a file reached through two folders, or through a folder
            // and also by name, is kept once with the folder where it was first seen; folder
            // contents come before directly named files.
            var seen = new HashSet<int>();

            List<(IEdmFile5, int)> extra;
            foreach (var folder in ResolveFolders(v, data, out extra))
            {
                foreach (var fd in FolderFiles(folder, recursive))
                {
                    if (seen.Add(fd.Item1.ID)) files.Add(fd);
                }
            }
            foreach (var fd in extra) if (seen.Add(fd.Item1.ID)) files.Add(fd);
            return files;
        }

        /// <summary>
        /// Komut kimliğinden klasörler ve dosyalar. ObjectID1 boşsa klasör için ObjectID2 kullanılır.
        /// </summary>
        public static List<IEdmFolder5> ResolveFolders(IEdmVault5 v, EdmCmdData[] data, out List<(IEdmFile5, int)> files)
        {
            var folders = new List<IEdmFolder5>();
            files = new List<(IEdmFile5, int)>();
            // A null data array yields two empty lists. A path that resolves to nothing, or whose
            // lookup throws, falls through to the object ID fields below.
            foreach (var d in data ?? new EdmCmdData[0])
            {
                // Yol (mbsStrData1) verilmişse önce yoldan çözülür.
                var pathArg = d.mbsStrData1;
                // Only text containing a drive path ":\" or starting with a UNC "\\" counts as a
                // path; any other text is ignored.
                if (!string.IsNullOrEmpty(pathArg) && (pathArg.Contains(":\\") || pathArg.StartsWith("\\\\")))
                {
                    // Sonunda '\' olanlar klasör yoludur.
                    if (System.IO.Directory.Exists(pathArg) || pathArg.EndsWith("\\"))
                    {
                        // The trailing separator is trimmed before the lookup, so "C:\V\Parts\" is
                        // looked up as "C:\V\Parts".
                        var f = TryFolderPath(v, pathArg.TrimEnd('\\'));
                        if (f != null) { folders.Add(f); continue; }
                    }
                    else try
                    {
                        var pathFile = v.GetFileFromPath(pathArg, out var pathFolder);
                        // The folder returned by the path lookup wins; without it the folder is
                        // picked from ObjectID3 and ObjectID2.
                        if (pathFile != null) { files.Add((pathFile, pathFolder?.ID ?? FolderFor(pathFile, d.mlObjectID3, d.mlObjectID2))); continue; }
                    }
                    catch { }
                }
                var file = TryFile(v, d.mlObjectID1);
                if (file != null) files.Add((file, FolderFor(file, d.mlObjectID3, d.mlObjectID2, d.mlObjectID4)));
                else
                {
                    // ObjectID2 is tried only when ObjectID1 is exactly 0; a negative ID1, or a
                    // positive one that is neither a file nor a folder, adds nothing.
                    var folder = TryFolder(v, d.mlObjectID1) ?? (d.mlObjectID1 == 0 ? TryFolder(v, d.mlObjectID2) : null);
                    if (folder != null) folders.Add(folder);
                }
            }
            // Keeps the first folder of each ID in input order.
            return folders.GroupBy(f => f.ID).Select(g => g.First()).ToList();
        }

        /// <summary>Klasörde yer alan dosyalar; isteğe bağlı alt klasörlerle birlikte.</summary>
        public static IEnumerable<(IEdmFile5, int)> FolderFiles(IEdmFolder5 folder, bool recursive)
        {
            // Lazy iterator: a folder's files are yielded before its subfolders, depth first, each
            // paired with the ID of the folder being listed.
            var pos = folder.GetFirstFilePosition();
            while (pos != null && !pos.IsNull) yield return (folder.GetNextFile(pos), folder.ID);
            if (!recursive) yield break;
            foreach (var sub in SubFolders(folder))
            {
                foreach (var fd in FolderFiles(sub, true)) yield return fd;
            }
        }

        /// <summary>
        /// Lazily yields only the direct subfolders, without descending.
        /// </summary>
        public static IEnumerable<IEdmFolder5> SubFolders(IEdmFolder5 folder)
        {
            var sp = folder.GetFirstSubFolderPosition();
            while (sp != null && !sp.IsNull) yield return folder.GetNextSubFolder(sp);
        }

        /// <summary>Dosyayı listeleyen klasör: adaylardan dosyayı tutan ilki, yoksa dosyanın ilk klasörü, o da yoksa ilk geçerli aday.</summary>
        public static int FolderFor(IEdmFile5 file, params int[] candidates)
        {
            // Example: for a file held in folders 3 and 9, candidates (7, 3) give 3 and candidates
            // (7) give 3 as the first holding folder; with no holding folders or a failing lookup,
            // (7, 3) give 7, and 0 when no candidate is positive.
            var holding = new List<int>();
            try
            {
                var pos = file.GetFirstFolderPosition();
                while (pos != null && !pos.IsNull) holding.Add(file.GetNextFolder(pos).ID);
            }
            catch { }
            foreach (var c in candidates ?? new int[0])
                if (c > 0 && holding.Contains(c)) return c;
            if (holding.Count > 0) return holding[0];
            return (candidates ?? new int[0]).FirstOrDefault(c => c > 0);
        }

        public static IEdmFile5 TryFile(IEdmVault5 v, int id)
        {
            // Non-positive IDs are not looked up; a failing lookup or an object of another type
            // gives null.
            if (id <= 0) return null;
            try { return v.GetObject(EdmObjectType.EdmObject_File, id) as IEdmFile5; } catch { return null; }
        }

        public static IEdmFolder5 TryFolder(IEdmVault5 v, int id)
        {
            // Same rules as TryFile, for folders.
            if (id <= 0) return null;
            try { return v.GetObject(EdmObjectType.EdmObject_Folder, id) as IEdmFolder5; } catch { return null; }
        }

        public static IEdmFolder5 TryFolderPath(IEdmVault5 v, string path)
        {
            // Any exception from the path lookup becomes null.
            try { return v.GetFolderFromPath(path); } catch { return null; }
        }

        /// <summary>Kasa köküne göreli yol (Vault klasör kuralı için).</summary>
        public static string Relative(IEdmVault5 v, string path) =>
            VtRules.NormalizeRel(RelativeRaw(v, path));

        private static string RelativeRaw(IEdmVault5 v, string path)
        {
            // Trailing separators are trimmed on both sides and the prefix test ignores case; root
            // "C:\V" with path "C:\V\A\b.txt" gives "\A\b.txt", and the root itself gives an empty
            // string.
            var root = (v.RootFolderPath ?? "").TrimEnd('\\');
            var p = (path ?? "").TrimEnd('\\');
            // Only the root or a path below it is cut, so "C:\V2" stays as it is.
            bool below = p.Length == root.Length || p.Length > root.Length && (p[root.Length] == '\\' || p[root.Length] == '/');
            return below && p.StartsWith(root, StringComparison.OrdinalIgnoreCase) ? p.Substring(root.Length) : p;
        }

        /// <summary>
        /// Değişkenleri yazar; dosya çıkışta değilse çıkışa alınır, hatasız yazılınca geri teslim edilir,
        /// hata olursa çıkış geri alınır. Başka kullanıcı ya da makinede çıkıştaysa yazılmaz.
        /// </summary>
        public static List<string> WriteVariables(IEdmVault5 v, IEdmFile5 file, int folderId,
            Dictionary<string, Dictionary<string, string>> byConfig, string comment, int hwnd,
            Dictionary<string, int> varIds)
        {
            // Returns the errors; an empty list means every value was written and, if this call
            // checked the file out, it was checked back in.
            var errors = new List<string>();
            var locked = false;
            try
            {
                file.Refresh();
                // A check-out by the current user on this machine is reused and left in place
                // because locked stays false; any other holder stops the write before anything is
                // changed.
                if (file.IsLocked)
                {
                    var me = PdmVault.CurrentUser(v);
                    if (!(file.LockedByUserID == me.ID && string.Equals(file.LockedOnComputer, Environment.MachineName, StringComparison.OrdinalIgnoreCase)))
                    {
                        errors.Add("Checked out by " + (file.LockedByUser?.Name ?? "?") + "@" + file.LockedOnComputer);
                        return errors;
                    }
                }
                else
                {
                    file.LockFile(folderId, hwnd, 0);
                    // Set right after a successful check-out so that every later failure undoes
                    // it.
                    locked = true;
                }
                var en = file.GetEnumeratorVariable("");
                var n = 0;
                foreach (var cfg in byConfig)
                {
                    foreach (var kv in cfg.Value)
                    {
                        // Null values are written as empty strings. A failing variable is recorded
                        // and the remaining ones are still written.
                        var val = (object)(kv.Value ?? "");
                        try
                        {
                            en.SetVar(kv.Key, VtBulkSheet.NormalizeConfig(cfg.Key), ref val, false);
                            n++;
                        }
                        catch (Exception ex) { errors.Add(kv.Key + "[" + cfg.Key + "]: " + PdmVault.Describe(ex)); }
                    }
                }
                ((IEdmEnumeratorVariable8)en).CloseFile(true);
                // The enumerator is closed before this point. Any variable error means the
                // check-out is undone instead of checked in.
                if (locked)
                {
                    if (errors.Count == 0)
                        file.UnlockFile(hwnd, comment ?? "", 128, null);
                    else
                        file.UndoLockFile(hwnd, false);
                    // Cleared so the catch below does not undo a check-out already resolved; if
                    // the check-in itself throws, locked is still true and the undo runs.
                    locked = false;
                }
            }
            catch (Exception ex)
            {
                errors.Add(PdmVault.Describe(ex));
                // A check-out made here is undone on any exception, and a failure of that undo is
                // ignored.
                if (locked) try { file.UndoLockFile(hwnd, false); } catch { }
            }
            return errors;
        }

        public static void Audit(IEdmVault5 v, bool toVault, bool toFile, VtAuditEntry e)
        {
            if (toVault)
            {
                try
                {
                    // The key is UTC ticks, then "|", then the file ID, so two entries in the same
                    // tick stay distinct when their files differ.
                    var key = DateTime.UtcNow.Ticks.ToString(CultureInfo.InvariantCulture) + "|" + e.FileId.ToString(CultureInfo.InvariantCulture);
                    PdmVault.DictSet(v, AuditDict, key, Json.Serialize(e));
                }
                catch (Exception ex) { Log.Error("VaultTools denetim kaydı (kasa) yazılamadı", ex); }
            }
            // The two targets are independent: a vault failure is logged and the file is still
            // written.
            if (!toFile) return;
            try
            {
                // One file per local year and month, named from the yyyyMM text.
                var month = DateTime.Now.ToString("yyyyMM", CultureInfo.InvariantCulture);
                var path = Path.Combine(AuditFolder(), "audit-" + month + ".csv");
                var exists = File.Exists(path);
                var sb = new StringBuilder();
                // The header is written only when the file is created.
                if (!exists) sb.AppendLine("Time;Vault;User;Machine;AdminAccount;FileId;Path;FromState;ToState;Comment;Result");
                sb.AppendLine(string.Join(";", new[]
                {
                    e.Time, e.Vault, e.User, e.Machine, e.AdminAccount,
                    e.FileId.ToString(CultureInfo.InvariantCulture), e.Path, e.FromState, e.ToState, e.Comment, e.Result
                }.Select(Csv)));
                // A byte order mark is requested only for a new file, so appends never add one
                // mid-file.
                File.AppendAllText(path, sb.ToString(), new UTF8Encoding(!exists));
            }
            catch (Exception ex) { Log.Error("VaultTools denetim kaydı (dosya) yazılamadı", ex); }
        }

        public static string AuditFolder()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "VeltaVio", "LorriTix", "VaultTools", "Audit");
            // A failure to create the folder is ignored and the path is still returned; the write
            // that follows then fails and Audit logs it.
            try { Directory.CreateDirectory(dir); } catch { }
            return dir;
        }

        public static List<VtAuditEntry> ReadAudit(IEdmVault5 v, int max = 5000)
        {
            var list = new List<VtAuditEntry>();
            try
            {
                var d = PdmVault.Dictionary(v, AuditDict);
                var pos = d.StringGetFirstPosition();
                // Collects at most twice max entries that deserialize; unreadable entries are
                // skipped and not counted.
                while (pos != null && !pos.IsNull && list.Count < max * 2)
                {
                    d.StringGetNextAssoc(pos, out var key, out var val);
                    try
                    {
                        var e = Json.Deserialize<VtAuditEntry>(val);
                        if (e != null) list.Add(e);
                    }
                    catch { }
                }
            }
            catch (Exception ex) { Log.Error("VaultTools denetim kaydı okunamadı", ex); }
            // Time uses yyyy-MM-dd HH:mm:ss, so an ordinal string sort is chronological and the
            // newest max entries are kept; a failure part way keeps the entries read so far.
            return list.OrderByDescending(x => x.Time, StringComparer.Ordinal).Take(max).ToList();
        }

        private static string Csv(string s)
        {
            s = s ?? "";
            // Fields containing a semicolon, quote or line break are quoted with inner quotes
            // doubled, so a"b becomes "a""b"; other fields pass unchanged and null becomes empty.
            return s.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";
        }

        public static string Describe(Exception ex)
        {
            // COM errors get the PDM-specific description; other exceptions report their innermost
            // message.
            if (ex is COMException c) return PdmFiles.Describe(c);
            return ex.GetBaseException().Message;
        }

        /// <summary>Dosyanın değişken değerlerini okur ve önbelleğe alır.</summary>
        public sealed class VarReader : IDisposable
        {
            private readonly IEdmFile5 _file;
            private IEdmEnumeratorVariable5 _en;
            /// <summary>
            /// Keys ignore case; misses and failures are cached as empty strings, so they are not
            /// looked up again.
            /// </summary>
            private readonly Dictionary<string, string> _cache = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            public VarReader(IEdmFile5 file)
            {
                _file = file;
            }

            public string Get(string name, string config)
            {
                config = VtBulkSheet.NormalizeConfig(config);
                // The separator keeps config and name apart, so config "A" with name "BC" and
                // config "AB" with name "C" get different keys.
                var key = config + '\u0001' + name;
                string hit;
                if (_cache.TryGetValue(key, out hit)) return hit;
                string val = null;
                try
                {
                    // The enumerator is opened on the first cache miss and reused until Dispose.
                    _en = _en ?? _file.GetEnumeratorVariable("");
                    object raw = null;
                    bool ok;
                    var en8 = _en as IEdmEnumeratorVariable8;
                    // The database read of the newer interface is used when the enumerator
                    // supports it.
                    ok = en8 != null ? en8.GetVarFromDb(name, config, ref raw) : _en.GetVar(name, config, out raw);
                    if (!ok || raw == null)
                    {
                        // For config "@", a missing value is retried with an empty config name.
                        if (config == "@") ok = _en.GetVar(name, "", out raw);
                    }
                    if (ok && raw != null) val = Convert.ToString(raw, CultureInfo.CurrentCulture);
                }
                catch { }
                _cache[key] = val ?? "";
                return val ?? "";
            }

            public void Dispose()
            {
                // Closes without flushing since nothing is written; _en is reset, so a later Get
                // opens a fresh enumerator.
                try { (_en as IEdmEnumeratorVariable8)?.CloseFile(false); } catch { }
                _en = null;
            }
        }
    }

    public sealed class VtAuditEntry
    {
        /// <summary>
        /// Set at construction from local time; ReadAudit sorts on this text, so the format has to
        /// stay sortable.
        /// </summary>
        public string Time { get; set; } = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
        public string Vault { get; set; }
        public string User { get; set; }
        /// <summary>
        /// Defaults to the machine creating the entry.
        /// </summary>
        public string Machine { get; set; } = Environment.MachineName;
        public string AdminAccount { get; set; }
        public int FileId { get; set; }
        public string Path { get; set; }
        public string FromState { get; set; }
        public string ToState { get; set; }
        public string Comment { get; set; }
        public string Result { get; set; }
    }
}
