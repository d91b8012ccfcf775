using DradaVia.OvaGraphApi.Models;

namespace DradaVia.OvaGraph
{
    public delegate void CacheItemUpdatedDelegate(ReadingModel reading);

    /// <summary>
    /// How a reading's date is compared with the date asked for; None matches every date.
    /// </summary>
    public enum CompareOperator
    {
        None,
        Equal,
        NotEqual,
        Greater,
        GreaterEqual,
        Less,
        LessEqual
    }

    public enum SortOperator
    {
        None,
        Ascending,
        Descending
    }
}
