/*
 * Exports SOLIDWORKS documents over COM. Export first calls EnsureApp to reach a live ISldWorks
 * instance, which is cached across calls and pinged before reuse. It then reuses the document if
 * it is already open, or opens it silently and read-only. DXF/DWG output of a part goes to the
 * sheet-metal flat-pattern export; every other case goes to a SaveAs copy. With no ProgID given,
 * the newest registered SOLIDWORKS is looked up in the registry. Dispose exits the application
 * only when it was invisible at connection time, and it always releases the COM reference.
 */
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Sofa.Core.Localization;
using Sofa.Core.Logging;
using Sofa.ProjectHub;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace ProjectHub.App
{
    /// <summary>
    /// SOLIDWORKS COM Export yardımcısı (OpenDoc6 → SaveAs / ExportToDWG2).
    /// SOLIDWORKS'ü kendisi başlattıysa <see cref="Dispose"/> ile kapatır.
    /// </summary>
    internal sealed class PhSwExporter : IDisposable
    {
        /// <summary>
        /// Upper bound on ExportToDWG2 calls for one flat-pattern export; the loop stops at the
        /// first success.
        /// </summary>
        private const int FlatPatternAttempts = 3;
        private const int FlatPatternOptions = 5;
        /// <summary>
        /// Integer user preference that a drawing DXF/DWG save sets to DxfSheetValue; SaveAs
        /// restores the previous value afterwards.
        /// </summary>
        private const int DxfSheetPreference = 253;
        private const int DxfSheetValue = 2;

        private readonly string _progId;
        /// <summary>
        /// Cached application reference; EnsureApp sets it to null when a ping fails, and Dispose
        /// sets it to null after release.
        /// </summary>
        private ISldWorks _app;
        /// <summary>
        /// Decides whether Dispose exits the application; true only if the instance was not visible
        /// when EnsureApp created it.
        /// </summary>
        private bool _startedByUs;
        /// <summary>
        /// Stays 0 if the process id could not be read, and then Dispose skips the wait and kill
        /// step.
        /// </summary>
        private int _processId;

        /// <summary>
        /// A null or whitespace ProgID means the installed version is detected on first use.
        /// </summary>
        public PhSwExporter(string progId = null) { _progId = progId; }

        /// <summary>Kayıtlı SldWorks.Application.N sürümlerinden exe'si bulunanları,
        /// yeniden eskiye sıralı olarak (ProgID, exe yolu) çiftleri halinde döndürür.
        /// </summary>
        public static List<KeyValuePair<string, string>> FindInstalled()
        {
            // Each entry keeps the parsed version number beside the (ProgID, exe path) pair so
            // sorting is numeric. For example, version 31 sorts ahead of version 30, and 100 sorts
            // ahead of 99.
            List<KeyValuePair<int, KeyValuePair<string, string>>> bulunanlar = new List<KeyValuePair<int, KeyValuePair<string, string>>>();

            foreach (string altAnahtar in Registry.ClassesRoot.GetSubKeyNames())
            {
                int sürüm;
                // Only ProgIDs with an integer suffix are collected; the version-independent
                // "SldWorks.Application" fails the parse and is skipped.
                if (!altAnahtar.StartsWith("SldWorks.Application.", StringComparison.OrdinalIgnoreCase)
                    || !int.TryParse(altAnahtar.Substring("SldWorks.Application.".Length), out sürüm))
                {
                    continue;
                }

                // Any registry or path error for one version skips only that version.
                try
                {
                    using (RegistryKey sürümKey = Registry.ClassesRoot.OpenSubKey(altAnahtar + "\\CLSID"))
                    {
                        // The default value of the CLSID subkey is the class id, which leads to
                        // LocalServer32, whose default value is the server command line.
                        string kimlik = sürümKey?.GetValue("") as string;
                        if (kimlik == null)
                        {
                            continue;
                        }
                        using (RegistryKey sunucu = Registry.ClassesRoot.OpenSubKey("CLSID\\" + kimlik + "\\LocalServer32"))
                        {
                            string yol = sunucu?.GetValue("") as string;
                            if (string.IsNullOrEmpty(yol))
                            {
                                continue;
                            }
                            // The command line may be quoted and may carry arguments, so it is cut
                            // right after ".exe" and the quotes are stripped. For example,
                            // "\"D:\\SW\\SLDWORKS.exe\" /x" becomes D:\SW\SLDWORKS.exe.
                            int exe = yol.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
                            string tamYol = (exe < 0 ? yol : yol.Substring(0, exe + 4)).Trim('"');
                            if (File.Exists(tamYol))
                            {
                                bulunanlar.Add(new KeyValuePair<int, KeyValuePair<string, string>>(sürüm, new KeyValuePair<string, string>(altAnahtar, Path.GetFullPath(tamYol))));
                            }
                        }
                    }
                }
                catch { }
            }

            // Sorted descending by version, so the newest install comes first.
            bulunanlar.Sort(delegate(KeyValuePair<int, KeyValuePair<string, string>> a, KeyValuePair<int, KeyValuePair<string, string>> b)
            {
                return b.Key.CompareTo(a.Key);
            });
            return bulunanlar.ConvertAll(delegate(KeyValuePair<int, KeyValuePair<string, string>> f) { return f.Value; });
        }

        private static string DetectProgId()
        {
            List<KeyValuePair<string, string>> kurulanlar = FindInstalled();

            // Önce exe yolu 3DEXPERIENCE klasöründe olmayanı seç; yoksa ilkini kullan.
            foreach (KeyValuePair<string, string> aday in kurulanlar)
            {
                if (aday.Value.IndexOf("3DEXPERIENCE", StringComparison.OrdinalIgnoreCase) < 0)
                {
                    return aday.Key;
                }
            }

            // If every install is under a 3DEXPERIENCE path, the newest one is used; with none
            // found, the version-independent ProgID is tried.
            return kurulanlar.Count > 0 ? kurulanlar[0].Key : "SldWorks.Application";
        }

        /// <summary>Kaynak dosyayı (.sldprt/.sldasm/.slddrw) çıktı yolunun uzantısına
        /// göre dışa aktarır. Belge zaten açıksa onu kullanır; değilse açar ve
        /// işi bitince kapatır.
        /// </summary>
        public void Export(string sourcePath, string outputPath)
        {
            EnsureApp();

            // The lookup is by full path; a match means the user's open document is used and is
            // left open afterwards.
            IModelDoc2 doc = _app.GetOpenDocumentByName(sourcePath) as IModelDoc2;
            bool openedByUs = doc == null;
            if (openedByUs)
            {
                int err = 0, warn = 0;
                // DocType throws for any extension that is not a part, assembly or drawing before
                // SOLIDWORKS is asked to open anything. The error code returned by OpenDoc6 goes
                // into the failure message.
                doc = _app.OpenDoc6(sourcePath, DocType(sourcePath),
                    (int)(swOpenDocOptions_e.swOpenDocOptions_Silent | swOpenDocOptions_e.swOpenDocOptions_ReadOnly), "", ref err, ref warn);
                if (doc == null)
                {
                    throw new PhException(L.F("PH.Exp.OpenFailed", Path.GetFileName(sourcePath), err));
                }
            }

            try
            {
                // An existing output file is cleared of attributes such as read-only and deleted.
                // This makes the final existence check reflect only this run.
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                if (File.Exists(outputPath))
                {
                    File.SetAttributes(outputPath, FileAttributes.Normal);
                    File.Delete(outputPath);
                }

                string ext = Path.GetExtension(outputPath).ToLowerInvariant();
                // Only parts take the flat-pattern route. Assemblies and drawings saved as
                // DXF/DWG, and parts saved to any other format, go through SaveAs.
                if ((ext == ".dxf" || ext == ".dwg") && doc.GetType() == (int)swDocumentTypes_e.swDocPART)
                {
                    ExportFlatPattern((IPartDoc)doc, sourcePath, outputPath);
                }
                else
                {
                    SaveAs(doc, outputPath, ext, doc.GetType());
                }

                // Catches exports that report success without writing a file; no error code exists
                // here, so 0 is shown.
                if (!File.Exists(outputPath))
                {
                    throw new PhException(L.F("PH.Exp.SaveFailed", Path.GetFileName(outputPath), 0));
                }
            }
            finally
            {
                // Yalnızca bizim açtığımız belgeyi kapat; zaten açık olana dokunma.
                if (openedByUs)
                {
                    // Closed by title; a failure while closing is swallowed so it cannot replace
                    // an exception from the export.
                    try { _app.CloseDoc(doc.GetTitle()); }
                    catch { }
                }
            }
        }

        private void SaveAs(IModelDoc2 model, string outputPath, string ext, int docType)
        {
            // Stays null except for drawing PDFs, so other formats use SOLIDWORKS' default export
            // settings.
            object data = null;
            int? dxfEditSheet = null;

            if (ext == ".pdf" && docType == (int)swDocumentTypes_e.swDocDRAWING)
            {
                IExportPdfData pdf = (IExportPdfData)_app.GetExportFileData((int)swExportDataFileType_e.swExportPdfData);
                // Exports every sheet of the drawing, not just the active one.
                pdf.SetSheets((int)swExportDataSheetsToExport_e.swExportData_ExportAllSheets, null);
                pdf.ViewPdfAfterSaving = false;
                data = pdf;
            }
            else if (ext == ".dxf" || ext == ".dwg")
            {
                // Çizimlerde DXF/DWG sayfa ayarı geçici olarak değiştirilir,
                // kayıttan sonra eski değerine döndürülür.
                if (docType == (int)swDocumentTypes_e.swDocDRAWING)
                {
                    // Non-null only when the preference was changed, and it holds the value the
                    // finally block restores even if SaveAs throws.
                    dxfEditSheet = _app.GetUserPreferenceIntegerValue(DxfSheetPreference);
                    _app.SetUserPreferenceIntegerValue(DxfSheetPreference, DxfSheetValue);
                }
            }

            try
            {
                int err = 0, warn = 0;
                // The Copy option writes the file without retargeting the open document to the new
                // path.
                bool ok = model.Extension.SaveAs(
                    outputPath,
                    (int)swSaveAsVersion_e.swSaveAsCurrentVersion,
                    (int)(swSaveAsOptions_e.swSaveAsOptions_Silent | swSaveAsOptions_e.swSaveAsOptions_Copy),
                    data, ref err, ref warn);

                if (!ok)
                {
                    throw new PhException(L.F("PH.Exp.SaveFailed", Path.GetFileName(outputPath), err));
                }
            }
            finally
            {
                if (dxfEditSheet != null)
                {
                    _app.SetUserPreferenceIntegerValue(DxfSheetPreference, dxfEditSheet.Value);
                }
            }
        }

        /// <summary>
        /// Sac parçanın açınımını DXF/DWG olarak dışa aktarır. ExportToDWG2 en fazla
        /// <see cref="FlatPatternAttempts"/> kez denenir; yine olmazsa hata verir.
        /// </summary>
        private void ExportFlatPattern(IPartDoc part, string sourcePath, string outputPath)
        {
            bool ok = false;
            // Success needs both a true return and the file on disk. A run that fails once and
            // then succeeds makes two calls.
            for (int tur = 1; tur <= FlatPatternAttempts && !ok; tur++)
            {
                ok = part.ExportToDWG2(outputPath, sourcePath, (int)swExportToDWG_e.swExportToDWG_ExportSheetMetal,
                    true, null, false, false, FlatPatternOptions, null)
                    && File.Exists(outputPath);
            }
            if (!ok)
            {
                throw new PhException(L.F("PH.Exp.FlatFailed", Path.GetFileName(sourcePath)));
            }
        }

        private void EnsureApp()
        {
            // A cached instance is pinged with RevisionNumber. A COMException, such as a closed
            // application, discards it so a new one is created. Other exceptions propagate.
            if (_app != null)
            {
                try
                {
                    _app.RevisionNumber();
                    return;
                }
                catch (COMException)
                {
                    _app = null;
                }
            }

            // An explicit ProgID is only trimmed; otherwise DetectProgId picks one from the
            // registry.
            string id = string.IsNullOrWhiteSpace(_progId) ? DetectProgId() : _progId.Trim();
            // If both lookups return null, the NoSolidWorks error reports the id that was tried.
            Type tip = Type.GetType(id) ?? Type.GetTypeFromProgID(id) // a .NET type name (the stand-in) before a ProgID
                ?? throw new PhException(L.F("PH.Exp.NoSolidWorks", id));

            Log.Info("ProjectHub SOLIDWORKS başlatılıyor: " + id);
            _app = (ISldWorks)Activator.CreateInstance(tip);
            // Visibility decides ownership: an instance that is already visible is treated as the
            // user's and is never exited by Dispose.
            _startedByUs = !_app.Visible;
            if (_startedByUs)
            {
                // The process id is captured so Dispose can wait for the process or kill it.
                // Failures while showing the window or reading the id are ignored.
                _app.UserControl = false;
                try { _app.Visible = true; _app.FrameState = (int)swWindowState_e.swWindowMaximized; }
                catch { }
                try { _processId = _app.GetProcessID(); } catch { }
            }
        }

        private static int DocType(string path)
        {
            // Extension matching is case-insensitive; anything else raises the NotSw error.
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".sldprt": return (int)swDocumentTypes_e.swDocPART;
                case ".sldasm": return (int)swDocumentTypes_e.swDocASSEMBLY;
                case ".slddrw": return (int)swDocumentTypes_e.swDocDRAWING;
                default: throw new PhException(L.F("PH.Exp.NotSw", Path.GetFileName(path)));
            }
        }

        public void Dispose()
        {
            // ExitApp is requested first. The process then gets 15 s to end, and if it is still
            // running it is killed and given 10 s more. Errors from a process that already exited
            // are ignored.
            if (_app != null && _startedByUs)
            {
                try { _app.ExitApp(); } catch (COMException) { }
                if (_processId > 0)
                {
                    try
                    {
                        using (Process p = Process.GetProcessById(_processId))
                        {
                            if (!p.WaitForExit(15000))
                            {
                                p.Kill();
                                p.WaitForExit(10000);
                            }
                        }
                    }
                    catch (ArgumentException) { }
                    catch (InvalidOperationException) { }
                    catch (System.ComponentModel.Win32Exception) { }
                }
            }

            if (_app != null)
            {
                // The reference is released whether or not this object started SOLIDWORKS.
                // Clearing _app makes a second Dispose do nothing, and a later Export would start
                // a new instance through EnsureApp.
                try { Marshal.FinalReleaseComObject(_app); } catch { }
            }
            _app = null;
        }
    }
}
