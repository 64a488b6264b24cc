/*
 * Turns export jobs into published files. Jobs are grouped by source file id, each source's latest
 * version is fetched once, and each of its formats is exported into a per-call temporary folder
 * and then published to the vault. Every job yields exactly one result holding either an output
 * path or an error text, and each result is reported to the optional job context as it is made.
 * The exporter is created by the first Generate call, reused by later calls, and released by
 * Dispose.
 */
using Sofa.Core.UI;
using Sofa.ProjectHub;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ProjectHub.App
{
    /// <summary>
    /// Panonun "üret" düğmelerinin arkası: her kaynak için son sürüm alınır, SOLIDWORKS ile her
    /// biçim geçici klasöre dışa aktarılır ve çıktı kasaya yazılır. SOLIDWORKS ilk işte açılır,
    /// <see cref="Dispose"/> ile kapanır.
    /// </summary>
    internal sealed class PhGenerator : IPhGenerator, IDisposable
    {
        private PhSwExporter _sw;

        public List<PhExportResult> Generate(PhContext ctx, PhProject project, IList<PhExportJob> jobs, JobContext job)
        {
            var results = new List<PhExportResult>();
            // Created only once; a later call with other settings keeps the first ProgId.
            if (_sw == null) _sw = new PhSwExporter(ctx.Settings.SolidWorksProgId);
            var temp = Path.Combine(Path.GetTempPath(), "ProjectHub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(temp);
            try
            {
                // One get-latest per source, then one export and publish per format.
                foreach (var group in jobs.GroupBy(j => j.Source.FileId))
                {
                    job?.Check();
                    var source = group.First().Source;
                    string local = null, failure = null;
                    // A failed get-latest becomes the error of every format of that source, and
                    // none of them is exported. Cancellation is not caught, so it leaves the loop
                    // after the temporary folder is cleaned up.
                    try { local = PhPublisher.GetLatest(ctx.Vault, source, ctx.ParentWnd); }
                    catch (Exception ex) when (!(ex is OperationCanceledException)) { failure = PhText.Error(ex); }

                    foreach (var j in group)
                    {
                        job?.SetCurrent(source.Name + " → " + j.Format.Name);
                        var r = new PhExportResult { Job = j, Error = failure };
                        if (failure == null)
                        {
                            try
                            {
                                // The output is named after the source plus the format's
                                // extension, e.g. "Base.SLDPRT" with a PDF format gives "Base"
                                // plus the normalized extension.
                                var file = Path.Combine(temp, Path.GetFileNameWithoutExtension(source.Name) + PhOutputRules.NormalizeExt(j.Format.Extension));
                                _sw.Export(local, file);
                                r.OutputPath = PhPublisher.Publish(ctx.Vault, ctx.Settings, project, source, j.Format, file, ctx.ParentWnd);
                                r.Ok = true;
                            }
                            catch (Exception ex) when (!(ex is OperationCanceledException)) { r.Error = PhText.Error(ex); }
                        }
                        if (r.Ok) job?.Ok(source.Name, j.Format.Name + ": " + r.OutputPath);
                        else job?.Error(source.Name, j.Format.Name + ": " + r.Error);
                        results.Add(r);
                    }
                }
            }
            finally
            {
                // Failing to delete the folder is ignored, so cleanup neither hides the results
                // nor replaces an exception already in flight.
                try { Directory.Delete(temp, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            }
            return results;
        }

        public void Dispose()
        {
            // Setting the exporter to null lets a later Generate start a new one.
            _sw?.Dispose();
            _sw = null;
        }
    }
}
