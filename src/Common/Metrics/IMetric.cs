namespace QuadaRo.MarketData.Common.Metrics
{
    /// <summary>
    /// Marks a class whose properties name StatsD metrics.
    /// </summary>
    public interface IMetric
    {
    }
}
