/*
 * Names the supported output formats and answers format questions for the publishing code: which
 * document kinds a format can be produced from, which file extension it writes, and whether it can
 * produce output per sheet or per configuration. Every check upper-cases the format name first, so
 * stored names match regardless of case, and unknown names fall to a safe default. ApFields and
 * ApOps hold the condition field and operator names that ApConditions switches on. Each class's
 * All array gives the order used for selection lists.
 */
namespace LorriTix.Modules.AutoPublish
{
    /// <summary>
    /// Çıkış biçimi adları. Ayarlarda düz metin olarak saklandıkları için enum yerine
    /// dize sabitleri kullanılır.
    /// </summary>
    public static class ApFormats
    {
        /// <summary>
        /// The values must stay upper-case, because Supports, Extension and the SupportsX methods
        /// compare them against the upper-cased input.
        /// </summary>
        public const string Pdf = "PDF";
        public const string Dxf = "DXF";
        public const string Dwg = "DWG";
        public const string Step = "STEP";
        public const string Iges = "IGES";
        public const string Parasolid = "PARASOLID";
        public const string Stl = "STL";
        public const string EDrawings = "EDRAWINGS";
        /// <summary>
        /// Flat formats share the ".dxf" and ".dwg" extensions with Dxf and Dwg but are limited to
        /// parts in Supports.
        /// </summary>
        public const string FlatDxf = "FLATDXF";
        public const string FlatDwg = "FLATDWG";

        /// <summary>
        /// Biçim bu belge türünden üretilebilir mi?
        /// </summary>
        public static bool Supports(string format, ApDocKind kind)
        {
            // Null becomes "", which falls through to default and returns false.
            switch ((format ?? "").ToUpperInvariant())
            {
                case Pdf:
                case Dxf:
                case Dwg:
                    return kind == ApDocKind.Drawing;
                case Stl:
                case Step:
                case Iges:
                case Parasolid:
                    return kind == ApDocKind.Part || kind == ApDocKind.Assembly;
                case EDrawings:
                    // EDrawings is the only format that accepts every one of the three kinds.
                    return kind == ApDocKind.Part || kind == ApDocKind.Assembly || kind == ApDocKind.Drawing;
                case FlatDxf:
                case FlatDwg:
                    return kind == ApDocKind.Part;
                default:
                    return false;
            }
        }

        /// <summary>Çıkış dosyasının uzantısı.</summary>
        public static string Extension(string format, ApDocKind kind, ApOutput output = null)
        {
            // This switch does not check Supports, so a format is given an extension even for a
            // kind it cannot be produced from.
            switch ((format ?? "").ToUpperInvariant())
            {
                case Pdf:        return ".pdf";
                case Dxf:        return ".dxf";
                case Dwg:        return ".dwg";
                case Step:       return ".step";
                case Iges:       return ".igs";
                case Parasolid:  return ".x_t";
                case Stl:        return ".stl";
                // Example: Drawing gives ".edrw", Assembly gives ".easm", and Part or any other
                // kind gives ".eprt".
                case EDrawings:  return kind == ApDocKind.Drawing ? ".edrw"
                                      : kind == ApDocKind.Assembly ? ".easm" : ".eprt";
                case FlatDxf:    return ".dxf";
                case FlatDwg:    return ".dwg";
                // Unrecognised formats still get a non-empty extension, ".out".
                default:         return ".out";
            }
        }

        /// <summary>Sayfa başına ayrı çıkış üretebilen biçimler (çizim biçimleri).</summary>
        public static bool SupportsPerSheet(string format)
        {
            // These are the same three drawing formats that Supports allows only for drawings.
            switch ((format ?? "").ToUpperInvariant())
            {
                case Pdf:
                case Dxf:
                case Dwg:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Konfigürasyon başına çıkış üretebilen biçimler.</summary>
        public static bool SupportsConfigs(string format)
        {
            // EDrawings appears here as well; Pdf, Dxf and Dwg do not, so drawing formats are
            // never split per configuration.
            switch ((format ?? "").ToUpperInvariant())
            {
                case Step:
                case Iges:
                case Parasolid:
                case Stl:
                case FlatDxf:
                case FlatDwg:
                case EDrawings:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Tüm biçimler, seçim listesindeki sırayla.</summary>
        public static readonly string[] All = new[]
        {
            Pdf, Dxf, Dwg, Step, Iges, Parasolid, Stl, EDrawings, FlatDxf, FlatDwg,
        };
    }

    /// <summary>
    /// Koşul alanı adları (bkz. <see cref="ApConditions.FieldValue"/>).
    /// </summary>
    public static class ApFields
    {
        /// <summary>
        /// FieldValue lower-cases the field and switches on these names, so changing a value
        /// without updating its case label there makes that condition always compare against "".
        /// </summary>
        public const string Extension = "Extension";
        public const string FileName = "FileName";
        public const string FolderPath = "FolderPath";
        public const string Variable = "Variable";
        public const string Configuration = "Configuration";
        public const string State = "State";
        public const string Revision = "Revision";

        /// <summary>
        /// The order here is the order shown when choosing a condition field.
        /// </summary>
        public static readonly string[] All = new[]
        {
            Extension, FileName, FolderPath, Variable, Configuration, State, Revision,
        };
    }

    /// <summary>
    /// Koşul operatörleri (bkz. <see cref="ApConditions.Compare"/>).
    /// </summary>
    public static class ApOps
    {
        /// <summary>
        /// The default operator for new conditions and for a null Op in Compare.
        /// </summary>
        public const string Equals_ = "Equals";
        public const string NotEquals = "NotEquals";
        public const string Contains = "Contains";
        public const string NotContains = "NotContains";
        public const string StartsWith = "StartsWith";
        public const string EndsWith = "EndsWith";
        public const string Like = "Like";
        public const string Regex = "Regex";
        public const string NotRegex = "NotRegex";
        public const string Empty = "Empty";
        public const string NotEmpty = "NotEmpty";
        public const string In = "In";
        public const string NotIn = "NotIn";

        /// <summary>
        /// Each value must match one of Compare's lower-case case labels once lower-cased;
        /// otherwise the operator never matches.
        /// </summary>
        public static readonly string[] All = new[]
        {
            Equals_, NotEquals, Contains, NotContains, StartsWith, EndsWith,
            Like, Regex, NotRegex, Empty, NotEmpty, In, NotIn,
        };
    }
}
