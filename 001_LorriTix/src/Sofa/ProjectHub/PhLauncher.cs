using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Reflection;
using Sofa.Core.Logging;

namespace Sofa.ProjectHub
{
    /// <summary>Panoyu ayrı süreç olarak (ProjectHub.exe) başlatır.</summary>
    internal static class PhLauncher
    {
        public const string ExeName = "ProjectHub.exe";

        /// <summary>True when the separate process started; false when the exe is missing or fails to start.</summary>
        public static bool Launch(string exePath, PhArgs args, Assembly caller)
        {
            var info = StartInfo(exePath, args, caller);
            if (info == null) return false;
            try
            {
                using (Process.Start(info)) { }
                Log.Info("ProjectHub panosu başlatıldı: " + info.FileName + " " + info.Arguments);
                return true;
            }
            catch (Exception ex)
            {
                Log.Warn("ProjectHub panosu başlatılamadı: " + info.FileName + " — " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The exe from the setting (a relative path is taken beside the calling assembly), or
        /// ProjectHub.exe beside it; null when that file does not exist.
        /// </summary>
        internal static ProcessStartInfo StartInfo(string exePath, PhArgs args, Assembly caller)
        {
            // CodeBase is where the assembly was loaded from, also when it runs from a shadow copy.
            var dir = caller == null ? "" : Path.GetDirectoryName(new Uri(caller.CodeBase).LocalPath) ?? "";
            var exe = string.IsNullOrWhiteSpace(exePath) ? Path.Combine(dir, ExeName)
                    : Path.IsPathRooted(exePath.Trim()) ? exePath.Trim() : Path.Combine(dir, exePath.Trim());
            if (!File.Exists(exe)) return null;
            return new ProcessStartInfo(exe, args.ToCommandLine()) { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(exe) };
        }
    }

    /// <summary>
    /// ProjectHub.exe komut satırı: /vault:"Kasa" /folder:123 /settings
    /// </summary>
    internal sealed class PhArgs
    {
        public string Vault { get; set; }
        public int FolderId { get; set; }
        /// <summary>Open only the settings window.</summary>
        public bool Settings { get; set; }

        /// <summary>Reads /name:value or -name:value switches, ignoring case; unknown ones are skipped.</summary>
        public static PhArgs Parse(string[] args)
        {
            var a = new PhArgs();
            foreach (var raw in args ?? new string[0])
            {
                if (string.IsNullOrWhiteSpace(raw)) continue;
                var s = raw.Trim().TrimStart('/', '-');
                var i = s.IndexOfAny(new[] { ':', '=' });
                var name = (i < 0 ? s : s.Substring(0, i)).ToLowerInvariant();
                var value = i < 0 ? "" : s.Substring(i + 1).Trim().Trim('"');
                int id;
                switch (name)
                {
                    case "vault": a.Vault = value; break;
                    case "folder": a.FolderId = int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out id) ? id : 0; break;
                    case "settings": a.Settings = true; break;
                }
            }
            return a;
        }

        public string ToCommandLine()
        {
            var parts = new List<string>();
            if (!string.IsNullOrEmpty(Vault)) parts.Add("/vault:\"" + Vault.Replace("\"", "") + "\"");
            if (FolderId > 0) parts.Add("/folder:" + FolderId.ToString(CultureInfo.InvariantCulture));
            if (Settings) parts.Add("/settings");
            return string.Join(" ", parts);
        }
    }
}
