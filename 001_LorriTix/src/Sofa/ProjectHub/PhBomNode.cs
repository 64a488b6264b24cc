using System;
using System.Collections.Generic;

namespace Sofa.ProjectHub
{
    /// <summary>Ürün ağacında bir dosya: kasa bilgisi, kart değerleri ve biçim başına çıktı durumu.</summary>
    internal sealed class PhBomNode
    {
        public int FileId { get; set; }
        public int FolderId { get; set; }
        public string Name { get; set; }
        public string Path { get; set; }
        public PhFileKind Kind { get; set; }
        public int Quantity { get; set; }
        public string Configuration { get; set; }
        public string State { get; set; }
        public string Revision { get; set; }
        public DateTime? RevisionDate { get; set; }
        public int Version { get; set; }
        public DateTime? VersionDate { get; set; }
        public string CheckedOutBy { get; set; }
        public bool InProject { get; set; }
        public List<PhBomNode> Children { get; } = new List<PhBomNode>();

        /// <summary>Card values of the BOM columns, by variable name.</summary>
        public Dictionary<string, string> Values { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Outputs by format name.</summary>
        public Dictionary<string, PhOutputInfo> Outputs { get; } = new Dictionary<string, PhOutputInfo>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Null when the format was not resolved for this file.</summary>
        public PhOutputInfo GetOutput(string format)
        {
            PhOutputInfo o;
            return format != null && Outputs.TryGetValue(format, out o) ? o : null;
        }

        public string Value(string variable)
        {
            string v;
            return variable != null && Values.TryGetValue(variable.Trim(), out v) ? v : "";
        }

        /// <summary>The root and every node below it, depth first; an empty list for no root.</summary>
        public static List<PhBomNode> Flatten(PhBomNode root)
        {
            var list = new List<PhBomNode>();
            if (root != null) Add(root);
            return list;

            void Add(PhBomNode n)
            {
                list.Add(n);
                foreach (var c in n.Children) Add(c);
            }
        }
    }

    /// <summary>Bir kaynağın bir biçimdeki çıktısı.</summary>
    internal sealed class PhOutputInfo
    {
        public PhOutputState State { get; set; }
        public int FileId { get; set; }
        public string Path { get; set; }
        public DateTime? Date { get; set; }
        /// <summary>Found through a reference to the source rather than by its name.</summary>
        public bool Linked { get; set; }
        public int SourceVersion { get; set; }
        public string CheckedOutBy { get; set; }
    }

    /// <summary>Bir kaynağın bir biçimde üretilmesi.</summary>
    internal sealed class PhExportJob
    {
        public PhBomNode Source { get; set; }
        public PhOutputFormat Format { get; set; }
    }

    internal sealed class PhExportResult
    {
        public PhExportJob Job { get; set; }
        public bool Ok { get; set; }
        public string OutputPath { get; set; }
        public string Error { get; set; }
    }
}
