/*
 * Looks symbols up over a CAL connection. Each call builds a SymbolQuery, starts a transaction and
 * turns the returned blocks into Symbol or SymbolDyn objects, one per row of a block's first
 * table. The lookup methods yield results as the caller enumerates. GetSymbol instead takes a
 * single block and throws CALBlockException if that block has an error or is empty.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Interfaces;
using QuadaRo.MarketData.Interop.CAL;
using QuadaRo.MarketData.Interop.CAL.Extensions;

namespace QuadaRo.MarketData.Interop
{
	public class CALSymbolDataProvider : ISymbolDataProvider
	{
		/// <summary>
		/// Matches two letters and a colon at the very start, such as the "us:" in "us:ibm".
		/// </summary>
		protected static readonly Regex regionPrefixMatcher = new Regex(@"^([a-zA-Z]{2}):");
		private TimeSpan defaultTimeout;

		public CALSymbolDataProvider(string username, string password, int? timeoutSeconds = null)
			: this(new CALConnection(username, password, false), timeoutSeconds)
		{
		}

		public CALSymbolDataProvider(ICalConnection connection, int? timeoutSeconds = null)
		{
			Connection = connection;
			// Null means 30 seconds; this is the TimeoutFirst limit for every transaction.
			defaultTimeout = TimeSpan.FromSeconds(timeoutSeconds ?? 30);
		}

		private ICalConnection Connection { get; set; }

		public IEnumerable<Symbol> SymbolLookup(String searchString, SymbolLookupCriteria criteria, CultureInfo culture, RegionInfo region)
		{
			var tweakedSearchString = NormalizeRegionPrefix(searchString);

			var query = SymbolQuery.CQLQuery(tweakedSearchString, criteria, culture, region);
			var blockStream = Connection.StartTransaction(query)
				.TimeoutFirst(defaultTimeout);
			// TakeWhile passes blocks that are pending or have status 0, and ends the sequence at
			// the first other block, which is dropped; CompleteAfter gets the status-0 test.
			var blocks = blockStream
				.HandleBlockErrors(true)
				.TakeWhile(b => b.Pending() || b.Status == 0u)
				.CompleteAfter(b => b.Status == 0u)
				.ToEnumerable();

			var results = blocks.SelectMany(
				(block) => GetSymbolsFromBlock<Symbol>(block),
				(block, symbol) => symbol);
			return results;
		}

		public IEnumerable<SymbolDyn> SymbolLookupDyn(string searchString, SymbolLookupCriteria criteria, CultureInfo culture, RegionInfo region)
		{
			var tweakedSearchString = NormalizeRegionPrefix(searchString);

			var query = SymbolQuery.CQLQuery(tweakedSearchString, criteria, culture, region);
			var blockStream = Connection.StartTransaction(query)
				.TimeoutFirst(defaultTimeout);
			var blocks = blockStream
				.HandleBlockErrors(true)
				.TakeWhile(b => b.Pending() || b.Status == 0u)
				.CompleteAfter(b => b.Status == 0u)
				.ToEnumerable();

			var results = blocks.SelectMany(
				(block) => GetSymbolsFromBlock<SymbolDyn>(block),
				(block, symbol) => symbol);
			return results;
		}
		/// <summary>
		/// Uppercases only a leading region prefix, so "us:ibm" becomes "US:ibm"; a string
		/// containing lowercase "-ts" is uppercased whole, so "7203-ts" becomes "7203-TS".
		/// </summary>
		private string NormalizeRegionPrefix(string searchString)
		{
			var tweakedSearchString = regionPrefixMatcher.Replace(searchString, (m) => m.ToString().ToUpper());
			if (tweakedSearchString.Contains("-ts"))
				tweakedSearchString = tweakedSearchString.ToUpper();
			return tweakedSearchString;
		}

		///<summary>
		/// Retrieves a symbol's data
		///</summary>
		///<param name="symbol">Symbol to retrieve data for</param>
		///<returns>
		///A symbol object if successful, an empty one if no symbol is given, otherwise an exception is thrown
		///</returns>
		public Symbol GetSymbol(string symbol)
		{
			var smb = new Symbol();
			if (!string.IsNullOrWhiteSpace(symbol))
				smb = GetSingleSymbol(symbol.Trim());
			return smb;
		}

		private Symbol GetSingleSymbol(string symbol)
		{
			var query = SymbolQuery.AdviseByCategory(symbol);
			// First waits for one block and ignores any later ones; only that block is checked and
			// converted.
			var block = Connection.StartTransaction(query)
				.HandleBlockErrors(true)
				.TimeoutFirst(defaultTimeout)
				.First();

			if (block.HasError() || block.IsEmpty())
			{
				Connection.DebugFormat(string.Format("Unable to retrieve SYMBOL_DATA for '{0}' - error '{1}'", symbol, block.ErrorMsg()));
				throw new CALBlockException(block.ErrorMsg(), (TransactionStatus)block.Status, block.ExtendedStatus);
			}

			return GetSymbolsFromBlock<Symbol>(block).First();
		}

		/// <summary>
		/// Reads only the first table. Rows are converted in parallel, each into its own new T, and
		/// AsOrdered keeps the results in row order.
		/// </summary>
		private IEnumerable<T> GetSymbolsFromBlock<T>(CAL.DataGroup.Types.Block block)
			where T: BaseSymbol, new()
		{
			var results = from row in block.TableList[0].RowList.AsParallel().AsOrdered()
								select new T().ApplyRowToSymbol<T>(row);
			return results.AsEnumerable();
		}
	}
}
