// Stand-in for SOLIDWORKS PDM (EPDM.Interop.epdm): enums and structs, with the names the code uses.
using System;

namespace EPDM.Interop.epdm
{
    public enum EdmObjectType
    {
        EdmObject_File = 1,
        EdmObject_Folder = 2,
        EdmObject_State = 8,
        EdmObject_Transition = 9,
        EdmObject_User = 12,
        EdmObject_UserGroup = 13,
    }

    public enum EdmCmdType
    {
        EdmCmd_Menu = 1,
        EdmCmd_PreState = 9,
        EdmCmd_PostState = 10,
        EdmCmd_PostAdd = 12,
        EdmCmd_TaskSetup = 40,
        EdmCmd_TaskSetupButton = 41,
        EdmCmd_TaskDetails = 42,
        EdmCmd_TaskRun = 43,
        EdmCmd_TaskLaunch = 44,
        EdmCmd_TaskLaunchButton = 45,
        // Named as the code calls them; the real API has no such hooks.
        EdmCmd_FolderBrowse = 1001,
        EdmCmd_SearchFiles = 1002,
    }

    [Flags]
    public enum EdmMenuFlags
    {
        EdmMenu_Nothing = 0,
        EdmMenu_MustHaveSelection = 1,
        EdmMenu_OnlyFiles = 2,
        EdmMenu_OnlyFolders = 4,
        EdmMenu_OnlySingleSelection = 8,
    }

    public enum EdmUtility
    {
        EdmUtil_BatchUpdate = 2,
        EdmUtil_Workflow = 4,
        EdmUtil_SerNoGen = 11,
        EdmUtil_History = 17,
    }

    public enum EdmTaskStatus
    {
        EdmTaskStat_Running = 3,
        EdmTaskStat_CancelPending = 6,
        EdmTaskStat_DoneOK = 7,
        EdmTaskStat_DoneCancelled = 8,
        EdmTaskStat_DoneFailed = 9,
    }

    [Flags]
    public enum EdmUnlockFlag
    {
        EdmUnlock_OverwriteLatestVersion = 64,
    }

    [Flags]
    public enum EdmSysRightFlags
    {
        EdmSysRight_None = 0,
        EdmSysRight_EditUserMgr = 1,
        // Named as the code calls them, with the nearest real values.
        EdmSysRight_UserMgr = 1,
        EdmSysRight_Workflow = 2,
        EdmSysRight_AddAddns = 4,
        EdmSysRight_EditCards = 131072,
        EdmSysRight_AdminTool = 67108864,
    }

    [Flags]
    public enum EdmRightFlags
    {
        EdmRight_None = 0,
        EdmRight_Read = 1,
        EdmRight_Lock = 2,
        EdmRight_Delete = 4,
        EdmRight_Add = 8,
        EdmRight_Rename = 8,
        EdmRight_Share = 16,
        EdmRight_IncrementRevision = 32,
        EdmRight_AddFolder = 64,
        EdmRight_DeleteFolder = 64,
        EdmRight_RecoverTrash = 128,
        EdmRight_DestroyTrash = 256,
        EdmRight_EditFolderCard = 512,
        EdmRight_BomActivate = 1024,
        EdmRight_MaySeeComputedBOM = 2048,
        EdmRight_ChangeCard = 65536,
        EdmRight_ShowWorkingVersion = 131072,
        EdmRight_Rollback = 262144,
        EdmRight_ColdStoreRestore = 524288,
        EdmRight_EditVerFreeVarData = 1048576,
        EdmRight_MoveFile = 2097152,
        EdmRight_PrivateState = 4194304,
        EdmRight_MoveFolder = 8388608,
        EdmRight_RenameFolder = 16777216,
        EdmRight_OverwriteLatestVersion = 33554432,
        EdmRight_MandatoryVersionComments = 67108864,
        EdmRight_All = -1,
    }

    public struct EdmCmd
    {
        public object mpoVault;
        public object mpoExtra;
        public int mlParentWnd;
        public int mlCmdID;
        public int mlCurrentFolderID;
        public EdmCmdType meCmdType;
        public string mbsComment;
        public short mbSilentMode;
        public short mbCancel;
    }

    public struct EdmCmdData
    {
        public string mbsStrData1;
        public string mbsStrData2;
        public int mlObjectID1;
        public int mlObjectID2;
        public int mlObjectID3;
        public int mlObjectID4;
    }

    public struct EdmAddInInfo
    {
        public string mbsAddInName;
        public string mbsCompany;
        public string mbsDescription;
        public int mlAddInVersion;
        public int mlRequiredVersionMajor;
        public int mlRequiredVersionMinor;
    }

    public struct EdmTaskMenuCmd
    {
        public int mlCmdID;
        public string mbsMenuString;
        public string mbsStatusBarHelp;
        public int mlEdmMenuFlags;
    }

    public struct EdmTaskSetupPage
    {
        public string mbsPageName;
        public int mlPageHwnd;
        public object mpoPageImpl;
    }

    public struct EdmFolderPermission
    {
        public int mlOwnerID;
        public EdmObjectType meOwnerType;
        public int mlFolderID;
        public int mlEdmRightFlag;
    }

    public struct EdmStatePermission
    {
        public int mlEdmRightFlag;
    }

    public struct EdmTransitionPermission
    {
        public int mlEdmRightFlag;
    }

    public struct EdmColumnSet
    {
        public int mlColumnSetID;
        public string mbsColumnSetName;
    }

    public struct EdmBatchError2
    {
        public int mlVariableID;
        public int mlErrorCode;
    }

    public struct EdmHistoryItem
    {
        public DateTime moDate;
    }

    public struct EdmViewInfo
    {
        public string mbsVaultName;
        public string mbsPath;
    }
}
