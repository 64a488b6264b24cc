// Stand-in for SOLIDWORKS PDM (EPDM.Interop.epdm): the vault object (the real interop's EdmVault5 coclass),
// an in-process vault over a folder on disk. Vault names resolve to folders through EPDM_VAULTS (see VaultViews).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace EPDM.Interop.epdm
{
    /// <summary>
    /// Holds the logged-in vault's store and user ID and serves files, folders, users, groups,
    /// permissions, variables, dictionaries and utilities from that store. Db and Live throw until
    /// Login or LoginAuto has set both. A user's folder rights are combined from the permissions on
    /// the folder and all of its ancestors. The setup methods at the end write records through
    /// Live.Write and are not part of PDM.
    /// </summary>
    public class EdmVault5 : IEdmVault22, IEdmUserMgr10, IEdmVariableMgr5
    {
        internal VaultStore Store;
        internal int UserId;
        private string _name;
        private DateTime _loginTime;
        private int _columnSet;

        /// <summary>Stand-in only: the computer name this vault object reports for its locks.</summary>
        public string ComputerName { get; set; } = Environment.MachineName;

        internal VaultDb Db { get { return Live.Read(); } }

        internal VaultStore Live
        {
            get
            {
                if (Store == null || UserId == 0) throw EdmErr.Raise(EdmErr.NotLoggedIn, "Not logged in to a vault.");
                return Store;
            }
        }

        internal UserRec Me { get { return Db.User(UserId); } }

        // ── IEdmVault5 ──────────────────────────────────────────────

        public string Name { get { return _name; } }
        public string RootFolderPath { get { return Live.Root; } }
        public IEdmFolder5 RootFolder { get { return new EdmFolder(this, 1); } }
        public int RootFolderID { get { return 1; } }
        public bool IsLoggedIn { get { return Store != null && UserId != 0; } }

        public void Login(string bsUserName, string bsPassword, string bsVaultName)
        {
            VaultStore store = Open(bsVaultName);
            UserRec u = store.Read().User(bsUserName);
            if (u == null || (u.Password ?? "") != (bsPassword ?? ""))
                throw EdmErr.Raise(EdmErr.LoginFailed, "Login failed for user " + bsUserName + ".");
            LoggedIn(store, bsVaultName, u.Id);
        }

        /// <summary>Logs in as the user named by EPDM_USER, or Admin.</summary>
        public void LoginAuto(string bsVaultName, int lParentWnd)
        {
            VaultStore store = Open(bsVaultName);
            string name = Environment.GetEnvironmentVariable("EPDM_USER");
            UserRec u = store.Read().User(string.IsNullOrEmpty(name) ? "Admin" : name);
            if (u == null) throw EdmErr.Raise(EdmErr.LoginFailed, "Login failed: no user " + name + ".");
            LoggedIn(store, bsVaultName, u.Id);
        }

        private static VaultStore Open(string vaultName)
        {
            string folder = VaultViews.Folder(vaultName);
            if (string.IsNullOrEmpty(folder))
                throw EdmErr.Raise(EdmErr.InvalidName, "No vault view named " + vaultName + " (" + VaultViews.Variable + ").");
            return VaultStore.Get(folder);
        }

        private void LoggedIn(VaultStore store, string name, int userId)
        {
            Store = store;
            _name = name;
            UserId = userId;
            _loginTime = DateTime.Now;
        }

        public object GetObject(EdmObjectType eType, int lObjectID)
        {
            VaultDb db = Db;
            switch (eType)
            {
                case EdmObjectType.EdmObject_File:
                    if (db.File(lObjectID) != null) return new EdmFile(this, lObjectID);
                    break;
                case EdmObjectType.EdmObject_Folder:
                    if (db.Folder(lObjectID) != null) return new EdmFolder(this, lObjectID);
                    break;
            }
            throw EdmErr.Raise(EdmErr.InvalidId, "No " + eType + " with ID " + lObjectID + ".");
        }

        public IEdmFolder5 GetFolderFromPath(string bsFolderPath)
        {
            FolderRec f = FolderAt(Db, bsFolderPath);
            return f == null ? null : new EdmFolder(this, f.Id);
        }

        public IEdmFile5 GetFileFromPath(string bsFilePath, out IEdmFolder5 ppoRetParentFolder)
        {
            ppoRetParentFolder = null;
            string path = Norm(bsFilePath);
            VaultDb db = Db;
            FolderRec folder = FolderAt(db, Path.GetDirectoryName(path));
            FileRec file = folder == null ? null : db.FileIn(folder.Id, Path.GetFileName(path));
            if (file == null) return null;
            ppoRetParentFolder = new EdmFolder(this, folder.Id);
            return new EdmFile(this, file.Id);
        }

        /// <summary>
        /// Does nothing in this stub, whereas PDM refreshes its local listing of the folder.
        /// </summary>
        public void RefreshFolder(string bsFolderPath)
        {
        }

        public IEdmSearch5 CreateSearch()
        {
            return new EdmSearch(this);
        }

        public IEdmDictionary5 GetDictionary(string bsName, bool bCreate)
        {
            if (!Db.Dictionaries.ContainsKey(bsName))
            {
                if (!bCreate) return null;
                Live.Write(db => EdmDictionary.Entries(db, bsName));
            }
            return new EdmDictionary(this, bsName);
        }

        public object CreateUtility(EdmUtility eType)
        {
            switch (eType)
            {
                case EdmUtility.EdmUtil_BatchUpdate: return new EdmBatchUpdate(this);
                case EdmUtility.EdmUtil_Workflow: return new EdmWorkflowMgr(this);
                case EdmUtility.EdmUtil_SerNoGen: return new EdmSerNoGen(this);
                case EdmUtility.EdmUtil_History: return new EdmHistory(this);
            }
            // Any other utility type throws here, while PDM creates an object for it.
            throw new NotImplementedException("Utility " + eType + " is not part of the stand-in.");
        }

        public void GetVaultViews(out EdmViewInfo[] ppoViews, bool bOnlyLoggedIn)
        {
            // bOnlyLoggedIn is ignored, so every view that VaultViews returns is listed; PDM then
            // lists only the views the user is logged in to.
            ppoViews = VaultViews.All().Select(kv => new EdmViewInfo { mbsVaultName = kv.Key, mbsPath = kv.Value }).ToArray();
        }

        public void GetColumnSets(out EdmColumnSet[] ppoColumnSets)
        {
            ppoColumnSets = Db.ColumnSets.Select(c => new EdmColumnSet { mlColumnSetID = c.Id, mbsColumnSetName = c.Name }).ToArray();
        }

        public void GetCurrentColumnSet(ref EdmColumnSet poColumnSet)
        {
            NamedRec c = Db.ColumnSets.FirstOrDefault(x => x.Id == _columnSet);
            poColumnSet = c == null ? new EdmColumnSet() : new EdmColumnSet { mlColumnSetID = c.Id, mbsColumnSetName = c.Name };
        }

        public void SetColumnSetID(int lColumnSetID)
        {
            _columnSet = lColumnSetID;
        }

        // ── IEdmUserMgr ─────────────────────────────────────────────

        public IEdmUser5 GetLoggedInUser()
        {
            return Me == null ? null : new EdmUser(this, UserId);
        }

        public IEdmPos5 GetFirstUserPosition()
        {
            return new EdmPos(Db.Users.Select(u => (object)new EdmUser(this, u.Id)));
        }

        public IEdmUser5 GetNextUser(IEdmPos5 poPos)
        {
            return (IEdmUser5)EdmPos.Next(poPos);
        }

        public IEdmPos5 GetFirstUserGroupPosition()
        {
            return new EdmPos(Db.Groups.Select(g => (object)new EdmUserGroup(this, g.Id)));
        }

        public IEdmUserGroup5 GetNextUserGroup(IEdmPos5 poPos)
        {
            return (IEdmUserGroup5)EdmPos.Next(poPos);
        }

        /// <summary>The stand-in knows one logged-in user per vault object: this one's.</summary>
        public IEdmPos5 GetFirstLoggedInUserPosition(string bsVaultName)
        {
            return new EdmPos(new object[] { Me.Name });
        }

        public void GetNextLoggedInUser(IEdmPos5 poPos, out string pbsUserName, out string pbsComputer, out string pbsVault, ref object poLoginTime)
        {
            pbsUserName = (string)EdmPos.Next(poPos);
            pbsComputer = ComputerName;
            pbsVault = _name;
            poLoginTime = _loginTime;
        }

        public void GetFolderPermissions(int lOwnerID, EdmObjectType eOwnerType, int lFolderID, int lEdmGetPermFlags, out EdmFolderPermission[] ppoPermissions)
        {
            VaultDb db = Db;
            var list = new List<EdmFolderPermission>();
            for (FolderRec f = db.Folder(lFolderID); f != null; f = lEdmGetPermFlags == 1 ? null : db.Folder(f.ParentId))
                foreach (PermRec p in db.Permissions.Where(p => p.Is(EdmObjectType.EdmObject_Folder, f.Id, lOwnerID, eOwnerType)))
                    list.Add(new EdmFolderPermission { mlOwnerID = p.OwnerId, meOwnerType = p.OwnerType, mlFolderID = f.Id, mlEdmRightFlag = p.Rights });
            ppoPermissions = list.ToArray();
        }

        public void GetStatePermissions(int lOwnerID, EdmObjectType eOwnerType, int lStateID, out EdmStatePermission[] ppoPermissions)
        {
            ppoPermissions = Perms(EdmObjectType.EdmObject_State, lStateID, lOwnerID, eOwnerType)
                .Select(p => new EdmStatePermission { mlEdmRightFlag = p.Rights }).ToArray();
        }

        public void GetTransitionPermissions(int lOwnerID, EdmObjectType eOwnerType, int lTransitionID, out EdmTransitionPermission[] ppoPermissions)
        {
            ppoPermissions = Perms(EdmObjectType.EdmObject_Transition, lTransitionID, lOwnerID, eOwnerType)
                .Select(p => new EdmTransitionPermission { mlEdmRightFlag = p.Rights }).ToArray();
        }

        private IEnumerable<PermRec> Perms(EdmObjectType type, int objectId, int ownerId, EdmObjectType ownerType)
        {
            return Db.Permissions.Where(p => p.Is(type, objectId, ownerId, ownerType)).ToList();
        }

        public void SetFolderPermissions(EdmFolderPermission[] poPermissions)
        {
            foreach (EdmFolderPermission p in poPermissions ?? new EdmFolderPermission[0])
                SetPermission(EdmObjectType.EdmObject_Folder, p.mlFolderID, p.mlOwnerID, p.meOwnerType, p.mlEdmRightFlag);
        }

        // ── IEdmVariableMgr5 ────────────────────────────────────────

        public IEdmPos5 GetFirstVariablePosition()
        {
            return new EdmPos(Db.Variables.Select(v => (object)new EdmVariable(v.Id, v.Name)));
        }

        public IEdmVariable5 GetNextVariable(IEdmPos5 poPos)
        {
            return (IEdmVariable5)EdmPos.Next(poPos);
        }

        // ── Rights ──────────────────────────────────────────────────

        /// <summary>
        /// The logged-in user's rights in a folder: all for an administrator (EditUserMgr) or where no
        /// permission is set on the folder or above it; otherwise those granted to the user and the user's
        /// groups on the folder and above it.
        /// </summary>
        internal int FolderRights(VaultDb db, int folderId)
        {
            UserRec me = db.User(UserId);
            if (me == null) return 0;
            if ((me.SysRights & (int)EdmSysRightFlags.EdmSysRight_EditUserMgr) != 0) return -1;
            var chain = new HashSet<int>();
            for (FolderRec f = db.Folder(folderId); f != null && chain.Add(f.Id); f = db.Folder(f.ParentId)) { }
            var set = db.Permissions.Where(p => p.ObjectType == EdmObjectType.EdmObject_Folder && chain.Contains(p.ObjectId)).ToList();
            if (set.Count == 0) return -1;
            return set.Where(p => Owns(db, p)).Aggregate(0, (r, p) => r | p.Rights);
        }

        /// <summary>The permission is the logged-in user's or one of the user's groups'.</summary>
        internal bool Owns(VaultDb db, PermRec p)
        {
            if (p.OwnerType == EdmObjectType.EdmObject_User) return p.OwnerId == UserId;
            return db.Groups.Any(g => g.Id == p.OwnerId && g.Members.Contains(UserId));
        }

        internal void Require(VaultDb db, int folderId, EdmRightFlags right)
        {
            if ((FolderRights(db, folderId) & (int)right) == 0)
                throw EdmErr.Raise(EdmErr.PermissionDenied, "Permission denied: " + right + ".");
        }

        // ── Paths ───────────────────────────────────────────────────

        /// <summary>A path with either separator, in this machine's form, without a trailing separator.</summary>
        internal static string Norm(string path)
        {
            return (path ?? "").Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar)
                               .TrimEnd(Path.DirectorySeparatorChar);
        }

        internal string FolderPath(VaultDb db, int folderId)
        {
            var parts = new List<string>();
            for (FolderRec f = db.Folder(folderId); f != null && f.Id != 1; f = db.Folder(f.ParentId)) parts.Insert(0, f.Name);
            return parts.Count == 0 ? Live.Root : Path.Combine(Live.Root, Path.Combine(parts.ToArray()));
        }

        internal string FilePath(VaultDb db, FileRec f)
        {
            return Path.Combine(FolderPath(db, f.FolderId), f.Name);
        }

        internal FolderRec FolderAt(VaultDb db, string path)
        {
            string p = Norm(path), root = Live.Root;
            if (!p.StartsWith(root, StringComparison.OrdinalIgnoreCase)) return null;
            string rel = p.Substring(root.Length);
            if (rel.Length > 0 && rel[0] != Path.DirectorySeparatorChar) return null;
            FolderRec cur = db.Folder(1);
            foreach (string part in rel.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries))
            {
                cur = db.SubFolder(cur.Id, part);
                if (cur == null) return null;
            }
            return cur;
        }

        // ── Stand-in only: setting up a vault (tests, examples) ─────

        /// <summary>Adds a user (or updates the one with that name); returns its ID.</summary>
        public int AddUser(string name, string password = "", EdmSysRightFlags sysRights = EdmSysRightFlags.EdmSysRight_None, string fullName = null, string email = null)
        {
            return Live.Write(db =>
            {
                UserRec u = db.Named(db.Users, name);
                u.Password = password ?? "";
                u.SysRights = (int)sysRights;
                u.FullName = fullName ?? name;
                u.Initials = new string((fullName ?? name).Split(' ').Where(w => w.Length > 0).Select(w => w[0]).ToArray());
                u.Email = email;
                return u.Id;
            });
        }

        /// <summary>Adds a group with the named members (or adds them to the existing group); returns its ID.</summary>
        public int AddGroup(string name, params string[] members)
        {
            return Live.Write(db =>
            {
                GroupRec g = db.Named(db.Groups, name);
                foreach (string m in members)
                {
                    UserRec u = db.User(m) ?? throw EdmErr.Raise(EdmErr.InvalidName, "No user " + m + ".");
                    if (!g.Members.Contains(u.Id)) g.Members.Add(u.Id);
                }
                return g.Id;
            });
        }

        /// <summary>Adds a state to a workflow (created when missing); returns the state's ID.</summary>
        public int AddState(string workflow, string state)
        {
            return Live.Write(db => db.Named(db.Named(db.Workflows, workflow).States, state).Id);
        }

        /// <summary>Adds a transition between two states of one workflow; returns its ID.</summary>
        public int AddTransition(string workflow, string name, string from, string to)
        {
            return Live.Write(db =>
            {
                WorkflowRec wf = db.Named(db.Workflows, workflow);
                int a = db.Named(wf.States, from).Id, b = db.Named(wf.States, to).Id;
                var t = new TransRec { Id = db.NewId(), Name = name, From = a, To = b };
                wf.Transitions.Add(t);
                return t.Id;
            });
        }

        /// <summary>Defines a card variable (when missing); returns its ID.</summary>
        public int AddVariable(string name)
        {
            return Live.Write(db => db.Named(db.Variables, name).Id);
        }

        /// <summary>
        /// Defines the card for files of an extension ("pdf"), or the folder card (""), with its variables. Where
        /// a card exists, SetVar(..., true) and folder writes keep only the variables on it.
        /// </summary>
        public void SetCard(string extension, params string[] variables)
        {
            Live.Write(db =>
            {
                foreach (string v in variables) db.Named(db.Variables, v);
                db.Cards[EdmVars.CardKey(extension)] = variables.ToList();
            });
        }

        /// <summary>Grants rights on a folder, state or transition to a user or group.</summary>
        public void SetPermission(EdmObjectType objectType, int objectId, int ownerId, EdmObjectType ownerType, int rights)
        {
            Live.Write(db =>
            {
                db.Permissions.RemoveAll(p => p.Is(objectType, objectId, ownerId, ownerType));
                db.Permissions.Add(new PermRec { ObjectType = objectType, ObjectId = objectId, OwnerId = ownerId, OwnerType = ownerType, Rights = rights });
            });
        }

        /// <summary>Records that <paramref name="parentFileId"/> references a file (0 with a name: a broken reference).</summary>
        public void AddReference(int parentFileId, int childFileId, string referencedAs = null)
        {
            Live.Write(db =>
            {
                FileRec child = db.File(childFileId);
                db.File(parentFileId).Refs.Add(new RefRec { FileId = child?.Id ?? 0, FolderId = child?.FolderId ?? 0, Name = referencedAs ?? child?.Name });
            });
        }

        /// <summary>Defines a serial number: <paramref name="format"/> is a .NET format of the counter, e.g. "PRT-{0:00000}".</summary>
        public void AddSerialNumber(string name, string format, int next = 1)
        {
            Live.Write(db =>
            {
                db.Serials.RemoveAll(s => VaultDb.Same(s.Name, name));
                db.Serials.Add(new SerialRec { Name = name, Format = format, Next = next });
            });
        }

        /// <summary>Adds a column set; returns its ID.</summary>
        public int AddColumnSet(string name)
        {
            return Live.Write(db =>
            {
                var c = new NamedRec { Id = db.NewId(), Name = name };
                db.ColumnSets.Add(c);
                return c.Id;
            });
        }
    }
}
