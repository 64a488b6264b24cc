/*
 * Plain data holders passed around one AutoPublish run: a put request and its result, an export
 * request, run options, log entries and the overall run result. Only TargetPath and Success
 * compute anything; the rest is settable state with defaults, and the two list properties on
 * ApRunResult are get-only and created with the object.
 */
using System;
using System.Collections.Generic;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// Maps one source to its Put destination.
    /// </summary>
    public sealed class ApPutRequest
    {
        public ApSource Source { get; set; }
        public string TempFile { get; set; }
        public string Folder { get; set; }
        public string FileName { get; set; }
        public string Comment { get; set; }
        /// <summary>
        /// Defaults to "Replace" when the caller sets no overwrite mode.
        /// </summary>
        public string Overwrite { get; set; } = "Replace";
        /// <summary>
        /// Keys match regardless of case, so "Name" and "NAME" refer to the same variable.
        /// </summary>
        public Dictionary<string, string> Variables { get; set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public List<ApSource> LinkSources { get; set; } = new List<ApSource>();

        /// <summary>Folder and file name combined.</summary>
        public string TargetPath => System.IO.Path.Combine(Folder ?? "", FileName ?? "");
    }

    public sealed class ApPutResult
    {
        public string Action { get; set; }
        public string Path { get; set; }
    }

    public sealed class ApExportRequest
    {
        public string Format { get; set; }
        public string OutputPath { get; set; }
        public string Config { get; set; }
        public string Sheet { get; set; }
        public ApDocKind Kind { get; set; }
        public ApOutput Output { get; set; }
    }

    public sealed class ApRunOptions
    {
        public List<string> Profiles { get; set; }
        public string State { get; set; }
        public bool DryRun { get; set; }
        public bool OnlyIfChanged { get; set; }
        /// <summary>
        /// Defaults to "Menu" when no trigger is given.
        /// </summary>
        public string Trigger { get; set; } = "Menu";
        public string TempFolder { get; set; }
    }

    public sealed class ApLogEntry
    {
        /// <summary>
        /// Stamped in local time when the entry is constructed, unless overwritten.
        /// </summary>
        public DateTime Time { get; set; } = DateTime.Now;
        public ApLogLevel Level { get; set; }
        public string Item { get; set; }
        public string Message { get; set; }
    }

    public sealed class ApRunResult
    {
        public int Sources { get; set; }
        public int Produced { get; set; }
        public int Skipped { get; set; }
        public int Failed { get; set; }
        public bool Cancelled { get; set; }
        public TimeSpan Elapsed { get; set; }
        /// <summary>
        /// Skipped sources do not count against success; only a failure or a cancellation makes
        /// this false.
        /// </summary>
        public bool Success => Failed == 0 && !Cancelled;
        /// <summary>
        /// Both collections exist from construction and cannot be replaced, so callers can add to
        /// them without null checks.
        /// </summary>
        public List<ApLogEntry> Entries { get; } = new List<ApLogEntry>();
        public List<string> Outputs { get; } = new List<string>();
    }
}
