/*
 * Wraps a vault folder for the naming logic. It computes the folder's path relative to the vault
 * root, resolves the parent on demand and caches it, caches folder variable reads, and checks for
 * named files and subfolders. Parents reuse the root path of their child, so the vault root is
 * queried only for the first folder in a chain.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;
using Sofa.Core.UI;
using Sofa.Pdm;

namespace LorriTix.Modules.SerialForge
{
    /// <summary>
    /// <see cref="ISfFolder"/> PDM sağlayıcısı.
    /// </summary>
    internal sealed class SfPdmFolder : ISfFolder
    {
        private readonly IEdmVault5 _v; private readonly string _root;
        private ISfFolder _parent;
        /// <summary>
        /// Keeps "already looked up" separate from a null parent, so a root folder or a failed
        /// lookup is not retried.
        /// </summary>
        private bool _parentResolved;
        private readonly Dictionary<string, string> _vars =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary><paramref name="rootPath"/> verilirse vault kökü (RootFolderPath) yeniden sorgulanmaz.</summary>
        public SfPdmFolder(IEdmVault5 vault, IEdmFolder5 folder, string rootPath = null)
        {
            _v = vault;
            Folder = folder;
            // A failed root lookup gives "", and RelativePath then stays the full local path.
            _root = (rootPath ?? SafeRoot(vault)).TrimEnd('\\');
            Id = folder.ID;
            Name = folder.Name;
            string p = folder.LocalPath ?? "";
            // Example: root "C:\Vault\" becomes "C:\Vault", and "C:\Vault\Projects\A" gives
            // "Projects\A"; the root folder itself gives "". A path outside the root is kept
            // unchanged.
            RelativePath = p.StartsWith(_root, StringComparison.OrdinalIgnoreCase)
                ? p.Substring(_root.Length).Trim('\\') : p;
        }

        private static string SafeRoot(IEdmVault5 v) { try { return v.RootFolderPath ?? ""; } catch { return ""; } }

        public IEdmFolder5 Folder { get; }
        public int Id { get; }
        public string Name { get; }
        public string RelativePath { get; }

        public ISfFolder Parent
        {
            get
            {
                if (_parentResolved) return _parent;
                _parentResolved = true;
                try
                {
                    IEdmFolder5 p = Folder.ParentFolder;
                    // A parent with the same ID as this folder counts as no parent.
                    if (p != null && p.ID != Id) _parent = new SfPdmFolder(_v, p, _root);
                }
                catch { _parent = null; }
                return _parent;
            }
        }

        public string Var(string name)
        {
            string v;
            // The value is cached on the first read, and later calls for the same name in any
            // letter case return it.
            if (!_vars.TryGetValue(name, out v)) _vars[name] = v = PdmVars.ReadFolder(Folder, name);
            return v;
        }

        public bool HasFile(string fileName)
        {
            // Only COM errors count as "not found"; any other exception reaches the caller.
            try { return Folder.GetFile(fileName) != null; }
            catch (COMException) { return false; }
        }

        public bool HasSubFolder(string name)
        {
            try { return Folder.GetSubFolder(name) != null; }
            catch (COMException) { return false; }
        }
    }
}
