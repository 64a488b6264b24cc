/*
 * Drives a SOLIDWORKS automation session that opens part, assembly and drawing files and saves
 * them in other formats. ApSwExporter picks a ProgID from the settings or the registry and
 * connects to the application. It records whether it launched the process itself and counts the
 * documents it has newly opened, so it can recycle a session it started. It also reconnects after
 * an RPC failure. Each opened model is wrapped in an ApSwDocument, which lists configurations and
 * sheets, switches the active configuration and dispatches export requests by format, temporarily
 * overriding user preferences and restoring them. Documents reach the application through the
 * exporter's App property, so the exporter has to outlive the documents it returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Logging;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// SOLIDWORKS ile PDF/STEP/DXF/DWG/STL üreten <see cref="IApExporter"/>: ProgID çözümü, çalışan oturuma bağlanma,
    /// kapatmada yalnız kendi başlattığı oturumu durdurma.
    /// </summary>
    internal sealed class ApSwExporter : IApExporter
    {
        /// <summary>
        /// Never null: a null constructor argument is replaced by a default ApGeneral.
        /// </summary>
        private readonly ApGeneral _general;
        /// <summary>
        /// The current automation connection. It is set to null when the liveness probe fails or
        /// Shutdown runs, and EnsureApp rebuilds it.
        /// </summary>
        private ISldWorks _app;
        /// <summary>
        /// True when the application was hidden at connect time, which EnsureApp takes to mean this
        /// exporter launched it. The restart counter and the real shutdown in Shutdown apply only
        /// in that case.
        /// </summary>
        private bool _startedByUs;
        /// <summary>
        /// Process id read after a launch, so Shutdown can wait for the process and kill it if
        /// needed. 0 means unknown, and Shutdown then skips the wait.
        /// </summary>
        private int _processId;
        /// <summary>
        /// Counts only documents opened here, not joined ones. EnsureApp resets it, and Open
        /// compares it with RestartAfterDocs.
        /// </summary>
        private int _docsSinceStart;

        public ApSwExporter(ApGeneral general) { _general = general ?? new ApGeneral(); }

        /// <summary>
        /// Read by ApSwDocument on every use, so documents see the session that is current at the
        /// time of the call, or null after Shutdown.
        /// </summary>
        internal ISldWorks App { get { return _app; } }

        /// <summary>Sistemde kayıtlı SOLIDWORKS sürümleri (HKCR "SldWorks.Application.N" → yürütülebilir), en yeni önce.</summary>
        public static List<KeyValuePair<string, string>> FindInstalled()
        {
            // Each entry keeps the numeric suffix beside the (ProgID, exe path) pair so sorting is
            // numeric. For example, suffixes 9 and 30 sort as 30, 9, whereas a string sort would
            // put 9 first.
            var found = new List<KeyValuePair<int, KeyValuePair<string, string>>>();
            try
            {
                foreach (var sub in Registry.ClassesRoot.GetSubKeyNames())
                {
                    int n;
                    // Only keys named with the prefix followed by an integer count. The bare
                    // version-independent key and non-numeric suffixes are skipped.
                    if (!sub.StartsWith("SldWorks.Application.", StringComparison.OrdinalIgnoreCase)) continue;
                    if (!int.TryParse(sub.Substring("SldWorks.Application.".Length), out n)) continue;
                    using (var k = Registry.ClassesRoot.OpenSubKey(sub + "\\CLSID"))
                    {
                        // The CLSID subkey's default value links the ProgID to its COM class
                        // registration.
                        var clsid = k == null ? null : k.GetValue("") as string;
                        if (clsid == null) continue;
                        using (var ls = Registry.ClassesRoot.OpenSubKey("CLSID\\" + clsid + "\\LocalServer32"))
                        {
                            var path = ls == null ? null : ls.GetValue("") as string;
                            if (string.IsNullOrEmpty(path)) continue;
                            // The server command line can carry quotes and switches. Cutting just
                            // after the first ".exe" drops any arguments before the quotes are
                            // trimmed.
                            var exe = path; var i = exe.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                            if (i >= 0) exe = exe.Substring(0, i + 4);
                            exe = exe.Trim('"'); // "C:\...\SLDWORKS.exe" /p
                            if (!File.Exists(exe)) continue; // kategori kaydı kalmış, fiziksel kurulum yok
                            found.Add(new KeyValuePair<int, KeyValuePair<string, string>>(n, new KeyValuePair<string, string>(sub, Path.GetFullPath(exe))));
                        }
                    }
                }
            }
            catch (Exception ex) { Log.Warn("SOLIDWORKS sürümleri okunamadı: " + ex.Message); }
            // Descending by version number, so index 0 is the newest registered version.
            found.Sort((a, b) => b.Key.CompareTo(a.Key));
            // Drops the sort key and returns ProgID → full executable path pairs.
            return found.ConvertAll(f => f.Value);
        }

        /// <summary>Sürüm verilmemiş ayarda kullanılan ProgID: kurulu en yeni sürüm, yoksa genel ProgID.</summary>
        public static string DetectProgId()
        {
            var installed = FindInstalled();
            // Sanallaştırılmış (3DEXPERIENCE) kurulumlar değil, gerçek kurulum; önce o
            foreach (var inst in installed)
                if (inst.Value.IndexOf("3DEXPERIENCE", StringComparison.OrdinalIgnoreCase) < 0) return inst.Key;
            // Every found path contains "3DEXPERIENCE", so the newest of those is used.
            if (installed.Count > 0) return installed[0].Key;
            // No numbered registration was found, so the version-independent ProgID is returned.
            return "SldWorks.Application";
        }

        /// <summary>
        /// Makes sure a live session exists and recycles a self-launched one when the document
        /// limit is reached, then opens the file. An RPC-type COMException triggers a forced
        /// shutdown, a fresh session and exactly one retry; a second failure propagates to the
        /// caller. With RestartAfterDocs = 50, the call made after 50 new opens restarts SOLIDWORKS
        /// first.
        /// </summary>
        public IApDocument Open(string path)
        {
            EnsureApp();
            // A joined session is never recycled, and a RestartAfterDocs of 0 or less turns
            // recycling off.
            if (_startedByUs && _general.RestartAfterDocs > 0 && _docsSinceStart >= _general.RestartAfterDocs)
            {
                Log.Info("AutoPublish: SOLIDWORKS yeniden başlatılıyor (" + _docsSinceStart + " belge)");
                Shutdown();
                // Shutdown has cleared _app, so this starts a new instance and resets the document
                // counter.
                EnsureApp();
            }
            try { return OpenCore(path); }
            catch (COMException ex) when (IsRpcFailure(ex))
            {
                // Başlatılmış oturum çöktü ("RPC sunucusu kullanılamıyor"): temizle ve bir kez daha dene
                Log.Warn("AutoPublish: SOLIDWORKS bağlantısı koptu, yeniden başlatılıyor: " + ex.Message);
                // force skips the graceful close calls against a dead server and shortens the wait
                // to one second before the process is killed.
                Shutdown(true);
                EnsureApp();
                return OpenCore(path);
            }
        }

        /// <summary>
        /// Checks existence and extension before any COM call. If the application already has the
        /// file open by full path, the existing document is reused; otherwise the file is opened
        /// silently and read-only.
        /// </summary>
        private IApDocument OpenCore(string path)
        {
            if (!File.Exists(path)) throw new ApException("Local file not found: " + path);
            var type = DocType(path);
            if (type == swDocumentTypes_e.swDocNONE) throw new ApException("Not a SOLIDWORKS file: " + path);
            // Açık belge varsa ona katıl
            var model = _app.GetOpenDocumentByName(path) as IModelDoc2;
            // A reused document is marked as not opened here, so its Dispose leaves it open. It
            // also does not advance the restart counter.
            bool byUs = model == null;
            if (model == null)
            {
                int err = 0, warn = 0;
                model = _app.OpenDoc6(path, (int)type,
                    (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly),
                    "", ref err, ref warn);
                // The load error code is cast to swFileLoadError_e so the message shows the enum
                // name as well as the number.
                if (model == null) throw new ApException("SOLIDWORKS could not open the file (error " + err + " " + ((swFileLoadError_e)err) + "): " + Path.GetFileName(path));
                _docsSinceStart++;
            }
            return new ApSwDocument(this, model, byUs, type);
        }

        /// <summary>
        /// Returns at once if the current connection still answers. Otherwise it creates a new
        /// instance, decides ownership from window visibility and prepares a self-launched
        /// application for unattended use.
        /// </summary>
        private void EnsureApp()
        {
            // RevisionNumber acts as a cheap liveness probe. Only a COMException is treated as a
            // dead session; any other exception propagates.
            if (_app != null)
            {
                try { _app.RevisionNumber(); return; } catch (COMException) { _app = null; } // düşmüş oturum; yeniden kurulur
            }
            // A non-blank configured ProgID always wins; otherwise the newest suitable
            // installation is detected.
            var progId = string.IsNullOrWhiteSpace(_general.SwProgId) ? DetectProgId() : _general.SwProgId.Trim();
            var t = Type.GetType(progId) ?? Type.GetTypeFromProgID(progId); // a .NET type name (the stand-in) before a ProgID
            if (t == null) throw new ApException("SOLIDWORKS not found (" + progId + ")");
            _app = (ISldWorks)Activator.CreateInstance(t);
            _startedByUs = !_app.Visible; // kapalıysa biz açtık; açıksa kullanıcı çalıştırıyordur
            _docsSinceStart = 0;
            // Each property is set in its own try, so one failing setter does not stop the rest.
            // The process id falls back to 0 if it cannot be read.
            if (_startedByUs)
            {
                try { _app.UserControl = false; } catch { }
                try { _app.Visible = true; _app.FrameState = (int)swWindowState_e.swWindowMaximized; } catch { }
                try { _processId = _app.GetProcessID(); } catch { _processId = 0; }
                try { _app.CommandInProgress = true; } catch { }
                Log.Info("AutoPublish: SOLIDWORKS başlatıldı (" + progId + ", pid " + _processId + ")");
            }
            else
                Log.Info("AutoPublish: çalışan SOLIDWORKS oturumuna bağlanıldı (" + progId + ")");
        }

        /// <summary>
        /// Tears down the connection. For a session this exporter launched it also closes
        /// documents, exits the application and makes sure the process ends.
        /// </summary>
        private void Shutdown(bool force = false)
        {
            // The field is cleared before any teardown step, so a later call always reconnects
            // even if teardown throws part-way.
            var app = _app; _app = null;
            // A joined session is only forgotten: its documents and process are left running.
            if (app == null || !_startedByUs) return;
            if (!force)
            {
                try { app.CommandInProgress = false; } catch { }
                try { app.CloseAllDocuments(true); } catch { }
                try { app.ExitApp(); } catch { }
            }
            // Releases the COM wrapper in both graceful and forced paths, before the process wait.
            try { Marshal.FinalReleaseComObject(app); } catch { }
            if (_processId > 0)
            {
                try
                {
                    using (var p = System.Diagnostics.Process.GetProcessById(_processId))
                    {
                        // Waits 20 seconds after a graceful exit or 1 second when forced, then
                        // kills the process and waits up to 10 more seconds.
                        if (!p.WaitForExit(force ? 1000 : 20000)) { p.Kill(); p.WaitForExit(10000); Log.Warn("AutoPublish: SOLIDWORKS süreci sonlandırıldı (pid " + _processId + ")"); }
                    }
                }
                catch (ArgumentException) { /* zaten kapanmış */ }
                catch (InvalidOperationException) { }
                catch (System.ComponentModel.Win32Exception) { }
            }
            // Cleared so the id cannot refer to a process from an earlier session.
            _processId = 0;
        }

        /// <summary>
        /// A graceful shutdown: a self-launched SOLIDWORKS exits, and a joined one is only
        /// detached.
        /// </summary>
        public void Dispose() { Shutdown(); }

        /// <summary>Otomasyon sunucusu çöktüğünde ya da bağlantı koptuğunda gelen tipik hatalar.</summary>
        internal static bool IsRpcFailure(COMException ex)
        {
            // ErrorCode is a signed HRESULT. The unchecked cast lets it compare with the 0x8…
            // constants, which exceed int.MaxValue.
            var h = unchecked((uint)ex.ErrorCode);
            return h == 0x800706BA /* RPC_S_SERVER_UNAVAILABLE */ || h == 0x800706BE /* RPC_S_CALL_FAILED */
                || h == 0x80010105 || h == 0x80010108; // RPC_E_SERVERFAULT / RPC_E_DISCONNECTED
        }

        /// <summary>
        /// The extension is compared case-insensitively. Any other extension, or none, yields
        /// swDocNONE, which OpenCore rejects.
        /// </summary>
        internal static swDocumentTypes_e DocType(string path)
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

    /// <summary>
    /// Wraps one model opened through ApSwExporter. The path is captured at construction so Dispose
    /// can close the document by name.
    /// </summary>
    internal sealed class ApSwDocument : IApDocument
    {
        private readonly ApSwExporter _owner;
        private readonly IModelDoc2 _model;
        private readonly bool _openedByUs;
        private readonly swDocumentTypes_e _type;
        private readonly string _path;

        public ApSwDocument(ApSwExporter owner, IModelDoc2 model, bool openedByUs, swDocumentTypes_e type)
        { _owner = owner; _model = model; _openedByUs = openedByUs; _type = type; _path = model.GetPathName(); }

        /// <summary>
        /// Resolved through the owner each time, so it is null once the exporter has shut down.
        /// </summary>
        private ISldWorks App { get { return _owner.App; } }

        public List<string> Configurations
        {
            get
            {
                // Drawings report no configurations. A null COM result becomes an empty list, and
                // non-string items are dropped.
                if (_type == swDocumentTypes_e.swDocDRAWING) return new List<string>();
                return ((_model.GetConfigurationNames() as object[]) ?? new object[0]).OfType<string>().ToList();
            }
        }

        public string ActiveConfiguration
        {
            // Any COM failure or missing configuration yields an empty string, which Activate then
            // treats as a non-matching name.
            get { try { return (_model.GetActiveConfiguration() as IConfiguration)?.Name ?? ""; } catch { return ""; } }
        }

        public List<string> Sheets
        {
            get
            {
                if (_type != swDocumentTypes_e.swDocDRAWING) return new List<string>();
                // Only drawings have sheets; parts and assemblies return an empty list.
                return ((((IDrawingDoc)_model).GetSheetNames() as object[]) ?? new object[0]).OfType<string>().ToList();
            }
        }

        /// <summary>
        /// Non-parts return false without switching configuration. For parts, the requested
        /// configuration is activated first, then the feature tree is walked until the first
        /// FlatPattern or SheetMetal feature is found.
        /// </summary>
        public bool IsSheetMetal(string config)
        {
            if (_type != swDocumentTypes_e.swDocPART) return false;
            Activate(config);
            for (var f = _model.FirstFeature() as IFeature; f != null; f = f.GetNextFeature() as IFeature)
            {
                var t = f.GetTypeName2();
                if (t == "FlatPattern" || t == "SheetMetal") return true;
            }
            return false;
        }

        private void Activate(string config)
        {
            // A null or empty name keeps whatever configuration is active, and drawings ignore
            // configurations entirely.
            if (string.IsNullOrEmpty(config)) return;
            if (_type == swDocumentTypes_e.swDocDRAWING) return;
            // The case-insensitive match avoids a needless rebuild when the name already matches;
            // a failed switch throws.
            if (string.Equals(ActiveConfiguration, config, StringComparison.OrdinalIgnoreCase)) return;
            if (!_model.ShowConfiguration2(config)) throw new ApException("Configuration could not be activated: " + config);
        }

        public void Export(ApExportRequest r)
        {
            var dir = Path.GetDirectoryName(r.OutputPath); if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir); // nüans: üst klasör yoksa oluştur
            // Deleting first means the final existence check proves that this export wrote the
            // file, not an earlier run.
            if (File.Exists(r.OutputPath)) File.Delete(r.OutputPath);
            // Format matching is case-insensitive; a null format falls through to the default and
            // throws.
            switch ((r.Format ?? "").ToUpperInvariant())
            {
                case "PDF": ExportPdf(r); break;
                case "DXF": case "DWG": ExportDrawingDxf(r); break;
                // STEP uses 214 when neither the output options nor a protocol is given. The other
                // model formats pass 0, which leaves the protocol preference untouched.
                case "STEP": ExportModel(r, r.Output?.StepProtocol ?? 214); break;
                case "STL": case "IGES": case "PARASOLID": case "EDRAWINGS":
                    // EDRAWINGS is the only model format that ExportModel also accepts from
                    // drawings.
                    ExportModel(r, 0); break;
                case "FLATDXF": case "FLATDWG": ExportFlat(r); break;
                default: throw new ApException("Unsupported format: " + r.Format);
            }
            // Even a save call that reported success fails the request if no file appeared.
            if (!File.Exists(r.OutputPath)) throw new ApException("SOLIDWORKS produced no file: " + Path.GetFileName(r.OutputPath));
        }

        private void ExportPdf(ApExportRequest r)
        {
            if (_type != swDocumentTypes_e.swDocDRAWING) throw new ApException("PDF output is defined for drawings");
            IExportPdfData d = (IExportPdfData)App.GetExportFileData((int)swExportDataFileType_e.swExportPdfData);
            // A named sheet exports only that sheet; an empty one exports all sheets.
            if (!string.IsNullOrEmpty(r.Sheet)) d.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportSpecifiedSheets, new[] { r.Sheet });
            else d.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportAllSheets, null);
            d.ViewPdfAfterSaving = false;
            SaveAs(r.OutputPath, d);
        }

        private void ExportDrawingDxf(ApExportRequest r)
        {
            if (_type != swDocumentTypes_e.swDocDRAWING) throw new ApException("DXF/DWG output is defined for drawings");
            // Sayfa seçimi kullanıcı tercihiyle yapılıyor: tek sayfa için yalnız etkin sayfa, aksi halde tüm sayfalar
            const int PrefDxfSheets = 253;
            // The previous value of this integer user preference is restored in finally, even when
            // sheet activation or the save throws.
            var oldSheetPref = App.GetUserPreferenceIntegerValue(PrefDxfSheets);
            try
            {
                // With a sheet given, preference value 0 plus activating that sheet limits the
                // output to it; otherwise value 2 is used.
                if (!string.IsNullOrEmpty(r.Sheet))
                {
                    App.SetUserPreferenceIntegerValue(PrefDxfSheets, 0);
                    if (!((IDrawingDoc)_model).ActivateSheet(r.Sheet)) throw new ApException("Sheet could not be activated: " + r.Sheet);
                }
                else App.SetUserPreferenceIntegerValue(PrefDxfSheets, 2);
                SaveAs(r.OutputPath, null);
            }
            finally { App.SetUserPreferenceIntegerValue(PrefDxfSheets, oldSheetPref); }
        }

        /// <summary>
        /// Saves a part or assembly in the format implied by the output path's extension. When
        /// stepProtocol is positive, the STEP protocol preference is set for the save and restored
        /// afterwards.
        /// </summary>
        private void ExportModel(ApExportRequest r, int stepProtocol = 0)
        {
            if (_type == swDocumentTypes_e.swDocDRAWING && !string.Equals(r.Format, "EDRAWINGS", StringComparison.OrdinalIgnoreCase)) throw new ApException(r.Format + " output is defined for parts/assemblies");
            Activate(r.Config);
            const int PrefStepProtocol = 75;
            // The old value is read only when it will be overwritten and restored.
            var old = stepProtocol > 0 ? App.GetUserPreferenceIntegerValue(PrefStepProtocol) : 0;
            try
            {
                // Only 203 passes through; any other positive value is written as 214, so 242
                // becomes 214.
                if (stepProtocol > 0)
                    App.SetUserPreferenceIntegerValue(PrefStepProtocol, stepProtocol == 203 ? 203 : 214);
                SaveAs(r.OutputPath, null);
            }
            finally { if (stepProtocol > 0) App.SetUserPreferenceIntegerValue(PrefStepProtocol, old); }
        }

        /// <summary>
        /// Flat-pattern DXF/DWG export is allowed only for parts, using the requested
        /// configuration.
        /// </summary>
        private void ExportFlat(ApExportRequest r)
        {
            if (_type != swDocumentTypes_e.swDocPART) throw new ApException("Flat pattern output is defined for sheet metal parts");
            Activate(r.Config);
            var pd = (IPartDoc)_model;
            // Options come from the request's output settings, defaulting to 21 when none are
            // given.
            int opts = r.Output?.FlatOptions ?? 21;
            bool ok = false;
            // Up to three attempts. An attempt counts only when the call returns true and the file
            // exists, so a first failure followed by a success stops after the second try.
            for (int i = 0; i < 3 && !ok; i++) ok = pd.ExportToDWG2(r.OutputPath, _path, (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal, true, null, false, false, opts, null) && File.Exists(r.OutputPath);
            if (!ok) throw new ApException("Flat pattern export failed (is the part sheet metal?)");
        }

        private void SaveAs(string path, object exportData)
        {
            int err = 0, warn = 0;
            // Silent suppresses dialogs. Copy writes a copy while the open document keeps its own
            // path.
            const int SaveAsNoDialogs = (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy);
            // Success needs both a true return and an error code of 0; warnings are ignored.
            if (!_model.Extension.SaveAs(path, (int)swSaveAsVersion_e.swSaveAsCurrentVersion, SaveAsNoDialogs, exportData, ref err, ref warn) || err != 0)
                throw new ApException("SOLIDWORKS export failed (error " + err + " " + ((swFileSaveError_e)err) + "): " + Path.GetFileName(path));
        }

        public void Dispose()
        {
            if (!_openedByUs) return; // kullanıcının açık belgesini kapatmıyoruz
            // Only documents opened here are closed. The null-conditional covers an exporter that
            // has already shut down, and close errors are ignored.
            try { App?.CloseDoc(_path); } catch { }
        }
    }
}
