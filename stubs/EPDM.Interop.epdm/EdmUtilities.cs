// Stand-in for SOLIDWORKS PDM (EPDM.Interop.epdm): users, groups, workflows, dictionaries, search, serial
// numbers, batch card updates, history, and the task and command-manager objects the PDM client hands an add-in.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace EPDM.Interop.epdm
{
    /// <summary>
    /// Wraps vault records as the PDM interop objects for users, groups, workflows, states,
    /// transitions, dictionaries, file search, serial numbers, batch folder-card updates and
    /// history; most of them read through EdmVault5.Db and write through Live.Write, and the
    /// enumerations return an EdmPos that the matching GetNext call advances. The task instance and
    /// command manager only hold what an add-in sets on them.
    /// </summary>
    internal sealed class EdmUser : IEdmUser10
    {
        private readonly EdmVault5 _v;

        public EdmUser(EdmVault5 v, int id) { _v = v; ID = id; }

        public int ID { get; }
        private UserRec Rec { get { return _v.Db.User(ID) ?? new UserRec { Id = ID, Name = "?" }; } }
        public string Name { get { return Rec.Name; } }
        public string FullName { get { return Rec.FullName; } }
        public string Initials { get { return Rec.Initials; } }
        public string Email { get { return Rec.Email; } }
        public bool IsLoggedIn { get { return ID == _v.UserId; } }

        public bool HasSysRight(EdmSysRightFlags eRight)
        {
            return (Rec.SysRights & (int)eRight) == (int)eRight;
        }
    }

    internal sealed class EdmUserGroup : IEdmUserGroup5
    {
        private readonly EdmVault5 _v;

        public EdmUserGroup(EdmVault5 v, int id) { _v = v; ID = id; }

        public int ID { get; }
        private GroupRec Rec { get { return _v.Db.Groups.First(g => g.Id == ID); } }
        public string Name { get { return Rec.Name; } }

        public IEdmPos5 GetFirstUserPosition()
        {
            return new EdmPos(Rec.Members.Select(m => (object)new EdmUser(_v, m)));
        }

        public IEdmUser5 GetNextUser(IEdmPos5 poPos) { return (IEdmUser5)EdmPos.Next(poPos); }
    }

    internal sealed class EdmVariable : IEdmVariable5
    {
        public EdmVariable(int id, string name) { ID = id; Name = name; }

        public int ID { get; }
        public string Name { get; }
    }

    internal sealed class EdmState : IEdmState6
    {
        private readonly EdmVault5 _v;

        public EdmState(EdmVault5 v, int id) { _v = v; ID = id; }

        public int ID { get; }
        public string Name { get { return _v.Db.States.First(s => s.Id == ID).Name; } }

        /// <summary>
        /// bOnlyTransitionsFromThisState is ignored, so this always lists only the transitions
        /// leaving this state, unlike PDM, which with false also lists the transitions leading into
        /// it.
        /// </summary>
        public IEdmPos5 GetFirstTransitionPosition(bool bOnlyTransitionsFromThisState)
        {
            return new EdmPos(_v.Db.Transitions.Where(t => t.From == ID).Select(t => (object)new EdmTransition(_v, t.Id)));
        }

        public IEdmTransition5 GetNextTransition(IEdmPos5 poPos) { return (IEdmTransition5)EdmPos.Next(poPos); }
    }

    internal sealed class EdmTransition : IEdmTransition5
    {
        private readonly EdmVault5 _v;

        public EdmTransition(EdmVault5 v, int id) { _v = v; ID = id; }

        public int ID { get; }
        private TransRec Rec { get { return _v.Db.Transitions.First(t => t.Id == ID); } }
        public string Name { get { return Rec.Name; } }
        public IEdmState5 ToState { get { return new EdmState(_v, Rec.To); } }
    }

    internal sealed class EdmWorkflow : IEdmWorkflow6
    {
        private readonly EdmVault5 _v;

        public EdmWorkflow(EdmVault5 v, int id) { _v = v; ID = id; }

        public int ID { get; }
        private WorkflowRec Rec { get { return _v.Db.Workflows.First(w => w.Id == ID); } }
        public string Name { get { return Rec.Name; } }

        public IEdmPos5 GetFirstStatePosition()
        {
            return new EdmPos(Rec.States.Select(s => (object)new EdmState(_v, s.Id)));
        }

        public IEdmState6 GetNextState(IEdmPos5 poPos) { return (IEdmState6)EdmPos.Next(poPos); }
    }

    internal sealed class EdmWorkflowMgr : IEdmWorkflowMgr6
    {
        private readonly EdmVault5 _v;

        public EdmWorkflowMgr(EdmVault5 v) { _v = v; }

        public IEdmPos5 GetFirstWorkflowPosition()
        {
            return new EdmPos(_v.Db.Workflows.Select(w => (object)new EdmWorkflow(_v, w.Id)));
        }

        public IEdmWorkflow6 GetNextWorkflow(IEdmPos5 poPos) { return (IEdmWorkflow6)EdmPos.Next(poPos); }
    }

    /// <summary>A named vault dictionary of strings; every call reads or writes the vault's records.</summary>
    internal sealed class EdmDictionary : IEdmDictionary5
    {
        private readonly EdmVault5 _v;
        private readonly string _name;

        public EdmDictionary(EdmVault5 v, string name) { _v = v; _name = name; }

        /// <summary>The named dictionary's entries, created when missing.</summary>
        internal static Dictionary<string, string> Entries(VaultDb db, string name)
        {
            if (!db.Dictionaries.TryGetValue(name, out Dictionary<string, string> d)) db.Dictionaries[name] = d = new Dictionary<string, string>();
            return d;
        }

        public bool StringGetAt(string bsKey, out string pbsRetValue)
        {
            pbsRetValue = null;
            return _v.Db.Dictionaries.TryGetValue(_name, out Dictionary<string, string> d) && d.TryGetValue(bsKey, out pbsRetValue);
        }

        public void StringSetAt(string bsKey, string bsValue)
        {
            _v.Live.Write(db => { Entries(db, _name)[bsKey] = bsValue ?? ""; });
        }

        /// <summary>Sets the key only when it is absent; true when it was set.</summary>
        public bool StringTestAndSetAt(string bsKey, string bsValue)
        {
            return _v.Live.Write(db =>
            {
                var d = Entries(db, _name);
                if (d.ContainsKey(bsKey)) return false;
                d[bsKey] = bsValue ?? "";
                return true;
            });
        }

        public void StringRemoveAt(string bsKey)
        {
            _v.Live.Write(db => { Entries(db, _name).Remove(bsKey); });
        }

        public IEdmPos5 StringFindKeys(string bsKeySubString)
        {
            return Position(k => k.IndexOf(bsKeySubString ?? "", StringComparison.OrdinalIgnoreCase) >= 0);
        }

        public IEdmPos5 StringGetFirstPosition()
        {
            return Position(k => true);
        }

        private IEdmPos5 Position(Func<string, bool> match)
        {
            _v.Db.Dictionaries.TryGetValue(_name, out Dictionary<string, string> d);
            return new EdmPos((d ?? new Dictionary<string, string>()).Where(kv => match(kv.Key))
                .OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => (object)kv));
        }

        public void StringGetNextAssoc(IEdmPos5 poPos, out string pbsRetKey, out string pbsRetValue)
        {
            var kv = (KeyValuePair<string, string>)EdmPos.Next(poPos);
            pbsRetKey = kv.Key;
            pbsRetValue = kv.Value;
        }
    }

    /// <summary>Search for files by name pattern ('%' or '*' for any text), from a folder.</summary>
    internal sealed class EdmSearch : IEdmSearch5
    {
        private readonly EdmVault5 _v;
        private EdmPos _results;

        public EdmSearch(EdmVault5 v) { _v = v; }

        public string FileName { get; set; }
        public bool FindFiles { get; set; } = true;
        /// <summary>
        /// FindFolders is never read, so GetFirstResult returns no folders even when it is true,
        /// unlike PDM, whose search then also finds folders.
        /// </summary>
        public bool FindFolders { get; set; }
        public bool Recursive { get; set; } = true;
        public int StartFolderID { get; set; }

        public IEdmSearchResult5 GetFirstResult()
        {
            VaultDb db = _v.Db;
            string pattern = string.IsNullOrEmpty(FileName) ? "%" : FileName;
            var re = new Regex("^" + Regex.Escape(pattern).Replace("%", ".*").Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase);
            var folders = new List<int>();
            void Walk(int id)
            {
                folders.Add(id);
                if (Recursive) foreach (FolderRec sub in db.Folders.Where(f => f.ParentId == id)) Walk(sub.Id);
            }
            Walk(StartFolderID > 0 ? StartFolderID : 1);
            var hits = new List<object>();
            foreach (int id in folders)
            {
                if (FindFiles)
                    hits.AddRange(db.Files.Where(f => f.FolderId == id && re.IsMatch(f.Name))
                        .Select(f => new EdmSearchResult(f.Id, f.Name)));
            }
            _results = new EdmPos(hits);
            return GetNextResult();
        }

        public IEdmSearchResult5 GetNextResult()
        {
            return _results == null ? null : (IEdmSearchResult5)EdmPos.Next(_results);
        }
    }

    internal sealed class EdmSearchResult : IEdmSearchResult5
    {
        public EdmSearchResult(int id, string name) { ID = id; Name = name; }

        public int ID { get; }
        public string Name { get; }
    }

    internal sealed class EdmSerNoGen : IEdmSerNoGen7
    {
        private readonly EdmVault5 _v;

        public EdmSerNoGen(EdmVault5 v) { _v = v; }

        /// <summary>The next number of the named serial number, formatted; each call takes a new one.</summary>
        public string GenerateSerNo(string bsSerNoName, int lParentWnd, string bsPath, int lFileID, int lFolderID, int lVarID, int lCfgID)
        {
            return _v.Live.Write(db =>
            {
                SerialRec s = db.Serials.FirstOrDefault(x => VaultDb.Same(x.Name, bsSerNoName))
                              ?? throw EdmErr.Raise(EdmErr.InvalidName, "No serial number named " + bsSerNoName + ".");
                return string.Format(CultureInfo.InvariantCulture, s.Format, s.Next++);
            });
        }

        public void GetSerialNumberNames(out string[] ppoNames)
        {
            ppoNames = _v.Db.Serials.Select(s => s.Name).ToArray();
        }
    }

    /// <summary>Queued folder card writes, applied together by CommitUpdate.</summary>
    internal sealed class EdmBatchUpdate : IEdmBatchUpdate2
    {
        private readonly EdmVault5 _v;
        private readonly List<Tuple<int, int, object>> _queue = new List<Tuple<int, int, object>>();

        public EdmBatchUpdate(EdmVault5 v) { _v = v; }

        public void SetFolderVar(int lFolderID, int lVariableID, ref object poValue, int lEdmBatchFlags)
        {
            _queue.Add(Tuple.Create(lFolderID, lVariableID, poValue));
        }

        /// <summary>Returns the number of errors. A variable not on an existing folder card is not stored.</summary>
        public int CommitUpdate(out EdmBatchError2[] ppoErrors, object poCallback)
        {
            var errors = new List<EdmBatchError2>();
            _v.Live.Write(db =>
            {
                foreach (var q in _queue)
                {
                    FolderRec f = db.Folder(q.Item1);
                    NamedRec var = db.Variables.FirstOrDefault(x => x.Id == q.Item2);
                    if (f == null || var == null)
                    {
                        errors.Add(new EdmBatchError2 { mlVariableID = q.Item2, mlErrorCode = EdmErr.InvalidId });
                        continue;
                    }
                    if (EdmVars.OnCard(db, "", var.Name)) EdmVars.Set(f.Vars, var.Name, q.Item3);
                }
            });
            _queue.Clear();
            ppoErrors = errors.ToArray();
            return errors.Count;
        }
    }

    internal sealed class EdmHistory : IEdmHistory
    {
        private readonly EdmVault5 _v;
        private readonly List<int> _files = new List<int>();

        public EdmHistory(EdmVault5 v) { _v = v; }

        public void AddFile(int lFileID) { _files.Add(lFileID); }

        /// <summary>The events of the added files whose type has a bit of <paramref name="lEdmHistoryType"/> (-1: all).</summary>
        public void GetHistory(ref EdmHistoryItem[] ppoRetHistory, int lEdmHistoryType)
        {
            // Only moDate is filled in each item, unlike PDM, which also reports the event's type,
            // user and comment.
            ppoRetHistory = _v.Db.History.Where(h => _files.Contains(h.FileId) && (h.Type & lEdmHistoryType) != 0)
                .OrderBy(h => h.Date)
                .Select(h => new EdmHistoryItem { moDate = h.Date })
                .ToArray();
        }
    }

    /// <summary>
    /// Stand-in only: the task object the PDM client passes in EdmCmd.mpoExtra for the task hooks
    /// (properties while setting a task up, an instance while launching or running it).
    /// </summary>
    public class EdmTaskInstance : IEdmTaskInstance, IEdmTaskProperties
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();
        public string TaskName { get; set; } = "Task";
        public int TaskFlags { get; set; }
        public EdmTaskSetupPage[] SetupPages { get; private set; }
        /// <summary>Set to EdmTaskStat_CancelPending to ask a running task to stop.</summary>
        public EdmTaskStatus Status { get; set; }

        /// <summary>
        /// The menu commands are discarded in this stub, unlike PDM, which offers them for the
        /// task.
        /// </summary>
        public void SetMenuCmds(EdmTaskMenuCmd[] ppoCmds) { }
        public void SetSetupPages(EdmTaskSetupPage[] ppoPages) { SetupPages = ppoPages; }
        public object GetValEx(string bsValName) { return _values.TryGetValue(bsValName, out object v) ? v : null; }
        public void SetValEx(string bsValName, object poValue) { _values[bsValName] = poValue; }
        public EdmTaskStatus GetStatus() { return Status; }
        /// <summary>
        /// Both progress calls do nothing here, while PDM shows the range, position and text for
        /// the running task.
        /// </summary>
        public void SetProgressRange(int lMax, int lPos, string bsDocStr) { }
        public void SetProgressPos(int lPos, string bsDocStr) { }

        /// <summary>
        /// Only the status is kept; the HRESULT, custom message and notification arguments are
        /// dropped, whereas PDM reports them with the task's status.
        /// </summary>
        public void SetStatus(EdmTaskStatus eStatus, int lHRESULT = 0, string bsCustomMsg = null, object poNotificationAttachments = null, string bsExtraNotificationMsg = "")
        {
            Status = eStatus;
        }
    }

    /// <summary>Stand-in only: records the commands and hooks an add-in registers in GetAddInInfo.</summary>
    public class EdmCmdMgr : IEdmCmdMgr5
    {
        public List<EdmTaskMenuCmd> Commands { get; } = new List<EdmTaskMenuCmd>();
        public List<EdmCmdType> Hooks { get; } = new List<EdmCmdType>();

        /// <summary>
        /// Only the ID, menu string, flags and status-bar help are recorded; the tooltip, button
        /// index and image list are dropped, unlike PDM, which uses them for the command's toolbar
        /// button.
        /// </summary>
        public void AddCmd(int lCmdID, string bsMenuString, int lEdmMenuFlags = 0, string bsStatusBarHelp = "", string bsToolTip = "", int lButtonIndex = -1, int lImageList = 0)
        {
            Commands.Add(new EdmTaskMenuCmd { mlCmdID = lCmdID, mbsMenuString = bsMenuString, mlEdmMenuFlags = lEdmMenuFlags, mbsStatusBarHelp = bsStatusBarHelp });
        }

        public void AddHook(EdmCmdType eCmdType, object poReserved = null)
        {
            Hooks.Add(eCmdType);
        }
    }
}
