// Stand-in for SOLIDWORKS PDM (EPDM.Interop.epdm): the vault's records, kept in one file in the vault folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Threading;

namespace EPDM.Interop.epdm
{
    /// <summary>
    /// Every vault record is held in this one serialized object graph in an XML file under the
    /// vault folder. SOLIDWORKS PDM keeps the same records in a SQL Server database behind its
    /// server.
    /// </summary>
    [DataContract(Namespace = "")]
    internal sealed class VaultDb
    {
        [DataMember] public int NextId = 100;
        [DataMember] public List<FolderRec> Folders = new List<FolderRec>();
        [DataMember] public List<FileRec> Files = new List<FileRec>();
        [DataMember] public List<UserRec> Users = new List<UserRec>();
        [DataMember] public List<GroupRec> Groups = new List<GroupRec>();
        [DataMember] public List<WorkflowRec> Workflows = new List<WorkflowRec>();
        [DataMember] public List<NamedRec> Variables = new List<NamedRec>();
        [DataMember] public Dictionary<string, List<string>> Cards = new Dictionary<string, List<string>>();
        [DataMember] public Dictionary<string, Dictionary<string, string>> Dictionaries = new Dictionary<string, Dictionary<string, string>>();
        [DataMember] public List<PermRec> Permissions = new List<PermRec>();
        [DataMember] public List<SerialRec> Serials = new List<SerialRec>();
        [DataMember] public List<NamedRec> ColumnSets = new List<NamedRec>();
        [DataMember] public List<HistRec> History = new List<HistRec>();

        public int NewId() { return NextId++; }
        public FolderRec Folder(int id) { return Folders.FirstOrDefault(f => f.Id == id); }
        public FileRec File(int id) { return Files.FirstOrDefault(f => f.Id == id); }
        public UserRec User(int id) { return Users.FirstOrDefault(u => u.Id == id); }
        public UserRec User(string name) { return Users.FirstOrDefault(u => Same(u.Name, name)); }
        public FolderRec SubFolder(int parentId, string name) { return Folders.FirstOrDefault(f => f.ParentId == parentId && Same(f.Name, name)); }
        public FileRec FileIn(int folderId, string name) { return Files.FirstOrDefault(f => f.FolderId == folderId && Same(f.Name, name)); }
        public IEnumerable<StateRec> States { get { return Workflows.SelectMany(w => w.States); } }
        public IEnumerable<TransRec> Transitions { get { return Workflows.SelectMany(w => w.Transitions); } }
        public static bool Same(string a, string b) { return string.Equals(a, b, StringComparison.OrdinalIgnoreCase); }

        /// <summary>The record of that name in the list, added with a new ID when missing.</summary>
        public T Named<T>(List<T> list, string name) where T : NamedRec, new()
        {
            T r = list.FirstOrDefault(x => Same(x.Name, name));
            if (r == null) list.Add(r = new T { Id = NewId(), Name = name });
            return r;
        }

        /// <summary>A new vault: root folder 1, the user Admin (all system rights) and one small workflow.</summary>
        public static VaultDb Create(string rootName)
        {
            var db = new VaultDb();
            db.Folders.Add(new FolderRec { Id = 1, ParentId = 0, Name = rootName });
            db.Users.Add(new UserRec { Id = db.NewId(), Name = "Admin", FullName = "Administrator", Password = "", SysRights = -1 });
            var wf = new WorkflowRec { Id = db.NewId(), Name = "Default Workflow" };
            var wip = new StateRec { Id = db.NewId(), Name = "Work in Progress" };
            var ok = new StateRec { Id = db.NewId(), Name = "Approved" };
            wf.States.Add(wip);
            wf.States.Add(ok);
            wf.Transitions.Add(new TransRec { Id = db.NewId(), Name = "Approve", From = wip.Id, To = ok.Id });
            wf.Transitions.Add(new TransRec { Id = db.NewId(), Name = "Revise", From = ok.Id, To = wip.Id });
            db.Workflows.Add(wf);
            return db;
        }

        public void Log(int fileId, int type)
        {
            History.Add(new HistRec { FileId = fileId, Type = type, Date = DateTime.Now });
        }
    }

    [DataContract(Namespace = "")]
    internal sealed class FolderRec
    {
        [DataMember] public int Id;
        [DataMember] public int ParentId;
        [DataMember] public string Name;
        [DataMember] public Dictionary<string, object> Vars = new Dictionary<string, object>();
    }

