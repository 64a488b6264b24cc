// Stand-in for SOLIDWORKS PDM (EPDM.Interop.epdm): the interfaces the code calls, declared as it calls them.
using System;

namespace EPDM.Interop.epdm
{
    public interface IEdmPos5
    {
        bool IsNull { get; }
    }

    public interface IEdmVault5
    {
        string Name { get; }
        string RootFolderPath { get; }
        IEdmFolder5 RootFolder { get; }
        int RootFolderID { get; }
        bool IsLoggedIn { get; }
        void Login(string bsUserName, string bsPassword, string bsVaultName);
        void LoginAuto(string bsVaultName, int lParentWnd);
        object GetObject(EdmObjectType eType, int lObjectID);
        IEdmFolder5 GetFolderFromPath(string bsFolderPath);
        IEdmFile5 GetFileFromPath(string bsFilePath, out IEdmFolder5 ppoRetParentFolder);
        void RefreshFolder(string bsFolderPath);
        IEdmSearch5 CreateSearch();
        IEdmDictionary5 GetDictionary(string bsName, bool bCreate);
    }

    public interface IEdmVault7 : IEdmVault5
    {
        object CreateUtility(EdmUtility eType);
    }

    public interface IEdmVault8 : IEdmVault7
    {
        void GetVaultViews(out EdmViewInfo[] ppoViews, bool bOnlyLoggedIn);
    }

    public interface IEdmVault22 : IEdmVault8
    {
        void GetColumnSets(out EdmColumnSet[] ppoColumnSets);
        void GetCurrentColumnSet(ref EdmColumnSet poColumnSet);
        void SetColumnSetID(int lColumnSetID);
    }

    public interface IEdmFolder5
    {
        int ID { get; }
        string Name { get; }
        string LocalPath { get; }
        IEdmFolder5 ParentFolder { get; }
        IEdmPos5 GetFirstFilePosition();
        IEdmFile5 GetNextFile(IEdmPos5 poPos);
        IEdmPos5 GetFirstSubFolderPosition();
        IEdmFolder5 GetNextSubFolder(IEdmPos5 poPos);
        IEdmFile5 GetFile(string bsFileName);
        IEdmFolder5 GetSubFolder(string bsFolderName);
        int AddFile(int lParentWnd, string bsSrcPath, string bsNewFileName = "", int lEdmAddFlags = 0);
        IEdmFolder5 AddFolder(int lParentWnd, string bsFolderName, object poData = null);
        void DeleteFolder(int lParentWnd, int lFolderID, bool bAskUserForConfirmation = true);
    }

    public interface IEdmFolder6 : IEdmFolder5
    {
        IEdmCard5 GetCard(string bsExtension);
    }

    public interface IEdmCard5
    {
        int GetControlID(ref object poVariableNameOrID);
    }

    public interface IEdmFile5
    {
        int ID { get; }
        string Name { get; }
        string CurrentRevision { get; }
        int CurrentVersion { get; }
        IEdmState5 CurrentState { get; }
        bool IsLocked { get; }
        int LockedByUserID { get; }
        IEdmUser5 LockedByUser { get; }
        string LockedOnComputer { get; }
        string LockPath { get; }
        string GetLocalPath(int lFolderID);
        IEdmEnumeratorVariable5 GetEnumeratorVariable(string bsCompoundDocPath = "");
        IEdmStrLst5 GetConfigurations(ref object poVersion);
        IEdmReference5 GetReferenceTree(int lFolderID, int lVersion = 0);
        void GetFileCopy(int lParentWnd, ref object poVersionNoOrRevisionName, ref object poPathOrFolderID, int lEdmGetFlags = 0, string bsNewName = "");
        void Refresh();
        void LockFile(int lFolderID, int lParentWnd, int lEdmLockFlags = 0);
        void UnlockFile(int lParentWnd, string bsComment, int lEdmUnlockFlags = 0, object poIEdmUnlockOpCallback = null);
        void UndoLockFile(int lParentWnd, bool bGetLatestVersion = true);
        IEdmPos5 GetFirstFolderPosition();
        IEdmFolder5 GetNextFolder(IEdmPos5 poPos);
        void ChangeState(ref object poNewState, int lFolderID, string bsComment, int lParentWnd, int lEdmStateFlags = 0);
    }

