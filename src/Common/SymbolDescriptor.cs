/*
 * Carries just a symbol's name, description and exchange as plain strings, with no CAL mapping.
 */
namespace QuadaRo.MarketData.Common
{
	public class SymbolDescriptor
    {
        #region Properties
        public string Name { get; set; }
        public string Description { get; set; }
        public string Exchange { get; set; }
        #endregion
    }
}
