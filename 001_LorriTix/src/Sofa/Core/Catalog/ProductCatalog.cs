/*
 * A fixed catalog of four products, all in the LORRITIX family, reached only through a single
 * shared instance. Each entry pairs a licence code with a display name. The list is built once and
 * never changes afterwards.
 */
using System.Collections.Generic;

namespace Sofa.Core.Catalog
{
    /// <summary>A licensable product: its family, licence code and display name.</summary>
    public sealed class CatalogProduct
    {
        public CatalogProduct(string family, string code, string name)
        {
            Family = family;
            Code = code;
            Name = name;
        }

        public string Family { get; }
        public string Code { get; }
        public string Name { get; }
    }

    /// <summary>The maker's products, by family.</summary>
    public sealed class ProductCatalog
    {
        /// <summary>
        /// Created once when the type is first used.
        /// </summary>
        public static ProductCatalog Instance { get; } = new ProductCatalog();

        /// <summary>
        /// The private constructor keeps Instance the only catalog.
        /// </summary>
        private ProductCatalog() { }

        /// <summary>
        /// Four entries in a fixed order, each with an upper-case code and a mixed-case display
        /// name.
        /// </summary>
        public IReadOnlyList<CatalogProduct> Products { get; } = new[]
        {
            new CatalogProduct("LORRITIX", "PROJECTHUB", "ProjectHub"),
            new CatalogProduct("LORRITIX", "SERIALFORGE", "SerialForge"),
            new CatalogProduct("LORRITIX", "AUTOPUBLISH", "AutoPublish"),
            new CatalogProduct("LORRITIX", "VAULTTOOLS", "VaultTools"),
        };
    }
}
