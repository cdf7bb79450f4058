using System.Linq;

namespace QuadaRo.MarketData.Common.Interfaces
{
    public static class SymbolListProviderExtensions
    {

        //  Gets the symbols for a specific SymbolList, overloading the base interface method.
        public static IQueryable<SymbolDescriptor> GetSymbols(this ISymbolListProvider context, SymbolList list, System.Globalization.CultureInfo culture)
        {
            // Only list.ID is passed on. A null list throws NullReferenceException here, before
            // the provider is reached.
            return context.GetSymbols(list.ID, culture);
        }

        //  Gets the symbols for a specific SymbolList, overloading the base interface 
        public static IQueryable<SymbolDescriptor> GetSymbols(this ISymbolListProvider context, SymbolList list)
        {
            // Same as above, but calls the provider's overload that takes no culture.
            return context.GetSymbols(list.ID);
        }
    }
}
