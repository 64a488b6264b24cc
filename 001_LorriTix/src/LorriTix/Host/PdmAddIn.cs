/*
 * COM class the PDM client creates for the add-in. It hands both callbacks to one PdmHost and
 * passes the ref arguments straight through, so values the host writes into them reach the client.
 */
using System.Runtime.InteropServices;
using EPDM.Interop.epdm;

namespace LorriTix.Host
{
    /// <summary>
    /// Eklentinin PDM istemcisinin oluşturduğu COM sınıfı: PdmHost'u kurar ve çağrıları ona iletir.
    /// </summary>
    [ComVisible(true)]
    [Guid("6A1F3E52-8C4B-4D7A-9E21-3B5C7D9F1A04")]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class PdmAddIn : IEdmAddIn5
    {
        /// <summary>
        /// Built together with this object, so every callback on this instance reaches the same
        /// host.
        /// </summary>
        private readonly PdmHost _host = new PdmHost();

        public void GetAddInInfo(ref EdmAddInInfo poInfo, IEdmVault5 poVault, IEdmCmdMgr5 poCmdMgr)
        {
            _host.GetAddInInfo(ref poInfo, poVault, poCmdMgr);
        }

        public void OnCmd(ref EdmCmd poCmd, ref EdmCmdData[] ppoData)
        {
            _host.OnCmd(ref poCmd, ref ppoData);
        }
    }
}