    [DataContract(Namespace = "")]
    internal sealed class FileRec
    {
        [DataMember] public int Id;
        [DataMember] public int FolderId;
        [DataMember] public string Name;
        [DataMember] public int Version;
        [DataMember] public int StateId;
        [DataMember] public int LockedBy;
        [DataMember] public string LockedOn;
        [DataMember] public string LockPath;
        /// <summary>Configuration ("@", "" or a name) → variable → value.</summary>
        [DataMember] public Dictionary<string, Dictionary<string, object>> Vars = new Dictionary<string, Dictionary<string, object>>();
        [DataMember] public List<RefRec> Refs = new List<RefRec>();
    }

    [DataContract(Namespace = "")]
    internal sealed class RefRec
    {
        [DataMember] public int FileId;
        [DataMember] public int FolderId;
        [DataMember] public string Name;
        [DataMember] public bool Custom;
    }

    [DataContract(Namespace = "")]
    internal sealed class UserRec : NamedRec
    {
        [DataMember] public string FullName;
        [DataMember] public string Initials;
        [DataMember] public string Email;
        [DataMember] public string Password;
        [DataMember] public int SysRights;
    }

    [DataContract(Namespace = "")]
    internal sealed class GroupRec : NamedRec
    {
        [DataMember] public List<int> Members = new List<int>();
    }

    [DataContract(Namespace = "")]
    internal sealed class WorkflowRec : NamedRec
    {
        [DataMember] public List<StateRec> States = new List<StateRec>();
        [DataMember] public List<TransRec> Transitions = new List<TransRec>();
    }

    [DataContract(Namespace = "")]
    internal sealed class StateRec : NamedRec
    {
    }

    [DataContract(Namespace = "")]
    internal sealed class TransRec : NamedRec
    {
        [DataMember] public int From;
        [DataMember] public int To;
    }

    [DataContract(Namespace = "")]
    internal class NamedRec
    {
        [DataMember] public int Id;
        [DataMember] public string Name;
    }

    /// <summary>A right granted to a user or group on a folder, state or transition.</summary>
    [DataContract(Namespace = "")]
    internal sealed class PermRec
    {
        [DataMember] public EdmObjectType ObjectType;
        [DataMember] public int ObjectId;
        [DataMember] public int OwnerId;
        [DataMember] public EdmObjectType OwnerType;
        [DataMember] public int Rights;

        public bool Is(EdmObjectType objectType, int objectId, int ownerId, EdmObjectType ownerType)
        {
            return ObjectType == objectType && ObjectId == objectId && OwnerId == ownerId && OwnerType == ownerType;
        }
    }

    [DataContract(Namespace = "")]
    internal sealed class SerialRec
    {
        [DataMember] public string Name;
        [DataMember] public string Format;
        [DataMember] public int Next;
    }

    [DataContract(Namespace = "")]
    internal sealed class HistRec
    {
        [DataMember] public int FileId;
        [DataMember] public int Type;
        [DataMember] public DateTime Date;
    }

    /// <summary>
    /// The records of one vault folder: read from and written to &lt;root&gt;/.epdm/vault.xml. Writes take a
    /// lock file, so processes opening the same folder see each other's changes and test-and-set is atomic.
    /// </summary>
    internal sealed class VaultStore
    {
        private static readonly Dictionary<string, VaultStore> Open = new Dictionary<string, VaultStore>(StringComparer.OrdinalIgnoreCase);
        private static readonly DataContractSerializer Serializer = new DataContractSerializer(typeof(VaultDb));

        private readonly string _file;
        private readonly string _lock;
        private VaultDb _db;
        private DateTime _stamp;
        private long _length = -1;

        public string Root { get; }
        /// <summary>Where the latest checked-in content of each file is kept.</summary>
        public string ContentDir { get; }

        private VaultStore(string root)
        {
            Root = root;
            string dir = Path.Combine(root, ".epdm");
            Directory.CreateDirectory(dir);
            // Content is stored under the view's own local root, in the .epdm/content folder. In
            // PDM the local view folder is only a cache, and file content lives on the archive
            // server.
            ContentDir = Path.Combine(dir, "content");
            _file = Path.Combine(dir, "vault.xml");
            _lock = Path.Combine(dir, "vault.lock");
        }

        public static VaultStore Get(string root)
        {
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            lock (Open)
            {
                if (!Open.TryGetValue(root, out VaultStore s))
                {
                    Directory.CreateDirectory(root);
                    Open[root] = s = new VaultStore(root);
                }
                return s;
            }
        }

