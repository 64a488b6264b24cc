// Stand-in for SOLIDWORKS PDM (EPDM.Interop.epdm): folders, files, card variables and references of the
// in-process vault. Each object holds an ID and reads the vault's records on every call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EPDM.Interop.epdm
{
    /// <summary>A position over a snapshot of items.</summary>
    internal sealed class EdmPos : IEdmPos5
    {
        private readonly List<object> _items;
        private int _index;

        public EdmPos(IEnumerable<object> items) { _items = items.ToList(); }

        public bool IsNull { get { return _index >= _items.Count; } }

        public static object Next(IEdmPos5 pos)
        {
            var p = (EdmPos)pos;
            return p.IsNull ? null : p._items[p._index++];
        }
    }

    internal static class EdmHist
    {
        public const int Add = 1, CheckIn = 2, State = 4, Rename = 8, UndoLock = 16, Lock = 134217728;
    }

    internal sealed class EdmFolder : IEdmFolder6, IEdmEnumeratorVariable5
    {
        private readonly EdmVault5 _v;

        public EdmFolder(EdmVault5 v, int id) { _v = v; ID = id; }

        public int ID { get; }
        private FolderRec Rec { get { return _v.Db.Folder(ID) ?? throw EdmErr.Raise(EdmErr.InvalidId, "Folder " + ID + " no longer exists."); } }
        public string Name { get { return Rec.Name; } }
        public string LocalPath { get { return _v.FolderPath(_v.Db, ID); } }
        public IEdmFolder5 ParentFolder { get { int p = Rec.ParentId; return p == 0 ? null : new EdmFolder(_v, p); } }

        public IEdmPos5 GetFirstFilePosition()
        {
            return new EdmPos(_v.Db.Files.Where(f => f.FolderId == ID).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => (object)new EdmFile(_v, f.Id)));
        }

        public IEdmFile5 GetNextFile(IEdmPos5 poPos) { return (IEdmFile5)EdmPos.Next(poPos); }

        public IEdmPos5 GetFirstSubFolderPosition()
        {
            return new EdmPos(_v.Db.Folders.Where(f => f.ParentId == ID).OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Select(f => (object)new EdmFolder(_v, f.Id)));
        }

        public IEdmFolder5 GetNextSubFolder(IEdmPos5 poPos) { return (IEdmFolder5)EdmPos.Next(poPos); }

        public IEdmFile5 GetFile(string bsFileName)
        {
            FileRec f = _v.Db.FileIn(ID, bsFileName);
            return f == null ? null : new EdmFile(_v, f.Id);
        }

        public IEdmFolder5 GetSubFolder(string bsFolderName)
        {
            FolderRec f = _v.Db.SubFolder(ID, bsFolderName);
            return f == null ? null : new EdmFolder(_v, f.Id);
        }

        /// <summary>Copies the file into the folder and adds it, checked out to the logged-in user at version 0.</summary>
        public int AddFile(int lParentWnd, string bsSrcPath, string bsNewFileName = "", int lEdmAddFlags = 0)
        {
            string name = string.IsNullOrEmpty(bsNewFileName) ? Path.GetFileName(EdmVault5.Norm(bsSrcPath)) : bsNewFileName;
            return _v.Live.Write(db =>
            {
                _v.Require(db, ID, EdmRightFlags.EdmRight_Add);
                if (db.FileIn(ID, name) != null)
                    throw EdmErr.Raise(EdmErr.NameExists, "A file named " + name + " already exists.");
                string dir = _v.FolderPath(db, ID), local = Path.Combine(dir, name), src = EdmVault5.Norm(bsSrcPath);
                Directory.CreateDirectory(dir);
                if (!string.Equals(Path.GetFullPath(src), Path.GetFullPath(local), StringComparison.OrdinalIgnoreCase))
                    File.Copy(src, local, true);
                var rec = new FileRec
                {
                    Id = db.NewId(), FolderId = ID, Name = name,
                    StateId = db.States.Select(s => s.Id).FirstOrDefault(),
                    LockedBy = _v.UserId, LockedOn = _v.ComputerName, LockPath = local
                };
                db.Files.Add(rec);
                db.Log(rec.Id, EdmHist.Add);
                return rec.Id;
            });
        }

        /// <summary>
        /// The data object and the parent window are ignored.
        /// </summary>
        public IEdmFolder5 AddFolder(int lParentWnd, string bsFolderName, object poData = null)
        {
            int id = _v.Live.Write(db =>
            {
                _v.Require(db, ID, EdmRightFlags.EdmRight_AddFolder);
                if (db.SubFolder(ID, bsFolderName) != null)
                    throw EdmErr.Raise(EdmErr.NameExists, "A folder named " + bsFolderName + " already exists.");
                var rec = new FolderRec { Id = db.NewId(), ParentId = ID, Name = bsFolderName };
                db.Folders.Add(rec);
                Directory.CreateDirectory(_v.FolderPath(db, rec.Id));
                return rec.Id;
            });
            return new EdmFolder(_v, id);
        }

        /// <summary>Deletes the subfolder with its subfolders and files.</summary>
        public void DeleteFolder(int lParentWnd, int lFolderID, bool bAskUserForConfirmation = true)
        {
            // No confirmation is asked for, whatever bAskUserForConfirmation says, and the
            // folder's files go with it.
            _v.Live.Write(db =>
            {
                _v.Require(db, ID, EdmRightFlags.EdmRight_DeleteFolder);
                var rec = db.Folders.FirstOrDefault(x => x.Id == lFolderID && x.ParentId == ID)
                          ?? throw EdmErr.Raise(EdmErr.InvalidId, "No subfolder " + lFolderID + ".");
                string path = _v.FolderPath(db, rec.Id);
                var gone = new HashSet<int> { rec.Id };
                while (db.Folders.RemoveAll(x => gone.Contains(x.Id)) > 0)
                    foreach (var child in db.Folders.Where(x => gone.Contains(x.ParentId)).ToList()) gone.Add(child.Id);
                db.Files.RemoveAll(x => gone.Contains(x.FolderId));
                if (Directory.Exists(path)) Directory.Delete(path, true);
            });
        }

        public IEdmCard5 GetCard(string bsExtension)
        {
            string key = EdmVars.CardKey(bsExtension);
            if (!_v.Db.Cards.TryGetValue(key, out List<string> vars))
                throw EdmErr.Raise(EdmErr.InvalidName, "No card for \"" + key + "\".");
            return new EdmCard(vars);
        }

        public bool GetVar(string bsVarName, string bsCfgName, out object poRetValue)
        {
            // The configuration name is ignored for folders in this stub.
            return EdmVars.TryGet(Rec.Vars, bsVarName, out poRetValue);
        }

        /// <summary>The code writes folder cards through IEdmBatchUpdate2 only.</summary>
        public void SetVar(string bsVarName, string bsCfgName, ref object poValue, bool bOnlyIfPartOfCard = false)
        {
            // PDM sets a folder card variable here; this stub throws instead.
            throw new NotImplementedException("Folder SetVar is not part of the stand-in.");
        }

        public void Flush()
        {
        }
    }

    internal sealed class EdmCard : IEdmCard5
    {
        private readonly List<string> _vars;

        public EdmCard(List<string> vars) { _vars = vars; }

        /// <summary>1-based position of the variable on the card, 0 when it is not on it.</summary>
        public int GetControlID(ref object poVariableNameOrID)
        {
            string name = Convert.ToString(poVariableNameOrID);
            return _vars.FindIndex(v => VaultDb.Same(v, name)) + 1;
        }
    }

    /// <summary>Card values of files and folders: case-insensitive names.</summary>
    internal static class EdmVars
    {
        /// <summary>The key stored under <paramref name="name"/> in any case, or null.</summary>
        private static string Key<T>(Dictionary<string, T> d, string name)
        {
            return d.Keys.FirstOrDefault(k => VaultDb.Same(k, name));
        }

        public static bool TryGet(Dictionary<string, object> vars, string name, out object value)
        {
            value = null;
            string key = vars == null ? null : Key(vars, name);
            if (key == null) return false;
            value = vars[key];
            return true;
        }

        public static void Set(Dictionary<string, object> vars, string name, object value)
        {
            vars[Key(vars, name) ?? name] = value;
        }

        /// <summary>The card's key for an extension (".pdf" or "pdf"; "" for the folder card).</summary>
        public static string CardKey(string extension)
        {
            return (extension ?? "").TrimStart('.').ToLowerInvariant();
        }

        /// <summary>No card for the extension ("" = folder card) restricts nothing; a card keeps its own variables.</summary>
        public static bool OnCard(VaultDb db, string extension, string name)
        {
            return !db.Cards.TryGetValue(CardKey(extension), out List<string> vars)
                   || vars.Any(v => VaultDb.Same(v, name));
        }

        public static Dictionary<string, object> Cfg(FileRec f, string cfg, bool create)
        {
            string key = Key(f.Vars, cfg ?? "");
            if (key != null) return f.Vars[key];
            if (!create) return null;
            return f.Vars[cfg ?? ""] = new Dictionary<string, object>();
        }
    }

    internal sealed class EdmFile : IEdmFile6, IEdmEnumeratorCustomReference6
    {
        private readonly EdmVault5 _v;

        public EdmFile(EdmVault5 v, int id) { _v = v; ID = id; }

        public int ID { get; }
        private FileRec Rec { get { return _v.Db.File(ID) ?? throw EdmErr.Raise(EdmErr.InvalidId, "File " + ID + " no longer exists."); } }
        private string Blob { get { return Path.Combine(_v.Live.ContentDir, ID.ToString()); } }
        public string Name { get { return Rec.Name; } }
        public string CurrentRevision { get { return ""; } }
        /// <summary>
        /// Always "" in this stub; the PDM API returns the file's current revision.
        /// </summary>
        public int CurrentVersion { get { return Rec.Version; } }
        public bool IsLocked { get { return Rec.LockedBy != 0; } }
        public int LockedByUserID { get { return Rec.LockedBy; } }
        public IEdmUser5 LockedByUser { get { int u = Rec.LockedBy; return u == 0 ? null : new EdmUser(_v, u); } }
        public string LockedOnComputer { get { return Rec.LockedOn ?? ""; } }
        public string LockPath { get { return Rec.LockPath ?? ""; } }

        public IEdmState5 CurrentState
        {
            get
            {
                StateRec s = _v.Db.States.FirstOrDefault(x => x.Id == Rec.StateId);
                return s == null ? null : new EdmState(_v, s.Id);
            }
        }

        public string GetLocalPath(int lFolderID)
        {
            // lFolderID is ignored here; in PDM it picks the folder, which matters for a file
            // shared in several folders.
            return _v.FilePath(_v.Db, Rec);
        }

        public IEdmEnumeratorVariable5 GetEnumeratorVariable(string bsCompoundDocPath = "")
        {
            return new EdmVarEnum(_v, ID);
        }

        /// <summary>"@" (the file level) and every configuration that has card values.</summary>
        public IEdmStrLst5 GetConfigurations(ref object poVersion)
        {
            var list = new List<string> { "@" };
            list.AddRange(Rec.Vars.Keys.Where(k => k != "@" && k != "").OrderBy(k => k, StringComparer.OrdinalIgnoreCase));
            return new EdmStrLst(list);
        }

        /// <summary>
        /// The folder id and the version are ignored; the tree is always built from the current
        /// records.
        /// </summary>
        public IEdmReference5 GetReferenceTree(int lFolderID, int lVersion = 0)
        {
            FileRec f = Rec;
            return new EdmReference(_v, new RefRec { FileId = ID, FolderId = f.FolderId, Name = f.Name });
        }

        /// <summary>Writes the latest checked-in content to the local copy.</summary>
        public void GetFileCopy(int lParentWnd, ref object poVersionNoOrRevisionName, ref object poPathOrFolderID, int lEdmGetFlags = 0, string bsNewName = "")
        {
            // The version, the target path or folder, the flags and the new name are all ignored.
            // The latest checked-in content goes to the file's own local path, and nothing is
            // written if it was never checked in. PDM gets the requested version to the given
            // place.
            if (File.Exists(Blob)) File.Copy(Blob, GetLocalPath(0), true);
        }

        public void Refresh()
        {
        }

        public void LockFile(int lFolderID, int lParentWnd, int lEdmLockFlags = 0)
        {
            _v.Live.Write(db =>
            {
                FileRec f = db.File(ID);
                NotOthers(f);
                if (f.LockedBy != 0) return;
                _v.Require(db, f.FolderId, EdmRightFlags.EdmRight_Lock);
                f.LockedBy = _v.UserId;
                f.LockedOn = _v.ComputerName;
                f.LockPath = _v.FilePath(db, f);
                db.Log(ID, EdmHist.Lock);
            });
        }

        /// <summary>Checks in: version N+1 from the local copy (OverwriteLatestVersion keeps N once there is one).</summary>
        public void UnlockFile(int lParentWnd, string bsComment, int lEdmUnlockFlags = 0, object poIEdmUnlockOpCallback = null)
        {
            // The comment and every flag except OverwriteLatestVersion are ignored.
            _v.Live.Write(db =>
            {
                FileRec f = db.File(ID);
                RequireMine(f);
                bool overwrite = (lEdmUnlockFlags & (int)EdmUnlockFlag.EdmUnlock_OverwriteLatestVersion) != 0 && f.Version > 0;
                if (!overwrite) f.Version++;
                string local = _v.FilePath(db, f);
                if (File.Exists(local))
                {
                    Directory.CreateDirectory(_v.Live.ContentDir);
                    File.Copy(local, Blob, true);
                }
                Unlock(db, f, EdmHist.CheckIn);
            });
        }

        /// <summary>Undoes a check-out (another user's only for an administrator); optionally restores the local copy.</summary>
        public void UndoLockFile(int lParentWnd, bool bGetLatestVersion = true)
        {
            _v.Live.Write(db =>
            {
                FileRec f = db.File(ID);
                if (f.LockedBy == 0) throw EdmErr.Raise(EdmErr.NotLocked, f.Name + " is not checked out.");
                if (f.LockedBy != _v.UserId && (db.User(_v.UserId).SysRights & (int)EdmSysRightFlags.EdmSysRight_EditUserMgr) == 0)
                    throw EdmErr.Raise(EdmErr.PermissionDenied, f.Name + " is checked out by another user.");
                Unlock(db, f, EdmHist.UndoLock);
            });
            if (bGetLatestVersion && File.Exists(Blob)) File.Copy(Blob, GetLocalPath(0), true);
        }

        public IEdmPos5 GetFirstFolderPosition()
        {
            // Only the one folder of the record is listed; PDM lists every folder the file is
            // shared in.
            return new EdmPos(new object[] { new EdmFolder(_v, Rec.FolderId) });
        }

        public IEdmFolder5 GetNextFolder(IEdmPos5 poPos) { return (IEdmFolder5)EdmPos.Next(poPos); }

        /// <summary>Moves the file along a transition of its workflow to the named state.</summary>
        public void ChangeState(ref object poNewState, int lFolderID, string bsComment, int lParentWnd, int lEdmStateFlags = 0)
        {
            object target = poNewState;
            // The folder id, the comment and the flags are ignored; the comment is not recorded in
            // the history.
            _v.Live.Write(db =>
            {
                FileRec f = db.File(ID);
                if (f.LockedBy != 0) throw EdmErr.Raise(EdmErr.FileLocked, f.Name + " is checked out.");
                TransRec t = db.Transitions.FirstOrDefault(x => x.From == f.StateId
                    && VaultDb.Same(db.States.First(s => s.Id == x.To).Name, Convert.ToString(target)));
                if (t == null) throw EdmErr.Raise(EdmErr.NoTransition, "No transition of " + f.Name + " to " + target + ".");
                var perms = db.Permissions.Where(p => p.ObjectType == EdmObjectType.EdmObject_Transition && p.ObjectId == t.Id).ToList();
                if (perms.Count > 0 && !perms.Any(p => p.Rights != 0 && _v.Owns(db, p)))
                    throw EdmErr.Raise(EdmErr.PermissionDenied, "Permission denied: transition " + t.Name + ".");
                f.StateId = t.To;
                db.Log(ID, EdmHist.State);
            });
        }

        public void RenameEx(int lParentWnd, string bsNewName, int lEdmRenameFlags)
        {
            _v.Live.Write(db =>
            {
                FileRec f = db.File(ID);
                NotOthers(f);
                _v.Require(db, f.FolderId, EdmRightFlags.EdmRight_Rename);
                if (db.Files.Any(x => x.Id != ID && x.FolderId == f.FolderId && VaultDb.Same(x.Name, bsNewName)))
                    throw EdmErr.Raise(EdmErr.NameExists, "A file named " + bsNewName + " already exists.");
                string dir = _v.FolderPath(db, f.FolderId), from = Path.Combine(dir, f.Name), to = Path.Combine(dir, bsNewName);
                if (File.Exists(from) && !string.Equals(from, to, StringComparison.Ordinal)) File.Move(from, to);
                db.Log(ID, EdmHist.Rename);
                f.Name = bsNewName;
                if (f.LockPath != null) f.LockPath = to;
            });
        }

        private bool Mine(FileRec f)
        {
            return f.LockedBy == _v.UserId && string.Equals(f.LockedOn, _v.ComputerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>Throws when another user or computer has the file checked out.</summary>
        private void NotOthers(FileRec f)
        {
            if (f.LockedBy != 0 && !Mine(f)) throw EdmErr.Raise(EdmErr.LockedByOther, f.Name + " is checked out by another user or computer.");
        }

        internal void RequireMine()
        {
            RequireMine(Rec);
        }

        private void RequireMine(FileRec f)
        {
            if (f.LockedBy == 0) throw EdmErr.Raise(EdmErr.NotLocked, f.Name + " is not checked out.");
            NotOthers(f);
        }

        private void Unlock(VaultDb db, FileRec f, int historyType)
        {
            f.LockedBy = 0;
            f.LockedOn = null;
            f.LockPath = null;
            db.Log(ID, historyType);
        }

        // ── Custom references ───────────────────────────────────────

        public IEdmPos5 GetFirstRefPosition()
        {
            return new EdmPos(Rec.Refs.Where(r => r.Custom).Select(r => (object)r));
        }

        public string GetNextRef(IEdmPos5 poPos, ref int plFileID, ref int plFolderID)
        {
            var r = (RefRec)EdmPos.Next(poPos);
            if (r == null) return null;
            plFileID = r.FileId;
            plFolderID = r.FolderId;
            return r.Name;
        }

        public void AddReference2(int lFileID, int lFolderID, int lQuantity = 1)
        {
            _v.Live.Write(db =>
            {
                FileRec target = db.File(lFileID) ?? throw EdmErr.Raise(EdmErr.InvalidId, "No file with ID " + lFileID + ".");
                db.File(ID).Refs.Add(new RefRec { FileId = lFileID, FolderId = lFolderID, Name = target.Name, Custom = true });
            });
        }
    }

    /// <summary>A file's card values; writes need the file checked out and are kept until Flush or CloseFile(true).</summary>
    internal sealed class EdmVarEnum : IEdmEnumeratorVariable8
    {
        private readonly EdmVault5 _v;
        private readonly int _fileId;
        private readonly List<Tuple<string, string, object>> _pending = new List<Tuple<string, string, object>>();

        public EdmVarEnum(EdmVault5 v, int fileId) { _v = v; _fileId = fileId; }

        public bool GetVar(string bsVarName, string bsCfgName, out object poRetValue)
        {
            var p = _pending.LastOrDefault(x => VaultDb.Same(x.Item1, bsVarName) && VaultDb.Same(x.Item2, bsCfgName ?? ""));
            if (p != null) { poRetValue = p.Item3; return true; }
            return FromDb(bsVarName, bsCfgName, out poRetValue);
        }

        public bool GetVarFromDb(string bsVarName, string bsCfgName, ref object poRetValue)
        {
            bool ok = FromDb(bsVarName, bsCfgName, out object v);
            poRetValue = v;
            return ok;
        }

        private bool FromDb(string name, string cfg, out object value)
        {
            return EdmVars.TryGet(EdmVars.Cfg(_v.Db.File(_fileId), cfg, false), name, out value);
        }

        public void SetVar(string bsVarName, string bsCfgName, ref object poValue, bool bOnlyIfPartOfCard = false)
        {
            new EdmFile(_v, _fileId).RequireMine();
            VaultDb db = _v.Db;
            if (bOnlyIfPartOfCard && !EdmVars.OnCard(db, Path.GetExtension(db.File(_fileId).Name), bsVarName)) return;
            _pending.Add(Tuple.Create(bsVarName, bsCfgName ?? "", poValue));
        }

        public void Flush()
        {
            if (_pending.Count == 0) return;
            _v.Live.Write(db =>
            {
                FileRec f = db.File(_fileId);
                foreach (var p in _pending)
                {
                    db.Named(db.Variables, p.Item1);
                    EdmVars.Set(EdmVars.Cfg(f, p.Item2, true), p.Item1, p.Item3);
                }
            });
            _pending.Clear();
        }

        public void CloseFile(bool bFlushChanges)
        {
            if (bFlushChanges) Flush();
            _pending.Clear();
        }
    }

    internal sealed class EdmStrLst : IEdmStrLst5
    {
        private readonly List<string> _items;

        public EdmStrLst(List<string> items) { _items = items; }

        public IEdmPos5 GetHeadPosition() { return new EdmPos(_items); }
        public string GetNext(IEdmPos5 poPos) { return (string)EdmPos.Next(poPos); }
    }

    /// <summary>A node of a reference tree: a file (FileID 0 and File null when the reference is broken).</summary>
    internal sealed class EdmReference : IEdmReference5
    {
        private readonly EdmVault5 _v;
        private readonly RefRec _r;

        public EdmReference(EdmVault5 v, RefRec r) { _v = v; _r = r; }

        private FileRec Target { get { return _r.FileId > 0 ? _v.Db.File(_r.FileId) : null; } }
        public int FileID { get { return Target?.Id ?? 0; } }
        public IEdmFile5 File { get { return Target == null ? null : new EdmFile(_v, _r.FileId); } }
        public int FolderID { get { return Target?.FolderId ?? 0; } }
        public IEdmFolder5 Folder { get { return Target == null ? null : new EdmFolder(_v, Target.FolderId); } }
        public string Name { get { return Target?.Name ?? _r.Name; } }
        public string ReferencedAs { get { return _r.Name ?? Target?.Name; } }
        public string FoundPath { get { return Target == null ? "" : new EdmFile(_v, _r.FileId).GetLocalPath(0); } }

        public IEdmPos5 GetFirstChildPosition(string bsProjectName, bool bTop, bool bAllowLocks, int lEdmRefFlags = 0)
        {
            FileRec f = Target;
            return new EdmPos(f == null ? new object[0] : f.Refs.Where(r => !r.Custom).Select(r => (object)new EdmReference(_v, r)));
        }

        public IEdmReference5 GetNextChild(IEdmPos5 poPos) { return (IEdmReference5)EdmPos.Next(poPos); }

        /// <summary>The files that reference this one (where-used).</summary>
        public IEdmPos5 GetFirstParentPosition(int lVersion, bool bOnlyTop)
        {
            // The version and bOnlyTop are ignored; only direct, non-custom references are
            // searched.
            int id = FileID;
            return new EdmPos(_v.Db.Files.Where(f => id > 0 && f.Refs.Any(r => !r.Custom && r.FileId == id))
                .Select(f => (object)new EdmReference(_v, new RefRec { FileId = f.Id, FolderId = f.FolderId, Name = f.Name })));
        }

        public IEdmReference5 GetNextParent(IEdmPos5 poPos) { return (IEdmReference5)EdmPos.Next(poPos); }
    }
}