    public interface IEdmFile6 : IEdmFile5
    {
        void RenameEx(int lParentWnd, string bsNewName, int lEdmRenameFlags);
    }

    public interface IEdmStrLst5
    {
        IEdmPos5 GetHeadPosition();
        string GetNext(IEdmPos5 poPos);
    }

    public interface IEdmEnumeratorVariable5
    {
        bool GetVar(string bsVarName, string bsCfgName, out object poRetValue);
        void SetVar(string bsVarName, string bsCfgName, ref object poValue, bool bOnlyIfPartOfCard = false);
        void Flush();
    }

    public interface IEdmEnumeratorVariable8 : IEdmEnumeratorVariable5
    {
        bool GetVarFromDb(string bsVarName, string bsCfgName, ref object poRetValue);
        void CloseFile(bool bFlushChanges);
    }

    public interface IEdmEnumeratorCustomReference6
    {
        IEdmPos5 GetFirstRefPosition();
        string GetNextRef(IEdmPos5 poPos, ref int plFileID, ref int plFolderID);
        void AddReference2(int lFileID, int lFolderID, int lQuantity = 1);
    }

    public interface IEdmReference5
    {
        int FileID { get; }
        IEdmFile5 File { get; }
        int FolderID { get; }
        IEdmFolder5 Folder { get; }
        string Name { get; }
        string ReferencedAs { get; }
        string FoundPath { get; }
        IEdmPos5 GetFirstChildPosition(string bsProjectName, bool bTop, bool bAllowLocks, int lEdmRefFlags = 0);
        IEdmReference5 GetNextChild(IEdmPos5 poPos);
        IEdmPos5 GetFirstParentPosition(int lVersion, bool bOnlyTop);
        IEdmReference5 GetNextParent(IEdmPos5 poPos);
    }

    public interface IEdmState5
    {
        int ID { get; }
        string Name { get; }
        IEdmPos5 GetFirstTransitionPosition(bool bOnlyTransitionsFromThisState);
        IEdmTransition5 GetNextTransition(IEdmPos5 poPos);
    }

    public interface IEdmState6 : IEdmState5
    {
    }

    public interface IEdmTransition5
    {
        int ID { get; }
        string Name { get; }
        IEdmState5 ToState { get; }
    }

    public interface IEdmWorkflowMgr6
    {
        IEdmPos5 GetFirstWorkflowPosition();
        IEdmWorkflow6 GetNextWorkflow(IEdmPos5 poPos);
    }

    public interface IEdmWorkflow6
    {
        string Name { get; }
        IEdmPos5 GetFirstStatePosition();
        IEdmState6 GetNextState(IEdmPos5 poPos);
    }

    public interface IEdmUser5
    {
        int ID { get; }
        string Name { get; }
        bool IsLoggedIn { get; }
        bool HasSysRight(EdmSysRightFlags eRight);
    }

    public interface IEdmUser6 : IEdmUser5
    {
        string FullName { get; }
        string Initials { get; }
    }

    public interface IEdmUser8 : IEdmUser6
    {
    }

    public interface IEdmUser10 : IEdmUser8
    {
        string Email { get; }
    }

    public interface IEdmUserGroup5
    {
        int ID { get; }
        string Name { get; }
        IEdmPos5 GetFirstUserPosition();
        IEdmUser5 GetNextUser(IEdmPos5 poPos);
    }

    public interface IEdmUserMgr5
    {
        IEdmUser5 GetLoggedInUser();
        IEdmPos5 GetFirstUserPosition();
        IEdmUser5 GetNextUser(IEdmPos5 poPos);
        IEdmPos5 GetFirstUserGroupPosition();
        IEdmUserGroup5 GetNextUserGroup(IEdmPos5 poPos);
        IEdmPos5 GetFirstLoggedInUserPosition(string bsVaultName);
        void GetNextLoggedInUser(IEdmPos5 poPos, out string pbsUserName, out string pbsComputer, out string pbsVault, ref object poLoginTime);
    }

