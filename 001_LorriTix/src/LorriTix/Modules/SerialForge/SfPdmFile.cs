/*
 * Wraps a vault file and its folder for the naming logic. It caches variable reads per name and
 * configuration, and caches the configuration list on first access. The folder wrapper is built
 * once in the constructor, or left null when there is no folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using EPDM.Interop.epdm;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// <see cref="ISfFile"/> PDM sağlayıcısı.
    /// </summary>
    internal sealed class SfPdmFile : ISfFile
    {
        /// <summary>
        /// Case-insensitive, so "Desc" and "DESC" in the same configuration share one cached value.
        /// </summary>
        private readonly Dictionary<string, string> _vars = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private IList<string> _configs;

        public SfPdmFile(IEdmVault5 vault, IEdmFile5 file, IEdmFolder5 folder)
        {
            File = file;
            FolderObj = folder;
            Id = file.ID;
            Name = file.Name;
            Folder = folder != null ? new SfPdmFolder(vault, folder) : null;
        }

        public IEdmFile5 File { get; }
        public IEdmFolder5 FolderObj { get; }
        public int Id { get; }
        public string Name { get; }
        public ISfFolder Folder { get; }

        public string Var(string name, string config)
        {
            // The \x1 separator keeps pairs apart: ("ab","c") and ("a","bc") give different keys.
            string key = name + "\x1" + config;
            string v;
            if (!_vars.TryGetValue(key, out v))
            {
                // A read that throws is cached as null, so it is not tried again for that key.
                try { v = PdmVars.ReadFile(File, name, config); }
                catch { v = null; }
                _vars[key] = v;
            }
            return v;
        }

        public IList<string> Configurations
        {
            get
            {
                // Empty names and "@" are left out; the list is built once and the same instance
                // is returned after that.
                if (_configs == null)
                    _configs = PdmVars.Configurations(File).Where(c => !string.IsNullOrEmpty(c) && c != "@").ToList();
                return _configs;
            }
        }
    }
}
