/*
 * Lets properties be listed per scope, read, set, deleted and saved without the CAD application,
 * and gives fixed ids for export formats.
 */
using System.Collections.Generic;

namespace Sofa.Sw
{
    /// <summary>SolidWorks'e bağımlı olmayan özellik okuma/yazma soyutlaması (test edilebilirlik için).</summary>
    internal interface IPropDocument : System.IDisposable
    {
        string Path { get; }
        bool IsReadOnly { get; }
        List<PropScope> Scopes(bool includeConfigs, bool includeCutLists);
        List<PropValue> Read(PropScope scope);
        /// <summary>
        /// The type is optional; null leaves it to the implementation.
        /// </summary>
        bool Set(PropScope scope, string name, string value, int? type = null);
        bool Delete(PropScope scope, string name);
        /// <summary>
        /// Reports failure through its result, with details in error.
        /// </summary>
        bool Save(out string error);
    }

    internal enum PropScopeKind { File, Config, CutList }

    /// <summary>Çıktı biçimi kimlikleri.</summary>
    internal enum SwExportFormat
    {
        /// <summary>
        /// Explicit values keep each format id the same no matter how the members are ordered.
        /// </summary>
        Pdf = 0, Dxf = 1, Dwg = 2, Step = 3, Iges = 4, ParasolidText = 5,
        ParasolidBinary = 6, Stl = 7, ThreeMf = 8, Pdf3D = 9, EDrawings = 10,
        Jpg = 11, Png = 12, Tif = 13
    }
}
