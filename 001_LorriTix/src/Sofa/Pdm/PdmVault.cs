using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace Sofa.Pdm
{
    /// <summary>
    /// Vault-level helpers: objects by ID, the logged-in user and rights, dictionaries and name lists.
    /// </summary>
    public static class PdmVault
    {
        /// <summary>A readable message for any error, with the HRESULT for COM errors.</summary>
        public static string Describe(Exception ex)
        {
            if (ex == null) return "";
            if (ex is COMException c) return PdmFiles.Describe(c);
            return ex.GetBaseException().Message;
        }

        /// <summary>The folder with the given ID, or null for 0 or an unknown ID.</summary>
        public static IEdmFolder5 Folder(this IEdmVault5 v, int folderId)
        {
            if (v == null || folderId <= 0) return null;
            try { return v.GetObject(EdmObjectType.EdmObject_Folder, folderId) as IEdmFolder5; }
            catch (COMException) { return null; }
        }

        /// <summary>The file with the given ID, or null for 0 or an unknown ID.</summary>
        public static IEdmFile5 File(IEdmVault5 v, int fileId)
        {
            if (v == null || fileId <= 0) return null;
            try { return v.GetObject(EdmObjectType.EdmObject_File, fileId) as IEdmFile5; }
            catch (COMException) { return null; }
        }

        public static IEdmUser5 CurrentUser(IEdmVault5 v)
        {
            return ((IEdmUserMgr5)v).GetLoggedInUser();
        }

        /// <summary>The logged-in user may edit the user manager (vault administrator).</summary>
        public static bool IsAdmin(IEdmVault5 v)
        {
            IEdmUser5 u = CurrentUser(v);
            return u != null && u.HasSysRight(EdmSysRightFlags.EdmSysRight_EditUserMgr);
        }

        /// <summary>
        /// The logged-in user is named in <paramref name="users"/> or belongs to a group named in
        /// <paramref name="groups"/>. Both lists empty means everyone.
        /// </summary>
        public static bool IsAllowed(IEdmVault5 v, IEnumerable<string> users, IEnumerable<string> groups)
        {
            var u = (users ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            var g = (groups ?? Enumerable.Empty<string>()).Where(x => !string.IsNullOrWhiteSpace(x)).Select(x => x.Trim()).ToList();
            if (u.Count == 0 && g.Count == 0) return true;

            IEdmUser5 me = CurrentUser(v);
            if (me == null) return false;
            if (u.Contains(me.Name, StringComparer.OrdinalIgnoreCase)) return true;
            if (g.Count == 0) return false;

            var um = (IEdmUserMgr5)v;
            for (IEdmPos5 p = um.GetFirstUserGroupPosition(); p != null && !p.IsNull; )
            {
                IEdmUserGroup5 grp = um.GetNextUserGroup(p);
                if (grp == null || !g.Contains(grp.Name, StringComparer.OrdinalIgnoreCase)) continue;
                for (IEdmPos5 q = grp.GetFirstUserPosition(); q != null && !q.IsNull; )
                {
                    IEdmUser5 m = grp.GetNextUser(q);
                    if (m != null && m.ID == me.ID) return true;
                }
            }
            return false;
        }

        /// <summary>The value of <paramref name="key"/> in the named vault dictionary, or null.</summary>
        public static string DictGet(IEdmVault5 v, string dictionary, string key)
        {
            IEdmDictionary5 d = v.GetDictionary(dictionary, false);
            if (d == null) return null;
            return d.StringGetAt(key, out string value) ? value : null;
        }

        /// <summary>Sets <paramref name="key"/> in the named vault dictionary; a null value removes it.</summary>
        public static void DictSet(IEdmVault5 v, string dictionary, string key, string value)
        {
            IEdmDictionary5 d = v.GetDictionary(dictionary, value != null);
            if (d == null) return;
            if (value == null) d.StringRemoveAt(key);
            else d.StringSetAt(key, value);
        }

        /// <summary>The named vault dictionary, created when missing.</summary>
        public static IEdmDictionary5 Dictionary(IEdmVault5 v, string name)
        {
            return v.GetDictionary(name, true);
        }

        public static List<string> UserNames(IEdmVault5 v)
        {
            var um = (IEdmUserMgr5)v;
            var list = new List<string>();
            for (IEdmPos5 p = um.GetFirstUserPosition(); p != null && !p.IsNull; )
            {
                IEdmUser5 u = um.GetNextUser(p);
                if (u != null) list.Add(u.Name);
            }
            return Sorted(list);
        }

        public static List<string> GroupNames(IEdmVault5 v)
        {
            var um = (IEdmUserMgr5)v;
            var list = new List<string>();
            for (IEdmPos5 p = um.GetFirstUserGroupPosition(); p != null && !p.IsNull; )
            {
                IEdmUserGroup5 g = um.GetNextUserGroup(p);
                if (g != null) list.Add(g.Name);
            }
            return Sorted(list);
        }

        /// <summary>The state names of every workflow, each name once.</summary>
        public static List<string> StateNames(IEdmVault5 v)
        {
            var wm = (IEdmWorkflowMgr6)((IEdmVault7)v).CreateUtility(EdmUtility.EdmUtil_Workflow);
            var list = new List<string>();
            for (IEdmPos5 p = wm.GetFirstWorkflowPosition(); p != null && !p.IsNull; )
            {
                IEdmWorkflow6 wf = wm.GetNextWorkflow(p);
                if (wf == null) continue;
                for (IEdmPos5 s = wf.GetFirstStatePosition(); s != null && !s.IsNull; )
                {
                    IEdmState6 st = wf.GetNextState(s);
                    if (st != null) list.Add(st.Name);
                }
            }
            return Sorted(list);
        }

        private static List<string> Sorted(IEnumerable<string> names)
        {
            return names.Where(n => !string.IsNullOrEmpty(n)).Distinct(StringComparer.OrdinalIgnoreCase)
                        .OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase).ToList();
        }
    }
}