        /// <summary>The current records (reloaded when another process has written them).</summary>
        public VaultDb Read()
        {
            lock (this)
            {
                var fi = new FileInfo(_file);
                if (!fi.Exists) return Write(db => db);
                if (_db == null || fi.LastWriteTimeUtc != _stamp || fi.Length != _length)
                {
                    _db = WithRetry(Load);
                    _stamp = fi.LastWriteTimeUtc;
                    _length = fi.Length;
                }
                return _db;
            }
        }

        /// <summary>Reads the latest records, applies <paramref name="change"/> and saves them, under the vault lock.</summary>
        public T Write<T>(Func<VaultDb, T> change)
        {
            lock (this)
            {
                using (WithRetry(() => new FileStream(_lock, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1, FileOptions.DeleteOnClose)))
                {
                    _db = File.Exists(_file) ? Load() : VaultDb.Create(Path.GetFileName(Root));
                    T result;
                    try { result = change(_db); }
                    catch
                    {
                        // A change that fails is not saved; the records are read again on the next call.
                        _db = null;
                        throw;
                    }
                    string tmp = _file + ".tmp";
                    using (var s = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        Serializer.WriteObject(s, _db);
                    if (File.Exists(_file)) File.Delete(_file);
                    File.Move(tmp, _file);
                    var fi = new FileInfo(_file);
                    _stamp = fi.LastWriteTimeUtc;
                    _length = fi.Length;
                    return result;
                }
            }
        }

        public void Write(Action<VaultDb> change)
        {
            Write(db => { change(db); return 0; });
        }

        private VaultDb Load()
        {
            using (var s = new FileStream(_file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                return (VaultDb)Serializer.ReadObject(s);
        }

        private T WithRetry<T>(Func<T> open)
        {
            for (int i = 0; ; i++)
            {
                try { return open(); }
                catch (IOException) when (i < 200)
                {
                    // A lock file left by a process that died is taken over after 30 seconds.
                    try
                    {
                        if (i == 199 || (File.Exists(_lock) && DateTime.UtcNow - File.GetLastWriteTimeUtc(_lock) > TimeSpan.FromSeconds(30)))
                            File.Delete(_lock);
                    }
                    catch (IOException) { }
                    Thread.Sleep(25);
                }
            }
        }
    }

    /// <summary>
    /// The vault views of this machine: the environment variable EPDM_VAULTS, "Name=folder;Other=folder2".
    /// </summary>
    internal static class VaultViews
    {
        public const string Variable = "EPDM_VAULTS";

        /// <summary>
        /// Vault views come only from the EPDM_VAULTS variable, split on ';' with each part split
        /// at its first '='. A part with no '=', or with '=' first, such as "=x", is skipped. The
        /// real client instead lists the views that its view setup has registered on the machine.
        /// </summary>
        public static List<KeyValuePair<string, string>> All()
        {
            var list = new List<KeyValuePair<string, string>>();
            foreach (string part in (Environment.GetEnvironmentVariable(Variable) ?? "").Split(';'))
            {
                int eq = part.IndexOf('=');
                if (eq <= 0) continue;
                list.Add(new KeyValuePair<string, string>(part.Substring(0, eq).Trim(), part.Substring(eq + 1).Trim()));
            }
            return list;
        }

        public static string Folder(string vaultName)
        {
            foreach (var kv in All())
                if (VaultDb.Same(kv.Key, vaultName)) return kv.Value;
            return null;
        }
    }

    /// <summary>The COM errors the stand-in raises (HRESULTs as the PDM API uses them).</summary>
    internal static class EdmErr
    {
        public const int PermissionDenied = unchecked((int)0x8004020B);
        public const int LockedByOther = unchecked((int)0x80040270);
        public const int InvalidId = unchecked((int)0x80040204);
        public const int InvalidName = unchecked((int)0x80040206);
        public const int NameExists = unchecked((int)0x80040216);
        public const int NotLocked = unchecked((int)0x80040272);
        public const int FileLocked = unchecked((int)0x80040271);
        public const int NoTransition = unchecked((int)0x80040290);
        public const int LoginFailed = unchecked((int)0x80040203);
        public const int NotLoggedIn = unchecked((int)0x80040202);

        public static COMException Raise(int hr, string message)
        {
            return new COMException(message, hr);
        }
    }
}
