/*
 * Looks up the full quote for one symbol through a CAL connection and provider, then writes it as
 * two text lines, or as one error line. Main picks the symbol and sends output to the console,
 * while Run does the work and returns the exit code.
 */
using System;
using System.IO;
using QuadaRo.MarketData.Interop;
using QuadaRo.MarketData.Interop.CAL;
using QuadaRo.MarketData.Stubs;

namespace QuadaRo.MarketData.Examples
{
    /// <summary>
    /// Prints the full quote of the symbol given on the command line, read from the CAL server stand-in.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // With no arguments the symbol is "MSFT", and any arguments after the first are
            // ignored.
            return Run(args.Length > 0 ? args[0] : "MSFT", Console.Out);
        }

        public static int Run(string symbol, TextWriter output)
        {
            // The data file is resolved against the application's base directory, not the working
            // directory.
            var server = new CalServerStandIn(Path.Combine(AppContext.BaseDirectory, "CalServer.data"));
            // The nested usings dispose the provider before the connection, in reverse order of
            // creation.
            using (var connection = new CALConnection(server))
            using (var provider = new CALMarketDataProvider(connection))
            {
                // Only the first entry of the returned collection is read.
                var quote = provider.GetFullQuote(symbol)[0];
                if (quote.Error != null)
                {
                    output.WriteLine("{0}: {1}", quote.Symbol, quote.Error);
                    // A quote that carries an error gives exit code 1, and a successful print
                    // gives 0.
                    return 1;
                }
                output.WriteLine("{0} {1} ({2}, {3})", quote.Symbol, quote.Description, quote.Exchange, quote.AssetType);
                // NetChangePct is printed with two decimals, so 1.234 appears as 1.23.
                output.WriteLine("Last {0} {1}  Change {2} ({3:0.00}%)  Bid {4} x {5}  Ask {6} x {7}  Volume {8}",
                    quote.Last, quote.Currency, quote.NetChange, quote.NetChangePct, quote.Bid, quote.BidSize, quote.Ask, quote.AskSize, quote.Volume);
                return 0;
            }
        }
    }
}
