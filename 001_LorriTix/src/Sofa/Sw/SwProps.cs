namespace Sofa.Sw
{
    /// <summary>Özelliklerin bulunduğu yer: dosya, bir yapılandırma ya da bir kesim listesi.</summary>
    internal sealed class PropScope
    {
        public PropScopeKind Kind { get; set; }
        /// <summary>The configuration or cut-list name; empty for the file.</summary>
        public string Name { get; set; }
    }

    /// <summary>Bir özellik: adı, değeri (çözülmüş), ifadesi ve türü.</summary>
    internal sealed class PropValue
    {
        public string Name { get; set; }
        public string Value { get; set; }
        public string Expression { get; set; }
        public int Type { get; set; }
    }
}
