namespace QuadaRo.MarketData.Common.CAL
{
    /// <summary>
    /// Bid and ask quote types; a name is the type code a quote shows.
    /// </summary>
    public enum QuoteType
    {
        /// <summary>
        /// N is zero, so an unset QuoteType value reads as N.
        /// </summary>
        N = 0,
        G = 1,
        K = 2
    }
}
