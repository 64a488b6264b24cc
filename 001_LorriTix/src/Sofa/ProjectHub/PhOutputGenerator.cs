/*
 * Generator contract that turns a project and its export jobs into export results under a job
 * context, plus enums for file kind, how outputs are matched and how current an output is.
 */
using System.Collections.Generic;
using Sofa.Pdm;

namespace Sofa.ProjectHub
{
    internal interface IPhGenerator
    {
        List<PhExportResult> Generate(PhContext ctx, PhProject project, IList<PhExportJob> jobs,
            Sofa.Core.UI.JobContext job);
    }

    internal enum PhFileKind { Assembly, Part, Drawing, Other }

    /// <summary>
    /// Whether outputs are matched by reference, by name, or by reference with name as a fallback.
    /// </summary>
    internal enum PhOutputMatch { ReferenceThenName, ReferenceOnly, NameOnly }

    internal enum PhOutputState { NotApplicable, Missing, Current, Stale }
}
