/*
 * Contracts that keep the publishing logic independent of the CAD application and the vault. An
 * exporter opens a document by path; the document lists its configurations and sheets and carries
 * out export requests. The vault gives local paths, stores new versions and records the last
 * published version per profile and source. The log receives messages and progress, and its
 * cancellation flag is read by whoever runs the work.
 */
using System;
using System.Collections.Generic;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// Other comes first, so it is the default value.
    /// </summary>
    public enum ApDocKind { Other, Part, Assembly, Drawing }
    public enum ApLogLevel { Info, Ok, Warning, Error, Skipped }

    /// <summary>SolidWorks'ten bağımsız belge soyutlaması (test edilebilirlik için).</summary>
    public interface IApDocument : IDisposable
    {
        List<string> Configurations { get; }
        string ActiveConfiguration { get; }
        List<string> Sheets { get; }
        bool IsSheetMetal(string config);
        void Export(ApExportRequest request);
    }

    public interface IApExporter : IDisposable
    {
        IApDocument Open(string path);
    }

    public interface IApVault
    {
        string RootPath { get; }                  // Local View (salt okunur çıktıların yeri)
        string UserName { get; }
        /// <summary>
        /// Returns a local path, not a vault id.
        /// </summary>
        string GetLatest(ApSource source);        // → kasa dışı (local view) yolu
        ApPutResult Put(ApPutRequest request);    // yeni sürüm ver + (opsiyonel) durum
        /// <summary>
        /// Pairs with MarkPublished; both are keyed by profile and source.
        /// </summary>
        int LastPublishedVersion(string profile, ApSource source);
        void MarkPublished(string profile, ApSource source);
    }

    public interface IApLog
    {
        void Write(ApLogLevel level, string item, string message);
        void Progress(int done, int total, string current);
        /// <summary>
        /// Read by the caller; this interface does not stop work on its own.
        /// </summary>
        bool IsCancelled { get; }
    }

    /// <summary>Otomatik çağrı noktaları.</summary>
    public static class ApTriggers
    {
        /// <summary>
        /// Plain string constants, so trigger values compare as ordinary strings.
        /// </summary>
        public const string Menu = "Menu";
        public const string Task = "Task";
        public const string Transition = "Transition";
        public const string Schedule = "Schedule";
        public const string Preview = "Preview";
    }
}
