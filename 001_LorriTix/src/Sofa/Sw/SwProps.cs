namespace Sofa.Sw
{
    /// <summary>Özelliklerin bulunduğu yer: dosya, bir yapılandırma ya da bir kesim listesi.</summary>
    internal sealed class PropScope
    {
    }

    /// <summary>Bir özellik: adı, değeri, ifadesi ve türü.</summary>
    internal sealed class PropValue
    {
    }
}
