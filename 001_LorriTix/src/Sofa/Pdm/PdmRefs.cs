using System;
using System.Collections.Generic;
using EPDM.Interop.epdm;

namespace Sofa.Pdm
{
    /// <summary>File references: children and the drawings that use a file.</summary>
    public static class PdmRefs
    {
        /// <summary>The drawings (.slddrw) that reference the file directly.</summary>
        public static List<IEdmReference5> Drawings(IEdmFile5 file, int folderId)
        {
            var list = new List<IEdmReference5>();
            IEdmReference5 tree = file.GetReferenceTree(folderId, 0);
            for (IEdmPos5 p = tree.GetFirstParentPosition(0, false); p != null && !p.IsNull; )
            {
                IEdmReference5 r = tree.GetNextParent(p);
                if (r != null && (r.Name ?? "").EndsWith(".slddrw", StringComparison.OrdinalIgnoreCase)) list.Add(r);
            }
            return list;
        }

        /// <summary>The file's direct child references of the given version (0 = latest), broken ones included.</summary>
        public static IEnumerable<IEdmReference5> Children(IEdmFile5 file, int folderId, int version)
        {
            IEdmReference5 tree = file.GetReferenceTree(folderId, version);
            var list = new List<IEdmReference5>();
            for (IEdmPos5 p = tree.GetFirstChildPosition("", true, true, 0); p != null && !p.IsNull; )
            {
                IEdmReference5 r = tree.GetNextChild(p);
                if (r != null) list.Add(r);
            }
            return list;
        }
    }
}
