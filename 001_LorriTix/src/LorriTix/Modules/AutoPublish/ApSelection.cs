/*
 * Turns the rows of a PDM command call into a deduplicated list of files paired with a folder ID.
 * Each row is tried first as a local file or folder path, then by object ID as a file, then as a
 * folder. A folder is expanded into its files, and into its subfolders' files too when recursive
 * is set. FolderFor picks which of a file's folders to report.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EPDM.Interop.epdm;

namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// Komut verisindeki seçimi (dosyalar, klasörler, yerel yollar) hedef dosyalara çözer.
    /// </summary>
    internal static class ApSelection
    {
        /// <summary>Çağrı tablosundaki her girdiyi hedefe çözer: dosya / dosyaların klasörü / yerel
        /// yol satırı (LocalPath dolu). Her dosya bir kez döner.</summary>
        public static List<(IEdmFile5 File, int FolderId)> Resolve(IEdmVault5 v, EdmCmdData[] data, bool recursive)
        {
            var result = new List<(IEdmFile5, int)>();
            // Deduplicates by file ID across all rows; the first row that yields a file fixes its
            // folder ID.
            var seen = new HashSet<int>();

            foreach (EdmCmdData d in data ?? new EdmCmdData[0])
            {
                IEdmFolder5 folder = null;

                // yerel yol satırı — klasör mü dosya mı diye sorgulanır
                string local = d.mbsStrData1;
                // Only drive paths (containing ":\") or UNC paths take the path route; other text
                // falls through to the object IDs.
                if (!string.IsNullOrEmpty(local) && (local.Contains(":\\") || local.StartsWith("\\\\")))
                {
                    // An existing directory or a trailing backslash marks a folder; the backslash
                    // is trimmed before the vault lookup.
                    if (Directory.Exists(local) || local.EndsWith("\\"))
                    {
                        try { folder = v.GetFolderFromPath(local.TrimEnd('\\')); }
                        catch { }
                    }
                    else
                    {
                        try
                        {
                            IEdmFile5 f = v.GetFileFromPath(local, out IEdmFolder5 fo);
                            if (f != null)
                            {
                                // The folder returned by the path lookup wins; only when it is
                                // null does FolderFor choose among the row's IDs. A file that is
                                // not found, or a lookup that throws, falls through to the
                                // ID-based lookup.
                                if (seen.Add(f.ID)) result.Add((f, fo?.ID ?? FolderFor(f, d.mlObjectID3, d.mlObjectID2)));
                                continue;
                            }
                        }
                        catch { }
                    }
                }

                if (folder == null)
                {
                    IEdmFile5 f = TryFile(v, d.mlObjectID1);
                    if (f != null)
                    {
                        // A duplicate file skips the whole row, so its ID is not retried as a
                        // folder.
                        if (!seen.Add(f.ID)) continue;
                        result.Add((f, FolderFor(f, d.mlObjectID3, d.mlObjectID2, d.mlObjectID4)));
                        continue;
                    }
                    // The second ID is tried as a folder only when the first ID is 0.
                    folder = TryFolder(v, d.mlObjectID1) ?? (d.mlObjectID1 == 0 ? TryFolder(v, d.mlObjectID2) : null);
                }

                if (folder != null)
                {
                    foreach (var item in FolderFiles(folder, recursive))
                        if (seen.Add(item.File.ID)) result.Add(item);
                }
            }
            return result;
        }

        /// <summary>Klasördeki dosyalar (uzantı filtresi yok — uygunluk kararını motor verir).</summary>
        public static IEnumerable<(IEdmFile5 File, int FolderId)> FolderFiles(IEdmFolder5 folder, bool recursive)
        {
            // Yields lazily and depth-first: a folder's own files come before the files of its
            // subfolders, each paired with the ID of the folder it was found in.
            IEdmPos5 pos = folder.GetFirstFilePosition();
            while (pos != null && !pos.IsNull)
                yield return (folder.GetNextFile(pos), folder.ID);

            if (!recursive) yield break;

            IEdmPos5 sp = folder.GetFirstSubFolderPosition();
            while (sp != null && !sp.IsNull)
            {
                IEdmFolder5 sub = folder.GetNextSubFolder(sp);
                foreach (var x in FolderFiles(sub, recursive: true)) yield return x;
            }
        }

        /// <summary>Aday klasörler arasından dosyanın gerçekten bulunduğu birini seçer; hiçbiri
        /// değilse dosyanın ilk klasörü, o da yoksa ilk geçerli aday.</summary>
        public static int FolderFor(IEdmFile5 file, params int[] candidates)
        {
            var owned = new List<int>();
            try
            {
                IEdmPos5 pos = file.GetFirstFolderPosition();
                while (pos != null && !pos.IsNull) owned.Add(file.GetNextFolder(pos).ID);
            }
            catch { }

            // With candidates (7, 0, 12) and owned folders [12, 30], 7 is not owned, 0 is skipped
            // and 12 is returned. With no owned folders the result would be 7, and with no
            // positive candidate it is 0.
            foreach (int c in candidates ?? new int[0])
                if (c > 0 && owned.Contains(c)) return c;
            return owned.Count > 0 ? owned[0] : (candidates ?? new int[0]).FirstOrDefault(c => c > 0);
        }

        private static IEdmFile5 TryFile(IEdmVault5 v, int id)
        {
            // Non-positive IDs return null without querying the vault.
            if (id <= 0) return null;
            try { return v.GetObject(EdmObjectType.EdmObject_File, id) as IEdmFile5; }
            catch { return null; }
        }

        private static IEdmFolder5 TryFolder(IEdmVault5 v, int id)
        {
            if (id <= 0) return null;
            try { return v.GetObject(EdmObjectType.EdmObject_Folder, id) as IEdmFolder5; }
            catch { return null; }
        }
    }
}
