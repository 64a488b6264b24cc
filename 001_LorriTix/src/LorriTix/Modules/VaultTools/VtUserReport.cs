/*
 * Builds an Excel workbook that describes a PDM vault's users, groups, group memberships and
 * logged-in sessions. It can also add folder permissions down to a chosen depth, and workflow
 * state and transition permissions. Run gathers options through a form, runs Generate as a job,
 * and then offers to open the file. Generate reads users, groups and memberships once and reuses
 * them for every sheet. Memberships are matched to users and groups by exact name. Sheets are
 * added in a fixed order, and the workbook is saved only after all of them are filled.
 */
using EPDM.Interop.epdm;
using Sofa.Core.Excel;
using Sofa.Core.Localization;
using Sofa.Core.UI;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using LorriTix.Host;

namespace LorriTix.Modules.VaultTools
{
    internal static class VtUserReport
    {
        /// <summary>
        /// The saved settings only seed the form's initial values. The values chosen in the form
        /// are passed straight to Generate.
        /// </summary>
        public static void Run(PdmContext ctx, VtSettings settings)
        {
            VtUserReportSettings s = settings.Users;
            // The start folder may be null. The label then shows an empty path, and Generate skips
            // the folder permission sheet.
            IEdmFolder5 folder = VtHealthReport.StartFolder(ctx);

            var form = FormDialog.Ask(L.T("VT.Users.Title"), L.T("VT.Users.Desc"), 600,
                new FormField { Key = "fp", Label = L.F("VT.Users.FolderPerms", folder?.LocalPath ?? ""), Kind = FieldKind.Check, Checked = s.FolderPermissions },
                new FormField { Key = "depth", Label = L.T("VT.Users.Depth"), Kind = FieldKind.Number, Value = s.FolderDepth.ToString() },
                new FormField { Key = "explicit", Label = L.T("VT.Users.Explicit"), Kind = FieldKind.Check, Checked = s.OnlyExplicitPermissions },
                new FormField { Key = "sp", Label = L.T("VT.Users.StatePerms"), Kind = FieldKind.Check, Checked = s.StatePermissions },
                new FormField { Key = "tp", Label = L.T("VT.Users.TransitionPerms"), Kind = FieldKind.Check, Checked = s.TransitionPermissions },
                new FormField { Key = "out", Label = L.T("VT.Bulk.SaveAs"), Kind = FieldKind.Save,
                                Filter = L.T("Common.ExcelFilter") + "|*.xlsx", Required = true,
                                Value = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "VaultUsers_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".xlsx") });
            if (form == null) return;
            // Appends the extension only when it is missing, ignoring case: "Report.XLSX" is kept
            // as it is, while "Report" becomes "Report.xlsx".
            var output = form["out"].EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase) ? form["out"] : form["out"] + ".xlsx";
            // A negative depth is clamped to 0, which means only the start folder itself is
            // reported.
            int depth = Math.Max(0, (int)form.Number("depth", 1));
            bool folderPerms = form.Checked("fp"), statePerms = form.Checked("sp"), transitionPerms = form.Checked("tp"), onlyExplicit = form.Checked("explicit");
            var result = JobRunner.Run(L.T("VT.Users.Title"), job => Generate(ctx.Vault, folder, folderPerms, depth, onlyExplicit, statePerms, transitionPerms, output, job), false, ctx.ParentWindow);
            // The File.Exists check skips the prompt when no file is at the output path, for
            // example when the job ended before Generate reached its save step.
            if (!result.IsCancelled && File.Exists(output) && Msg.Confirm(L.T("VT.Bulk.OpenNow")))
                Process.Start(new ProcessStartInfo(output) { UseShellExecute = true });
        }

        /// <summary>
        /// Writes up to seven sheets in a fixed order and reports progress and warnings through the
        /// job context. Failures in single lookups are turned into warnings so the rest of the
        /// report is still produced.
        /// </summary>
        internal static void Generate(IEdmVault5 v, IEdmFolder5 folder, bool folderPerms, int depth, bool onlyExplicit,
                                      bool statePerms, bool transitionPerms, string output, JobContext j)
        {
            IEdmUserMgr5 um = (IEdmUserMgr5)v;
            var users = new List<IEdmUser5>();
            // The loop has no increment clause. GetNextUser advances the position, and the loop
            // ends when the position becomes null or IsNull.
            for (var p = um.GetFirstUserPosition(); p != null && !p.IsNull; ) users.Add(um.GetNextUser(p));
            var groups = new List<IEdmUserGroup5>();
            for (var p = um.GetFirstUserGroupPosition(); p != null && !p.IsNull; ) groups.Add(um.GetNextUserGroup(p));
            // Memberships are stored as (group name, user name) pairs. The Groups column and the
            // per-group counts both compare names with ordinal equality.
            var memberships = new List<(string Group, string User)>();
            foreach (var g in groups)
                for (var p = g.GetFirstUserPosition(); p != null && !p.IsNull; ) memberships.Add((g.Name, g.GetNextUser(p).Name));
            j.Info(L.F("VT.Users.Counts", users.Count, groups.Count));

            var wb = new XlsxWriter();
            var s = wb.AddSheet(L.T("VT.Users.Users"));
            s.Header("ID", L.T("Common.Name"), L.T("VT.Col.FullName"), L.T("VT.Col.Initials"), L.T("VT.Col.Email"),
                     L.T("VT.Col.LoggedIn"), L.T("VT.Col.UserMgr"), L.T("VT.Col.Addins"), L.T("VT.Col.Workflow"),
                     L.T("VT.Col.AdminTool"), L.T("VT.Col.Groups"));
            foreach (var u in users.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
            {
                j.Check();
                // Newer user interfaces are reached by casting. If a cast fails, or a property
                // throws, the cell is left blank instead of stopping the report.
                var user6 = u as IEdmUser6;
                string email = null;
                try { email = (u as IEdmUser10)?.Email; } catch { }
                s.AppendRow(new object[] { u.ID, u.Name, Try(() => user6?.FullName), Try(() => user6?.Initials), email, Try(() => u.IsLoggedIn),
                            Right(u, EdmSysRightFlags.EdmSysRight_UserMgr), Right(u, EdmSysRightFlags.EdmSysRight_AddAddns),
                            Right(u, EdmSysRightFlags.EdmSysRight_Workflow), Right(u, EdmSysRightFlags.EdmSysRight_AdminTool),
                            string.Join(", ", memberships.Where(m => m.User == u.Name).Select(m => m.Group)) }, default(XlsxStyle));
            }
            s.AutoFit(60);

            var sg = wb.AddSheet(L.T("VT.Users.Groups"));
            sg.Header("ID", L.T("Common.Name"), L.T("VT.Col.Count"));
            foreach (var g in groups.OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase))
                sg.AppendRow(new object[] { g.ID, g.Name, memberships.Count(m => m.Group == g.Name) }, default(XlsxStyle));
            sg.AutoFit(60);

            var sm = wb.AddSheet(L.T("VT.Users.Memberships"));
            sm.Header(L.T("VT.Col.Group"), L.T("Common.User"));
            // This sort uses the default string comparer, not the case-insensitive culture
            // comparer used for the users and groups sheets, so casing can order rows differently
            // here.
            foreach (var m in memberships.OrderBy(m => m.Group).ThenBy(m => m.User)) sm.AppendRow(new object[] { m.Group, m.User }, default(XlsxStyle));
            sm.AutoFit(60);

            var sl = wb.AddSheet(L.T("VT.Users.LoggedIn"));
            sl.Header(L.T("Common.User"), L.T("VT.Col.Computer"), L.T("VT.Col.Vault"), L.T("VT.Col.LoginTime"));
            try
            {
                // Only sessions for this vault's name are requested. Any failure warns and leaves
                // this sheet with whatever rows were already written.
                for (var p = um.GetFirstLoggedInUserPosition(v.Name); p != null && !p.IsNull; )
                {
                    object loginTime = null;
                    um.GetNextLoggedInUser(p, out string userName, out string computer, out string vaultName, ref loginTime);
                    // The login time comes back as an object. A DateTime stays a date cell, any
                    // other value is written as text, and a null becomes an empty string.
                    sl.AppendRow(new object[] { userName, computer, vaultName, loginTime is DateTime dt ? (object)dt : Convert.ToString(loginTime) }, default(XlsxStyle));
                }
            }
            catch (Exception ex) { j.Warn(L.T("VT.Users.LoggedIn"), VtPdm.Describe(ex)); }
            sl.AutoFit(60);

            // If IEdmUserMgr7 is unavailable, the sheet keeps only its header and a warning is
            // logged.
            if (folderPerms && folder != null)
            {
                var sf = wb.AddSheet(L.T("VT.Users.FolderPermsSheet"));
                sf.Header(L.T("Common.Folder"), L.T("VT.Col.OwnerType"), L.T("VT.Col.Owner"), L.T("VT.Col.Rights"), L.T("VT.Col.RightsValue"));
                var mgr = v as IEdmUserMgr7;
                if (mgr == null) j.Warn("", L.T("VT.Users.NoPermApi"));
                else
                {
                    var folders = new List<IEdmFolder5>();
                    // With depth 1, the list holds the start folder plus its direct subfolders.
                    // With depth 0, it holds the start folder alone.
                    Collect(folder, 0, depth, folders);
                    // The total is the folder count, so each Step call below advances progress by
                    // one folder.
                    j.Total = folders.Count;
                    foreach (var f in folders)
                    {
                        j.Check();
                        // Permissions are queried once per owner per folder. With 10 folders, 5
                        // users and 2 groups, that makes 70 calls.
                        foreach (var u in users) AddFolderPerms(mgr, sf, f, u.ID, u.Name, EdmObjectType.EdmObject_User, onlyExplicit, j);
                        foreach (var g in groups) AddFolderPerms(mgr, sf, f, g.ID, g.Name, EdmObjectType.EdmObject_UserGroup, onlyExplicit, j);
                        j.Step(f.LocalPath);
                    }
                }
                sf.AutoFit(80);
            }

            if (statePerms || transitionPerms)
            {
                var mgr = v as IEdmUserMgr9;
                if (mgr == null) j.Warn("", L.T("VT.Users.NoPermApi"));
                else WorkflowPerms(v, mgr, wb, users, groups, statePerms, transitionPerms, j);
            }
            wb.Save(output);
            j.Ok(output, L.T("VT.Users.Done"));
        }

        /// <summary>
        /// Adds folders in pre-order: each parent comes before its subfolders. Level counts from 0
        /// at the start folder, and recursion stops once level reaches max.
        /// </summary>
        private static void Collect(IEdmFolder5 f, int level, int max, List<IEdmFolder5> list)
        {
            list.Add(f);
            if (level >= max) return;
            foreach (var c in VtPdm.SubFolders(f)) Collect(c, level + 1, max, list);
        }

        private static void AddFolderPerms(IEdmUserMgr7 mgr, XlsxSheet sheet, IEdmFolder5 folder, int ownerId, string ownerName, EdmObjectType type, bool onlyExplicit, JobContext j)
        {
            try
            {
                // The explicit-only option is passed to the API as 1 or 0.
                mgr.GetFolderPermissions(ownerId, type, folder.ID, onlyExplicit ? 1 : 0, out EdmFolderPermission[] perms);
                // A null array is treated as empty. Entries whose right flags are 0 produce no
                // row.
                foreach (var p in perms ?? new EdmFolderPermission[0])
                    if (p.mlEdmRightFlag != 0)
                        sheet.AppendRow(new object[] { folder.LocalPath, type == EdmObjectType.EdmObject_User ? L.T("Common.User") : L.T("VT.Col.Group"),
                                        ownerName, Rights(p.mlEdmRightFlag), p.mlEdmRightFlag }, default(XlsxStyle));
            }
            catch (Exception ex) { j.Warn(folder.LocalPath + " / " + ownerName, VtPdm.Describe(ex)); }
        }

        private static void WorkflowPerms(IEdmVault5 v, IEdmUserMgr9 mgr, XlsxWriter wb, List<IEdmUser5> users,
                                          List<IEdmUserGroup5> groups, bool states, bool transitions, JobContext j)
        {
            // A sheet is created only for each permission kind that was selected. A null sheet
            // variable means that kind is skipped throughout the loops below.
            var ss = states ? wb.AddSheet(L.T("VT.Users.StatePermsSheet")) : null;
            ss?.Header(L.T("VT.Col.Workflow"), L.T("VT.Col.State"), L.T("VT.Col.OwnerType"), L.T("VT.Col.Owner"), L.T("VT.Col.Rights"), L.T("VT.Col.RightsValue"));
            var st = transitions ? wb.AddSheet(L.T("VT.Users.TransitionPermsSheet")) : null;
            st?.Header(L.T("VT.Col.Workflow"), L.T("VT.Col.Transition"), L.T("VT.Col.OwnerType"), L.T("VT.Col.Owner"), L.T("VT.Col.RightsValue"));
            // Users come first and groups second, each tagged with its object type, so one loop
            // queries both kinds of owner.
            var owners = users.Select(u => (u.ID, u.Name, EdmObjectType.EdmObject_User)).Concat(groups.Select(g => (g.ID, g.Name, EdmObjectType.EdmObject_UserGroup))).ToList();
            try
            {
                // Failures in the workflow, state or transition enumeration itself reach the outer
                // catch. That abandons the remaining workflows, but rows already appended stay in
                // place.
                var wfMgr = (IEdmWorkflowMgr6)((IEdmVault7)v).CreateUtility(EdmUtility.EdmUtil_Workflow);
                for (var wp = wfMgr.GetFirstWorkflowPosition(); wp != null && !wp.IsNull; )
                {
                    IEdmWorkflow6 wf = wfMgr.GetNextWorkflow(wp);
                    for (var sPos = wf.GetFirstStatePosition(); sPos != null && !sPos.IsNull; )
                    {
                        j.Check();
                        IEdmState6 state = wf.GetNextState(sPos);
                        j.SetCurrent(wf.Name + " / " + state.Name);
                        foreach (var (id, name, type) in owners)
                        {
                            if (ss != null)
                                try
                                {
                                    // A failed state lookup warns for that workflow, state and
                                    // owner only, and transitions for the same owner are still
                                    // processed.
                                    mgr.GetStatePermissions(id, type, state.ID, out EdmStatePermission[] perms);
                                    foreach (var p in perms ?? new EdmStatePermission[0])
                                        if (p.mlEdmRightFlag != 0)
                                            ss.AppendRow(new object[] { wf.Name, state.Name, OwnerType(type), name, Rights(p.mlEdmRightFlag), p.mlEdmRightFlag }, default(XlsxStyle));
                                }
                                catch (Exception ex) { j.Warn(wf.Name + " / " + state.Name + " / " + name, VtPdm.Describe(ex)); }
                            if (st != null)
                            {
                                // The transition list of the state is walked again for every
                                // owner. The transition sheet records only the raw rights value,
                                // with no decoded text column.
                                for (var trPos = state.GetFirstTransitionPosition(true); trPos != null && !trPos.IsNull; )
                                {
                                    IEdmTransition5 tr = state.GetNextTransition(trPos);
                                    try
                                    {
                                        mgr.GetTransitionPermissions(id, type, tr.ID, out EdmTransitionPermission[] perms);
                                        foreach (var p in perms ?? new EdmTransitionPermission[0])
                                            if (p.mlEdmRightFlag != 0)
                                                st.AppendRow(new object[] { wf.Name, tr.Name + " (" + state.Name + " → " + (tr.ToState?.Name ?? "?") + ")", OwnerType(type), name, p.mlEdmRightFlag }, default(XlsxStyle));
                                    }
                                    catch (Exception ex) { j.Warn(wf.Name + " / " + tr.Name + " / " + name, VtPdm.Describe(ex)); }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { j.Warn(L.T("VT.Col.Workflow"), VtPdm.Describe(ex)); }
            // AutoFit is applied only to the sheets that exist, even after the outer catch has
            // fired.
            ss?.AutoFit(80);
            st?.AutoFit(80);
        }

        private static string OwnerType(EdmObjectType t) => t == EdmObjectType.EdmObject_User ? L.T("Common.User") : L.T("VT.Col.Group");

        /// <summary>
        /// Turns a rights bitmask into readable names. EdmRight_All returns "All". Otherwise each
        /// distinct positive enum value whose bits are all set in flags contributes one entry. Enum
        /// members sharing a value are joined with "/", and the prefix is stripped from each name.
        /// For flags equal to A | B, the result is "A, B". A flags value of 0 gives an empty
        /// string.
        /// </summary>
        internal static string Rights(int flags)
        {
            if (flags == (int)EdmRightFlags.EdmRight_All) return "All";
            var r = new List<string>();
            // Zero and negative enum values are excluded, so they never match as a subset of the
            // flags.
            foreach (var f in ((EdmRightFlags[])Enum.GetValues(typeof(EdmRightFlags))).Where(x => (int)x > 0).GroupBy(x => (int)x))
                if ((flags & f.Key) == f.Key) r.Add(string.Join("/", f.Select(x => x.ToString().Replace("EdmRight_", "")).Distinct()));
            return string.Join(", ", r);
        }

        /// <summary>
        /// Returns null when the rights check throws, which leaves a blank cell.
        /// </summary>
        private static object Right(IEdmUser5 u, EdmSysRightFlags f) { try { return u.HasSysRight(f); } catch { return null; } }
        /// <summary>
        /// Evaluates the getter and returns null if it throws, so an unsupported property leaves a
        /// blank cell.
        /// </summary>
        private static object Try(Func<object> f) { try { return f(); } catch { return null; } }
    }
}
