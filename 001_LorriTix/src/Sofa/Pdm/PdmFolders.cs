using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace Sofa.Pdm
{
    /// <summary>Folder helpers: enumeration, lookup by name and creation of a relative path.</summary>
    public static class PdmFolders
    {
        /// <summary>
        /// The folder at <paramref name="relPath"/> below <paramref name="root"/>; missing folders of the
        /// chain are created.
        /// </summary>
        public static IEdmFolder5 EnsurePath(this IEdmFolder5 root, string relPath, int parentWnd)
        {
            IEdmFolder5 cur = root;
            foreach (string part in (relPath ?? "").Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string name = part.Trim();
                if (name.Length == 0) continue;
                cur = SubFolder(cur, name) ?? cur.AddFolder(parentWnd, name, null);
            }
            return cur;
        }

        public static IEnumerable<IEdmFile5> Files(IEdmFolder5 f)
        {
            for (IEdmPos5 p = f.GetFirstFilePosition(); p != null && !p.IsNull; )
            {
                IEdmFile5 file = f.GetNextFile(p);
                if (file != null) yield return file;
            }
        }

        public static IEnumerable<IEdmFolder5> SubFolders(this IEdmFolder5 f)
        {
            for (IEdmPos5 p = f.GetFirstSubFolderPosition(); p != null && !p.IsNull; )
            {
                IEdmFolder5 sub = f.GetNextSubFolder(p);
                if (sub != null) yield return sub;
            }
        }

        /// <summary>The direct subfolder named <paramref name="name"/>, or null.</summary>
        public static IEdmFolder5 SubFolder(IEdmFolder5 f, string name)
        {
            try { return f.GetSubFolder(name); }
            catch (COMException) { return null; }
        }

        /// <summary>The first of <paramref name="start"/> and its parents that matches, or null.</summary>
        public static IEdmFolder5 FindAncestor(IEdmFolder5 start, Func<IEdmFolder5, bool> match)
        {
            for (IEdmFolder5 f = start; f != null; )
            {
                if (match(f)) return f;
                IEdmFolder5 parent = f.ParentFolder;
                if (parent == null || parent.ID == f.ID) return null;
                f = parent;
            }
            return null;
        }
    }
}