    public interface IEdmUserMgr7 : IEdmUserMgr5
    {
        void GetFolderPermissions(int lOwnerID, EdmObjectType eOwnerType, int lFolderID, int lEdmGetPermFlags, out EdmFolderPermission[] ppoPermissions);
    }

    public interface IEdmUserMgr9 : IEdmUserMgr7
    {
        void GetStatePermissions(int lOwnerID, EdmObjectType eOwnerType, int lStateID, out EdmStatePermission[] ppoPermissions);
        void GetTransitionPermissions(int lOwnerID, EdmObjectType eOwnerType, int lTransitionID, out EdmTransitionPermission[] ppoPermissions);
    }

    public interface IEdmUserMgr10 : IEdmUserMgr9
    {
        void SetFolderPermissions(EdmFolderPermission[] poPermissions);
    }

    public interface IEdmVariable5
    {
        int ID { get; }
        string Name { get; }
    }

    public interface IEdmVariableMgr5
    {
        IEdmPos5 GetFirstVariablePosition();
        IEdmVariable5 GetNextVariable(IEdmPos5 poPos);
    }

    public interface IEdmDictionary5
    {
        bool StringGetAt(string bsKey, out string pbsRetValue);
        void StringSetAt(string bsKey, string bsValue);
        bool StringTestAndSetAt(string bsKey, string bsValue);
        void StringRemoveAt(string bsKey);
        IEdmPos5 StringFindKeys(string bsKeySubString);
        IEdmPos5 StringGetFirstPosition();
        void StringGetNextAssoc(IEdmPos5 poPos, out string pbsRetKey, out string pbsRetValue);
    }

    public interface IEdmSearch5
    {
        string FileName { get; set; }
        bool FindFiles { get; set; }
        bool FindFolders { get; set; }
        bool Recursive { get; set; }
        int StartFolderID { get; set; }
        IEdmSearchResult5 GetFirstResult();
        IEdmSearchResult5 GetNextResult();
    }

    public interface IEdmSearchResult5
    {
        int ID { get; }
        string Name { get; }
    }

    public interface IEdmSerNoGen7
    {
        string GenerateSerNo(string bsSerNoName, int lParentWnd, string bsPath, int lFileID, int lFolderID, int lVarID, int lCfgID);
        void GetSerialNumberNames(out string[] ppoNames);
    }

    public interface IEdmBatchUpdate2
    {
        void SetFolderVar(int lFolderID, int lVariableID, ref object poValue, int lEdmBatchFlags);
        int CommitUpdate(out EdmBatchError2[] ppoErrors, object poCallback);
    }

    public interface IEdmHistory
    {
        void AddFile(int lFileID);
        void GetHistory(ref EdmHistoryItem[] ppoRetHistory, int lEdmHistoryType);
    }

    public interface IEdmCmdMgr5
    {
        void AddCmd(int lCmdID, string bsMenuString, int lEdmMenuFlags = 0, string bsStatusBarHelp = "", string bsToolTip = "", int lButtonIndex = -1, int lImageList = 0);
        void AddHook(EdmCmdType eCmdType, object poReserved = null);
    }

    public interface IEdmAddIn5
    {
        void GetAddInInfo(ref EdmAddInInfo poInfo, IEdmVault5 poVault, IEdmCmdMgr5 poCmdMgr);
        void OnCmd(ref EdmCmd poCmd, ref EdmCmdData[] ppoData);
    }

    public interface IEdmTaskProperties
    {
        int TaskFlags { get; set; }
        string TaskName { get; }
        void SetMenuCmds(EdmTaskMenuCmd[] ppoCmds);
        void SetSetupPages(EdmTaskSetupPage[] ppoPages);
        object GetValEx(string bsValName);
        void SetValEx(string bsValName, object poValue);
    }

    public interface IEdmTaskInstance
    {
        string TaskName { get; }
        object GetValEx(string bsValName);
        void SetValEx(string bsValName, object poValue);
        void SetStatus(EdmTaskStatus eStatus, int lHRESULT = 0, string bsCustomMsg = null, object poNotificationAttachments = null, string bsExtraNotificationMsg = "");
        EdmTaskStatus GetStatus();
        void SetProgressRange(int lMax, int lPos, string bsDocStr);
        void SetProgressPos(int lPos, string bsDocStr);
    }
}
