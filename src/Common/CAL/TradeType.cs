namespace QuadaRo.MarketData.Common.CAL
{
    /// <summary>
    /// Trade types; a name is the type code a quote shows.
    /// </summary>
    public enum TradeType
    {
        /// <summary>
        /// N is zero, so an unset TradeType value reads as N.
        /// </summary>
        N = 0,
        T = 1,
        V = 2
    }
}
