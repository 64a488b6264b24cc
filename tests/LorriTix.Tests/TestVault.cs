using System;
using System.Collections.Generic;
using System.IO;
using EPDM.Interop.epdm;

namespace LorriTix.Tests
{
    /// <summary>
    /// Opens a PDM stand-in vault on a folder (a new temporary one by default, deleted when the tests end): registers it in EPDM_VAULTS
    /// under a unique name and logs in as Admin. EdmVault5 is the IEdmVault5; its Add*/Set* methods set up data.
    /// </summary>
    internal static class TestVault
    {
        private static readonly object Gate = new object();

        private static readonly List<string> Made = new List<string>();

        static TestVault()
        {
            // Folders a test host left behind (it may end before ProcessExit runs) go after an hour.
            foreach (string dir in Directory.GetDirectories(Path.GetTempPath(), "vault-T*"))
                try { if (Directory.GetLastWriteTimeUtc(dir) < DateTime.UtcNow.AddHours(-1)) Directory.Delete(dir, true); } catch { }
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                foreach (string dir in Made) try { Directory.Delete(dir, true); } catch { }
            };
        }

        public static EdmVault5 Open(string folder = null)
        {
            string name = "T" + Guid.NewGuid().ToString("N").Substring(0, 8);
            folder = folder ?? Path.Combine(Path.GetTempPath(), "vault-" + name);
            Directory.CreateDirectory(folder);
            lock (Gate)
            {
                string views = Environment.GetEnvironmentVariable("EPDM_VAULTS");
                Made.Add(folder);
                Environment.SetEnvironmentVariable("EPDM_VAULTS", (string.IsNullOrEmpty(views) ? "" : views + ";") + name + "=" + folder);
            }
            var v = new EdmVault5();
            v.LoginAuto(name, 0);
            return v;
        }

        /// <summary>Adds a file with the given text to the folder (checked out to the logged-in user, version 0).</summary>
        public static IEdmFile5 AddFile(IEdmVault5 v, IEdmFolder5 folder, string name, string text = "x")
        {
            string src = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + "-" + name);
            File.WriteAllText(src, text);
            int id = folder.AddFile(0, src, name, 0);
            File.Delete(src);
            return (IEdmFile5)v.GetObject(EdmObjectType.EdmObject_File, id);
        }
    }
}
