using System;
using System.Collections.Generic;
using System.Globalization;
using EPDM.Interop.epdm;

namespace Sofa.Pdm
{
    /// <summary>Card variables of files and folders.</summary>
    public static class PdmVars
    {
        /// <summary>The file's configurations, "@" (the file level) included.</summary>
        public static List<string> Configurations(IEdmFile5 file)
        {
            var list = new List<string>();
            object ver = null;
            IEdmStrLst5 cfgs = file.GetConfigurations(ref ver);
            for (IEdmPos5 p = cfgs?.GetHeadPosition(); p != null && !p.IsNull; )
                list.Add(cfgs.GetNext(p));
            return list;
        }

        /// <summary>
        /// A file's card value as text, or null. With no configuration "@" is read first, then "".
        /// An open enumerator of the file may be passed to save opening another.
        /// </summary>
        public static string ReadFile(IEdmFile5 file, string variable, string config = null, IEdmEnumeratorVariable5 vars = null)
        {
            IEdmEnumeratorVariable5 en = vars ?? file.GetEnumeratorVariable("");
            try
            {
                string cfg = config ?? "@";
                if (en.GetVar(variable, cfg, out object v) && v != null) return Text(v);
                if (cfg == "@" && en.GetVar(variable, "", out v) && v != null) return Text(v);
                return null;
            }
            finally
            {
                if (vars == null) (en as IEdmEnumeratorVariable8)?.CloseFile(false);
            }
        }

        /// <summary>A folder's card value as text, or null when it is not on the card.</summary>
        public static string ReadFolder(IEdmFolder5 folder, string variable)
        {
            var en = folder as IEdmEnumeratorVariable5;
            if (en == null) return null;
            return en.GetVar(variable, "", out object v) && v != null ? Text(v) : null;
        }

        /// <summary>The ID of the named card variable, 0 when there is none.</summary>
        public static int VariableId(IEdmVault5 v, string name)
        {
            var vm = (IEdmVariableMgr5)v;
            for (IEdmPos5 p = vm.GetFirstVariablePosition(); p != null && !p.IsNull; )
            {
                IEdmVariable5 variable = vm.GetNextVariable(p);
                if (variable != null && string.Equals(variable.Name, name, StringComparison.OrdinalIgnoreCase)) return variable.ID;
            }
            return 0;
        }

        /// <summary>Writes folder card values in one batch; returns a warning per value not written.</summary>
        public static List<string> WriteFolder(IEdmVault5 v, int folderId, Dictionary<string, string> vars)
        {
            var warnings = new List<string>();
            if (vars == null || vars.Count == 0) return warnings;
            var b = (IEdmBatchUpdate2)((IEdmVault7)v).CreateUtility(EdmUtility.EdmUtil_BatchUpdate);
            var names = new Dictionary<int, string>();
            foreach (var kv in vars)
            {
                int id = VariableId(v, kv.Key);
                if (id == 0) { warnings.Add("Variable not found: " + kv.Key); continue; }
                names[id] = kv.Key;
                object val = kv.Value ?? "";
                b.SetFolderVar(folderId, id, ref val, 0);
            }
            if (names.Count == 0) return warnings;
            if (b.CommitUpdate(out EdmBatchError2[] errs, null) > 0)
                foreach (EdmBatchError2 e in errs ?? new EdmBatchError2[0])
                    warnings.Add("Variable not written: " + (names.TryGetValue(e.mlVariableID, out string n) ? n : e.mlVariableID.ToString(CultureInfo.InvariantCulture))
                                 + " (0x" + unchecked((uint)e.mlErrorCode).ToString("X8") + ")");
            return warnings;
        }

        private static string Text(object v)
        {
            return Convert.ToString(v, CultureInfo.CurrentCulture);
        }
    }
}
