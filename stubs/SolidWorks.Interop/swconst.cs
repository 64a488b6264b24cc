// Stands in for SOLIDWORKS: the swconst enums PDM+ uses (SolidWorks.Interop.swconst), with the
// members and values the code passes. Not SOLIDWORKS itself; see README.
using System;

namespace SolidWorks.Interop.swconst
{
    /// <summary>
    /// Holds four members; the SOLIDWORKS enum of this name has more, while these four keep the
    /// same values.
    /// </summary>
    public enum swDocumentTypes_e
    {
        swDocNONE = 0,
        swDocPART = 1,
        swDocASSEMBLY = 2,
        swDocDRAWING = 3,
    }

    [Flags]
    public enum swOpenDocOptions_e
    {
        swOpenDocOptions_Silent = 1,
        swOpenDocOptions_ReadOnly = 2,
    }

    public enum swFileLoadError_e
    {
        swGenericError = 1,
        swFileNotFoundError = 2,
    }

    public enum swFileSaveError_e
    {
        swGenericSaveError = 1,
    }

    [Flags]
    public enum swSaveAsOptions_e
    {
        swSaveAsOptions_Silent = 1,
        swSaveAsOptions_Copy = 2,
    }

    public enum swSaveAsVersion_e
    {
        swSaveAsCurrentVersion = 0,
    }

    public enum swWindowState_e
    {
        swWindowMaximized = 2,
    }

    public enum swExportDataFileType_e
    {
        swExportPdfData = 1,
    }

    public enum swExportDataSheetsToExport_e
    {
        swExportData_ExportAllSheets = 2,
        swExportData_ExportSpecifiedSheets = 3,
    }

    public enum swExportToDWG_e
    {
        swExportToDWG_ExportSheetMetal = 1,
    }
}
