/*
 * Walks the vault references from the project's main assembly and builds a PhBomNode tree from
 * them. Build finds the main assembly by its path and passes it to Node. Node fills in one node
 * per file (state, revision, local file date, lock, card values) and recurses into an assembly's
 * children and into the drawings of assemblies and parts. When outputs are requested, Resolve
 * looks for each active format's output by target path and then by alternate extensions, and marks
 * it current, stale or missing. _files is cleared at each Build and collects every file visited,
 * while the ancestor set passed down holds only the current chain.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;
using Sofa.Core.Localization;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    /// <summary>
    /// Ana montajdan başlayarak kasadaki başvuruları gezer: alt parçalar (adetle), her modelin
    /// çizimleri, BOM sütunlarının kart değerleri ve (istenirse) her biçimin çıktı durumu.
    /// </summary>
    internal sealed class PhBomScanner
    {
        private readonly IEdmVault5 _v;
        private readonly PhSettings _s;
        private readonly PhProject _p;
        private readonly Action<string> _progress;
        /// <summary>
        /// Invoked once for each node visited, right after the progress callback.
        /// </summary>
        private readonly Action _check;
        private readonly bool _outputs;
        /// <summary>
        /// A file reached through several parents is counted here once.
        /// </summary>
        private readonly HashSet<int> _files = new HashSet<int>();

        public PhBomScanner(IEdmVault5 vault, PhSettings settings, PhProject project, Action<string> progress, Action check, bool outputs)
        {
            _v = vault;
            _s = settings;
            _p = project;
            _progress = progress;
            _check = check;
            _outputs = outputs;
        }

        /// <summary>Distinct files met by the last Build.</summary>
        public int FileCount { get { return _files.Count; } }

        /// <summary>
        /// Throws PhException when the main assembly path does not resolve to a vault file; the
        /// root node always gets quantity 1.
        /// </summary>
        public PhBomNode Build()
        {
            _files.Clear();
            IEdmFolder5 folder;
            var file = PhVault.FileFromPath(_v, _p.MainAssemblyPath, out folder);
            if (file == null || folder == null) throw new PhException(L.T("PH.Err.NoMainAssembly"));
            return Node(file, folder.ID, 1, new HashSet<int>());
        }

        /// <summary>
        /// above holds the IDs on the path from the root to this file. A file is added before its
        /// children are walked and removed afterwards, so one file can appear in several branches
        /// but never below itself. For example, if A contains B and B references A, the A under B
        /// is skipped.
        /// </summary>
        private PhBomNode Node(IEdmFile5 file, int folderId, int quantity, HashSet<int> above)
        {
            _progress?.Invoke(file.Name);
            _check?.Invoke();
            _files.Add(file.ID);
            var path = file.GetLocalPath(folderId);
            var n = new PhBomNode
            {
                FileId = file.ID,
                FolderId = folderId,
                Name = file.Name,
                Path = path,
                Kind = KindOf(file.Name),
                Quantity = quantity,
                State = Try(() => file.CurrentState?.Name),
                Revision = Try(() => file.CurrentRevision),
                Version = file.CurrentVersion,
                VersionDate = LocalDate(path),
                CheckedOutBy = PhVault.LockedBy(file),
                InProject = PhVault.IsUnder(path, _p.FolderPath)
            };
            ReadValues(file, n);
            // Without outputs, Outputs stays empty and GetOutput returns null for every format.
            if (_outputs) foreach (var f in _s.ActiveFormats) n.Outputs[f.Name] = Resolve(n, f);

            above.Add(file.ID);
            if (n.Kind == PhFileKind.Assembly)
            {
                // Repeated references to one file become one child with their count as quantity.
                foreach (var g in PdmRefs.Children(file, folderId, 0).Where(r => r.FileID > 0 && r.File != null)
                                         .GroupBy(r => r.FileID).OrderBy(g => g.First().Name, StringComparer.CurrentCultureIgnoreCase))
                {
                    // The first reference's folder ID is the one used for the child. Children are
                    // ordered by the first reference's name.
                    var r = g.First();
                    if (above.Contains(r.FileID)) continue;
                    n.Children.Add(Node(r.File, r.FolderID, g.Count(), above));
                }
            }
            // Drawings get quantity 0 and are never walked for their own drawings. A drawing
            // referenced several times is added once per file ID.
            if (n.Kind == PhFileKind.Assembly || n.Kind == PhFileKind.Part)
            {
                foreach (var d in PdmRefs.Drawings(file, folderId).Where(d => d.File != null && !above.Contains(d.File.ID))
                                         .GroupBy(d => d.File.ID).Select(g => g.First()))
                {
                    n.Children.Add(Node(d.File, d.FolderID, 0, above));
                }
            }
            // Removing the ID lets sibling branches include the same file again.
            above.Remove(file.ID);
            return n;
        }

        /// <summary>Each BOM column from the first configuration in ConfigFallbacks that has a value.</summary>
        private void ReadValues(IEdmFile5 file, PhBomNode n)
        {
            // Names are trimmed, which matches the trimmed lookup in PhBomNode.Value.
            var names = _s.BomColumns.Where(c => !string.IsNullOrWhiteSpace(c.Variable)).Select(c => c.Variable.Trim()).ToList();
            if (names.Count == 0) return;
            IEdmEnumeratorVariable5 ev = null;
            try
            {
                // A COM failure here or in GetVar stops reading the remaining columns for this
                // file, but keeps the values already read.
                ev = file.GetEnumeratorVariable("");
                foreach (var name in names)
                {
                    // Fallback configurations are tried in order, and a null entry means "". Empty
                    // values fall through to the next configuration, so a column with no value
                    // anywhere is left out of Values.
                    foreach (var config in _s.ConfigFallbacks)
                    {
                        object val;
                        if (ev.GetVar(name, config ?? "", out val) && val != null && Convert.ToString(val).Length > 0)
                        {
                            n.Values[name] = val is DateTime dt ? PhDates.Format(dt) : Convert.ToString(val);
                            break;
                        }
                    }
                }
            }
            catch (COMException) { }
            finally
            {
                try { (ev as IEdmEnumeratorVariable8)?.CloseFile(false); } catch (COMException) { }
            }
        }

        /// <summary>
        /// Çıktı önce biçimin hedef yolunda, sonra diğer uzantılarla aranır. Bağlı (kaynağa başvuran)
        /// çıktı OutputMatch'e göre öncelik alır; çıktı kaynaktan tolerans kadar eskiyse eskimiştir.
        /// </summary>
        private PhOutputInfo Resolve(PhBomNode n, PhOutputFormat f)
        {
            // Files the format's rules exclude get NotApplicable and are not searched.
            if (!PhOutputRules.Applies(f, n.Path)) return new PhOutputInfo { State = PhOutputState.NotApplicable };
            PhOutputMatch match;
            // A missing or unrecognized OutputMatch setting means ReferenceThenName.
            if (!Enum.TryParse(_s.OutputMatch, true, out match)) match = PhOutputMatch.ReferenceThenName;

            var target = PhOutputRules.TargetPath(_p, f, n.Path);
            // For example, "out\bracket.pdf" gives the stem "out\bracket", and an alternate ".dxf"
            // then gives "out\bracket.dxf".
            var stem = target.Substring(0, target.Length - Path.GetExtension(target).Length);
            PhOutputInfo byName = null;
            foreach (var cand in new[] { target }.Concat(f.AlternateExtensions.Select(x => stem + x)))
            {
                IEdmFolder5 folder;
                var file = PhVault.FileFromPath(_v, cand, out folder);
                if (file == null || folder == null) continue;
                var path = file.GetLocalPath(folder.ID);
                var info = new PhOutputInfo
                {
                    FileId = file.ID, Path = path, Date = LocalDate(path), CheckedOutBy = PhVault.LockedBy(file),
                    Linked = match != PhOutputMatch.NameOnly && LinksTo(file, n.FileId)
                };
                info.SourceVersion = info.Linked ? n.Version : 0;
                // Stale when the source's local write time is later than the output's plus the
                // tolerance. For example, with 60 s, a source at 10:05:00 and an output at
                // 10:03:30 give 10:04:30, which is earlier, so the output is stale. A missing date
                // on either side counts as Current.
                info.State = n.VersionDate.HasValue && info.Date.HasValue
                             && n.VersionDate.Value > info.Date.Value.AddSeconds(_s.StaleToleranceSeconds)
                    ? PhOutputState.Stale : PhOutputState.Current;
                // A linked candidate wins at once. Under NameOnly, the first candidate found is
                // returned.
                if (info.Linked || match == PhOutputMatch.NameOnly) return info;
                // Only the first unlinked candidate is kept, and only under ReferenceThenName. In
                // any other mode, unlinked candidates are dropped.
                if (byName == null && match == PhOutputMatch.ReferenceThenName) byName = info;
            }
            // A missing output still carries the path where it was expected.
            return byName ?? new PhOutputInfo { State = PhOutputState.Missing, Path = target };
        }

        /// <summary>
        /// True when any custom reference of the output points at the source ID. COM errors, and
        /// files that lack the interface, give false.
        /// </summary>
        private static bool LinksTo(IEdmFile5 output, int sourceId)
        {
            try
            {
                var refs = (IEdmEnumeratorCustomReference6)output;
                var pos = refs.GetFirstRefPosition();
                int id = 0, folderId = 0;
                while (!pos.IsNull)
                {
                    refs.GetNextRef(pos, ref id, ref folderId);
                    if (id == sourceId) return true;
                }
            }
            catch (COMException) { }
            catch (InvalidCastException) { }
            return false;
        }

        internal static PhFileKind KindOf(string name)
        {
            // The extension is compared case-insensitively; a name with no extension gives Other.
            switch ((Path.GetExtension(name ?? "") ?? "").ToLowerInvariant())
            {
                case ".sldasm": return PhFileKind.Assembly;
                case ".sldprt": return PhFileKind.Part;
                case ".slddrw": return PhFileKind.Drawing;
                default: return PhFileKind.Other;
            }
        }

        /// <summary>
        /// The last write time of the local copy, or null when there is no local copy.
        /// </summary>
        private static DateTime? LocalDate(string path)
        {
            try { return !string.IsNullOrEmpty(path) && File.Exists(path) ? File.GetLastWriteTime(path) : (DateTime?)null; }
            catch (IOException) { return null; }
        }

        /// <summary>
        /// A COM failure gives null, so the field stays empty and the scan goes on.
        /// </summary>
        private static string Try(Func<string> read)
        {
            try { return read(); }
            catch (COMException) { return null; }
        }
    }
}
