/*
 * Pairs a numeric ECN code with its display name.
 */
namespace QuadaRo.MarketData.Common
{
    public class ECNBook 
    {
        public int ECNCode { get; set; }
        public string Name { get; set; } 
    }
}
