using LorriTix.Host;

namespace Sofa.ProjectHub
{
using EPDM.Interop.epdm;
using LorriTix.Host;
using Sofa.Pdm;
}
