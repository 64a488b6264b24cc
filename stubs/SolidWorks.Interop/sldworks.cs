// Stands in for SOLIDWORKS: the SolidWorks.Interop.sldworks interfaces PDM+ calls, declared as
// it calls them, and SldWorks, a plain in-process application that opens part, assembly and
// drawing files and writes the asked output files. Not SOLIDWORKS itself; see README.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SolidWorks.Interop.swconst;

namespace SolidWorks.Interop.sldworks
{
    public interface ISldWorks
    {
        string RevisionNumber();
        bool Visible { get; set; }
        bool UserControl { set; }
        int FrameState { set; }
        bool CommandInProgress { set; }
        int GetProcessID();
        object GetOpenDocumentByName(string documentName);
        IModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings);
        object GetExportFileData(int fileType);
        int GetUserPreferenceIntegerValue(int userPreferenceValue);
        bool SetUserPreferenceIntegerValue(int userPreferenceValue, int value);
        void CloseDoc(string name);
        bool CloseAllDocuments(bool includeUnsaved);
        void ExitApp();
    }

    public interface IModelDoc2
    {
        string GetPathName();
        string GetTitle();
        int GetType();
        object GetConfigurationNames();
        object GetActiveConfiguration();
        bool ShowConfiguration2(string configurationName);
        object FirstFeature();
        IModelDocExtension Extension { get; }
    }

    public interface IModelDocExtension
    {
        bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings);
    }

    public interface IPartDoc
    {
        bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, object alignment,
            bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views);
    }

    public interface IDrawingDoc
    {
        object GetSheetNames();
        bool ActivateSheet(string name);
    }

    public interface IConfiguration
    {
        string Name { get; }
    }

    public interface IFeature
    {
        object GetNextFeature();
        string GetTypeName2();
    }

    public interface IExportPdfData
    {
        bool SetSheets(int which, object sheets);
        bool ViewPdfAfterSaving { set; }
    }

    /// <summary>
    /// The application PDM+ creates (named by the ProgID setting as
    /// "SolidWorks.Interop.sldworks.SldWorks, SolidWorks.Interop"). It starts hidden, keeps the
    /// integer user preferences, records Visible, and has no process of its own.
    /// </summary>
    public class SldWorks : ISldWorks
    {
        private readonly List<ModelDoc> _open = new List<ModelDoc>();
        private readonly Dictionary<int, int> _prefs = new Dictionary<int, int>();

        public bool Visible { get; set; }
        public bool UserControl { get; set; } = true;
        public int FrameState { get; set; }
        public bool CommandInProgress { get; set; }

        public string RevisionNumber() { return "32.1.0"; }

        /// <summary>
        /// Always 0 here, since this class runs in the caller's process; SOLIDWORKS returns the id
        /// of its own process.
        /// </summary>
        public int GetProcessID() { return 0; }

        public object GetOpenDocumentByName(string documentName)
        {
            return _open.FirstOrDefault(d => Matches(d, documentName));
        }

        /// <summary>
        /// The options and configuration arguments are ignored here and the first configuration is
        /// active, while SOLIDWORKS opens the named configuration. A second open of the same file
        /// adds another entry instead of returning the open document.
        /// </summary>
        public IModelDoc2 OpenDoc6(string fileName, int type, int options, string configuration, ref int errors, ref int warnings)
        {
            var kind = ModelDoc.KindOf(fileName);
            if (!File.Exists(fileName)) { errors = (int)swFileLoadError_e.swFileNotFoundError; return null; }
            if (kind == swDocumentTypes_e.swDocNONE || (int)kind != type) { errors = (int)swFileLoadError_e.swGenericError; return null; }
            var doc = kind == swDocumentTypes_e.swDocPART ? new PartDoc(this, fileName)
                : kind == swDocumentTypes_e.swDocDRAWING ? new DrawingDoc(this, fileName)
                : (ModelDoc)new AssemblyDoc(this, fileName);
            _open.Add(doc);
            return doc;
        }

        public object GetExportFileData(int fileType)
        {
            return fileType == (int)swExportDataFileType_e.swExportPdfData ? new ExportPdfData() : null;
        }

        public int GetUserPreferenceIntegerValue(int userPreferenceValue)
        {
            int v;
            return _prefs.TryGetValue(userPreferenceValue, out v) ? v : 0;
        }

        public bool SetUserPreferenceIntegerValue(int userPreferenceValue, int value)
        {
            _prefs[userPreferenceValue] = value;
            return true;
        }

        public void CloseDoc(string name)
        {
            _open.RemoveAll(d => Matches(d, name));
        }

        /// <summary>
        /// Unsaved documents are closed as well even when includeUnsaved is false, unlike
        /// SOLIDWORKS, which then leaves them open.
        /// </summary>
        public bool CloseAllDocuments(bool includeUnsaved)
        {
            _open.Clear();
            return true;
        }

        /// <summary>
        /// This only closes the documents and hides the window, while SOLIDWORKS ends its process,
        /// so this object stays usable afterwards.
        /// </summary>
        public void ExitApp()
        {
            CloseAllDocuments(true);
            Visible = false;
        }

        private static bool Matches(ModelDoc d, string name)
        {
            return string.Equals(d.GetPathName(), name, StringComparison.OrdinalIgnoreCase)
                || string.Equals(d.GetTitle(), name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>A configuration of a part or assembly.</summary>
    internal class Configuration : IConfiguration
    {
        public string Name { get; set; }
    }

    /// <summary>A feature of the tree; the file's "Features=" line names them in order.</summary>
    internal class Feature : IFeature
    {
        internal Feature Next;

        internal string TypeName;

        public object GetNextFeature() { return Next; }

        public string GetTypeName2() { return TypeName; }
    }

    /// <summary>The PDF export options SaveAs honours: which sheets go into the file.</summary>
    internal class ExportPdfData : IExportPdfData
    {
        internal string[] Sheets;

        public bool ViewPdfAfterSaving { get; set; }

        public bool SetSheets(int which, object sheets)
        {
            Sheets = which == (int)swExportDataSheetsToExport_e.swExportData_ExportSpecifiedSheets
                ? ((sheets as object[]) ?? new object[0]).OfType<string>().ToArray() : null;
            return true;
        }
    }

    internal class PartDoc : ModelDoc, IPartDoc
    {
        public PartDoc(SldWorks app, string path) : base(app, path) { }

        /// <summary>Writes the flat pattern as DXF/DWG when the part has a SheetMetal or FlatPattern feature.</summary>
        public bool ExportToDWG2(string filePath, string modelName, int action, bool exportToSingleFile, object alignment,
            bool isXDirFlipped, bool isYDirFlipped, int sheetMetalOptions, object views)
        {
            if (action != (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal || !Features.Any(f => f == "SheetMetal" || f == "FlatPattern"))
                return false;
            StandInFiles.Write(filePath, this, new[] { "Flat pattern " + Active + " options " + sheetMetalOptions });
            return true;
        }
    }

    internal class AssemblyDoc : ModelDoc
    {
        public AssemblyDoc(SldWorks app, string path) : base(app, path) { }
    }

    internal class DrawingDoc : ModelDoc, IDrawingDoc
    {
        public DrawingDoc(SldWorks app, string path) : base(app, path) { ActiveSheet = SheetNames.FirstOrDefault(); }

        public string ActiveSheet { get; private set; }

        public object GetSheetNames() { return SheetNames.Cast<object>().ToArray(); }

        public bool ActivateSheet(string name)
        {
            var s = SheetNames.FirstOrDefault(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase));
            if (s == null) return false;
            ActiveSheet = s;
            return true;
        }
    }

    /// <summary>
    /// An open document. Its file is read as text: lines "Configurations=A;B", "Sheets=S1;S2" and
    /// "Features=SheetMetal;FlatPattern" describe it; without them a part or assembly has the
    /// configuration "Default" and a drawing the sheet "Sheet1".
    /// </summary>
    internal abstract class ModelDoc : IModelDoc2, IModelDocExtension
    {
        protected readonly SldWorks App;
        private readonly string _path;
        private readonly swDocumentTypes_e _kind;

        protected ModelDoc(SldWorks app, string path)
        {
            App = app;
            _path = path;
            _kind = KindOf(path);
            string text;
            try { text = File.ReadAllText(path); } catch (IOException) { text = ""; }
            var lines = text.Split('\n').Select(l => l.Trim()).ToList();
            Func<string, List<string>> list = key => lines.Where(l => l.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                .SelectMany(l => l.Substring(key.Length + 1).Split(';')).Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
            bool drawing = _kind == swDocumentTypes_e.swDocDRAWING;
            ConfigNames = drawing ? new List<string>() : list("Configurations");
            if (ConfigNames.Count == 0 && !drawing) ConfigNames.Add("Default");
            SheetNames = drawing ? list("Sheets") : new List<string>();
            if (SheetNames.Count == 0 && drawing) SheetNames.Add("Sheet1");
            Features = list("Features");
            Active = ConfigNames.FirstOrDefault();
        }

        public List<string> ConfigNames { get; }
        public List<string> SheetNames { get; }
        public List<string> Features { get; }

        /// <summary>The active configuration's name (null for drawings).</summary>
        public string Active { get; private set; }

        public IModelDocExtension Extension { get { return this; } }

        public string GetPathName() { return _path; }

        public string GetTitle() { return Path.GetFileName(_path); }

        int IModelDoc2.GetType() { return (int)_kind; }

        public object GetConfigurationNames() { return ConfigNames.Cast<object>().ToArray(); }

        public object GetActiveConfiguration() { return Active == null ? null : new Configuration { Name = Active }; }

        public bool ShowConfiguration2(string configurationName)
        {
            var c = ConfigNames.FirstOrDefault(n => string.Equals(n, configurationName, StringComparison.OrdinalIgnoreCase));
            if (c == null) return false;
            Active = c;
            return true;
        }

        public object FirstFeature()
        {
            Feature first = null;
            for (int i = Features.Count - 1; i >= 0; i--) first = new Feature { TypeName = Features[i], Next = first };
            return first;
        }

        /// <summary>
        /// Writes the file the extension asks for: a PDF with a page per exported sheet, DXF/DWG of
        /// the active sheet (preference 253 = 0) or all sheets, STEP in the protocol of preference
        /// 75, and IGES, Parasolid, STL or eDrawings files.
        /// </summary>
        public bool SaveAs(string name, int version, int options, object exportData, ref int errors, ref int warnings)
        {
            var ext = (Path.GetExtension(name) ?? "").ToLowerInvariant();
            var drawing = this as DrawingDoc;
            List<string> parts;
            if (ext == ".pdf")
                parts = drawing == null ? new List<string> { Active } : ((exportData as ExportPdfData)?.Sheets ?? SheetNames.ToArray()).ToList();
            else if (ext == ".dxf" || ext == ".dwg")
                parts = drawing == null ? new List<string> { Active }
                    : App.GetUserPreferenceIntegerValue(253) == 0 ? new List<string> { drawing.ActiveSheet } : SheetNames;
            else if (ext == ".step" || ext == ".stp")
                parts = new List<string> { "AP" + (App.GetUserPreferenceIntegerValue(75) == 203 ? 203 : 214) };
            else if (new[] { ".igs", ".iges", ".x_t", ".stl", ".eprt", ".easm", ".edrw" }.Contains(ext))
                parts = new List<string> { Active ?? SheetNames.FirstOrDefault() };
            else
            {
                errors = (int)swFileSaveError_e.swGenericSaveError;
                return false;
            }
            StandInFiles.Write(name, this, parts);
            return true;
        }

        internal static swDocumentTypes_e KindOf(string path)
        {
            switch ((Path.GetExtension(path) ?? "").ToLowerInvariant())
            {
                case ".sldprt": return swDocumentTypes_e.swDocPART;
                case ".sldasm": return swDocumentTypes_e.swDocASSEMBLY;
                case ".slddrw": return swDocumentTypes_e.swDocDRAWING;
                default: return swDocumentTypes_e.swDocNONE;
            }
        }
    }
}
