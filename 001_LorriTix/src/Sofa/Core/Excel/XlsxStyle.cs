namespace Sofa.Core.Excel
{
    /// <summary>Cell style of a row. Dates get their date format whatever the row style is.</summary>
    public enum XlsxStyle
    {
        Normal,
    }
}
