using System.Runtime.Serialization;
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Core.Licensing;
using Xunit;

namespace LorriTix.Tests
{
    /// <summary>
    /// A licensed module as PdmHost runs it: registered with the vault while the licence gate refuses (every run here is
    /// unlicensed), and the context PdmHost builds for a command; plus checked-in files with card values for its jobs.
    /// </summary>
    internal static class ModuleHost
    {
        public static T Registered<T>(IEdmVault5 v) where T : PdmModule, new()
        {
            var m = new T();
            m.Register(v);
            Assert.False(LicenseGate.Require(PdmHost.License(v), m.ProductCode));
            return m;
        }

        public static PdmContext Ctx(IEdmVault5 v, EdmCmd cmd, params EdmCmdData[] data)
        {
            cmd.mpoVault = v;
            return new PdmContext { Vault = v, Cmd = cmd, Data = data, Host = (PdmHost)FormatterServices.GetUninitializedObject(typeof(PdmHost)) };
        }

        /// <summary>Sets card values ("Var|Cfg" names a configuration, else file level) and checks the file in (version 1).</summary>
        public static IEdmFile5 CheckIn(IEdmFile5 f, params string[] nameValue)
        {
            var e = f.GetEnumeratorVariable("");
            for (int i = 0; i < nameValue.Length; i += 2)
            {
                object x = nameValue[i + 1];
                string[] nc = nameValue[i].Split('|');
                e.SetVar(nc[0], nc.Length > 1 ? nc[1] : "@", ref x, false);
            }
            ((IEdmEnumeratorVariable8)e).CloseFile(true);
            f.UnlockFile(0, "init", 0, null);
            return f;
        }
    }
}
