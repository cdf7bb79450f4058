/*
 * Runs queries over an ICalConnection's transaction streams and turns the returned blocks into
 * symbol lists, symbol descriptors, scan results and hot-list quotes. Each query method builds a
 * query string, starts a transaction, applies block error handling and a first-block timeout, then
 * maps table rows by looking up column positions from the first row. List and symbol lookups
 * return lazily enumerated sequences, scans are gathered eagerly, and hot lists stay push-based. A
 * scan takes two transactions: records come from the first, and its final block triggers a second
 * query for identifier names, which ExecuteScan waits for before pairing names with values.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reactive;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Threading;

using QuadaRo.MarketData.Common;
using QuadaRo.MarketData.Common.Interfaces;
using QuadaRo.MarketData.Interop.CAL;
using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types;
using QuadaRo.MarketData.Interop.CAL.Extensions;
using QuadaRo.MarketData.Interop.CAL.Scanner;
using QuadaRo.MarketData.Interop.CALSymbolListProviderExtensions;

using log4net;

namespace QuadaRo.MarketData.Interop
{
	public class CALSymbolListProvider : ISymbolListProvider, ISymbolScanner
	{
		/// <summary>
		/// Builds a CALConnection from the credentials, with false as its third argument, and
		/// delegates to the connection-based constructor.
		/// </summary>
		public CALSymbolListProvider( string username, string password, int? timeoutSeconds = null ) 
			: this(new CALConnection(username, password, false), timeoutSeconds)
		{
			
		}

		public CALSymbolListProvider( ICalConnection connection, int? timeoutSeconds = null )
		{
			Connection = connection;

			// A null timeout means 30 seconds; the value limits the wait for a first block in
			// every query and the wait for identifier names in ExecuteScan.
			defaultTimeout = TimeSpan.FromSeconds( timeoutSeconds ?? 30 );
		}

		private ICalConnection Connection { get; set; }

		#region ISymbolListProvider Members

		public IQueryable<SymbolList> GetAllSymbolLists()
		{
			// Uses the global list type with US English culture and US region.
			return GetAllSymbolLists( SymbolListType.Global, new CultureInfo("en-US"), new RegionInfo("US"));
		}

		public IQueryable<SymbolList> GetAllSymbolLists( SymbolListType listType, CultureInfo culture, RegionInfo region )
		{
			string query = SymbolListQuery.ByType(listType, culture, region);
			
			// Take(1) ends the sequence after the first block, so only that block's lists are
			// read.
			var observable = Connection.StartTransaction(query)
				.HandleBlockErrors(true)
				.TimeoutFirst(defaultTimeout)
				.Take(1);

			// ToEnumerable subscribes when the queryable is enumerated, and enumeration waits for
			// the blocks.
			var symbolLists = observable.SelectMany( block => block.GetSymbolLists() )
				.ToEnumerable()
				.AsQueryable();

			return symbolLists;
		}


		public IQueryable<SymbolDescriptor> GetSymbols( string listId )
		{
			return GetSymbols(listId, null);
		}


		public IQueryable<SymbolDescriptor> GetSymbols( string listId, CultureInfo culture )
		{
			string query = SymbolQuery.AdviseByListId(listId, SymbolListType.Global, culture);

			// TakeWhile keeps pending blocks and blocks with status 0, so a finished block with
			// any other status ends the sequence unmapped; CompleteAfter is given the status-0
			// test, so such a block marks the end of the listing.
			var observable = Connection.StartTransaction(query)
				.HandleBlockErrors(true)
				.TimeoutFirst(defaultTimeout)
				.TakeWhile( 
					block => 
						block.Pending() ||
						block.Status == 0 )
				.CompleteAfter( block => block.Status == 0 );

			var symbolsEnum = observable.
				SelectMany( block => GetSymbolDescriptorsFromBlock(block) ).ToEnumerable();

			return symbolsEnum.AsQueryable();
		}


		public IQueryable<SymbolScanResult> ScanSymbols(ScanDefinition scanDefinition)
		{
			// ExecuteScan returns only once records and identifier names are in; each record's
			// fields are then keyed by name.
			var scanData = ExecuteScan(scanDefinition);

			IEnumerable<SymbolScanResult> results =
				from scan in scanData.Records
				select new SymbolScanResult
				{
					Symbol = scan.Symbol,
					Fields = CreateDictionaryFromIdentifiers(scanData.Identifiers, scan)
				};

			return results.AsQueryable();
		}


		public IQueryable<SymbolScanExtendedResult> Scan(ScanDefinition scanDefinition)
		{
			var scanData = ExecuteScan(scanDefinition);

			IEnumerable<SymbolScanExtendedResult> results =
				from scan in scanData.Records
				select new SymbolScanExtendedResult
				{
					Symbol = scan.Symbol,
					Fields = CreateExtendedDictionaryFromIdentifiers(scanData.Identifiers, scan)
				};

			return results.AsQueryable();
		}
		
		public IObservable<IList<FullQuote>> GetHotList(string listId, HotlistFilterDefinition filterDefinition)
		{
			// The transaction starts once per subscription, and returning the inner subscription
			// lets disposal of the outer one cancel it.
			return Observable.Create<IList<FullQuote>>(o =>
			{
				var query = FullQuoteQuery.BuildHotListQuery(listId
				                             , filterDefinition.Take
				                             , filterDefinition.Culture
				                             , filterDefinition.Filter);

				var blocks = Connection.StartTransaction(query).TimeoutFirst(defaultTimeout);
					     
				return blocks.HandleBlockErrors(false)
					.Subscribe(
						block => 
						{
							// An offline notification is turned into a CALBlockException carrying
							// the query and block, ending the stream.
							if( block.HasOfflineNotification() )
							{
								o.OnError(new CALBlockException(block.ErrorMsg(), (TransactionStatus)block.Status, block.ExtendedStatus) { Query = query, Block = block } );
								return;
							}

							try
							{
								if (!block.IsEmpty())
								{
									// Only the first table is mapped; AsOrdered keeps the quotes
									// in row order although rows are converted in parallel.
									var quotes = block.TableList[0].RowList
										.AsParallel().AsOrdered()
										.Select(row =>
															 		new FullQuote().ApplyRowToQuote(row))
										.ToList();

									// An empty block still produces an empty list, so subscribers
									// get an update for every block.
									o.OnNext(quotes);
								}
									
								else
									o.OnNext(new List<FullQuote>());
							}
							catch( Exception ex )
							{
								// A row that fails to convert ends the stream with an error
								// instead of throwing inside the callback.
								o.OnError(ex);
							}
						},
						o.OnError,
						o.OnCompleted
						);

			});
		}


		public IObservable<IList<FullQuote>> GetHotList(string listId, int count = 25, CultureInfo culture = null)
		{
			// The filter is left unset; only the count and culture are passed on.
			return GetHotList( listId, new HotlistFilterDefinition
			                           {
			                           	Take = count,
			                           	Culture = culture
			                           });
		}

		#endregion

		#region ISymbolScanner Members

		private static readonly ILog logger = LogManager.GetLogger(typeof(CALSymbolListProvider));

		private IEnumerable<SymbolDescriptor> GetSymbolDescriptorsFromBlock(Block block)
		{
			// Error or empty blocks, such as pending blocks while GetSymbols streams, produce no
			// descriptors.
			if( block.HasError() || block.IsEmpty() )
				return new SymbolDescriptor[0];
			
			// Column positions read from the first row are used for every row of the table.
			Dictionary<CALField, int> cellIndexes = block.TableList[0].RowList[0].BuildCellIndexLookupDictionary();

			int nameIndex = cellIndexes[CALField.SymbolName];
			// Description falls back to DescriptionEx; if a required column is missing, the
			// dictionary indexer throws KeyNotFoundException.
			int descIndex = cellIndexes.ContainsKey(CALField.Description) ? 
				cellIndexes[CALField.Description] : cellIndexes[CALField.DescriptionEx];
			int exchIndex = cellIndexes[CALField.ExchangeListed];

			var symbols = block.TableList[0].RowList.Select(x =>
				new SymbolDescriptor
				{
					Name = (string)x.CellList[nameIndex].Value(),
					Description = (string)x.CellList[descIndex].Value(),
					Exchange = (string)x.CellList[exchIndex].Value()
				});

			return symbols;
		}

		private ScanResults ExecuteScan( ScanDefinition scanDefinition )
		{
			ScanResults results = new ScanResults();
			// Identifier replies arrive in subscription callbacks, so names are gathered in a
			// ConcurrentDictionary.
			var identifiers = new ConcurrentDictionary<uint, string>();

			var observable = Connection.StartTransaction(ScanQuery.CqlScanQuery(scanDefinition))
				.TimeoutFirst(defaultTimeout);

			// Signalled when the last outstanding identifier request finishes, when an identifier
			// request fails or completes, or when a block has no data.
			var done = new ManualResetEventSlim(false);
			int pendingIdentifierRequests = 0;
			Exception identifierError = null;
			
			results.Records = observable
				.HandleScanLimitErrors()
				.HandleBlockErrors(true)
				.IgnoreWarningBlocks()
				.CompleteAfter(block =>
					{
						if (!block.Pending())
						{
							// Each non-pending block starts one identifier query keyed by its
							// transaction id; the counter tracks how many are outstanding.
							Interlocked.Increment(ref pendingIdentifierRequests);

							var identifierObservable = Connection.StartTransaction(ScanQuery.CqlScanIdentifiers(block.TransactionId))
								.Take(1);

							identifierObservable.Subscribe(
								b =>
								{
									try
									{
										if (!b.HasError() && !b.IsEmpty())
										{
											foreach (var id in GetScanIdentifiersFromBlock(b))
											{
												// GetOrAdd keeps the first name seen for an
												// identifier.
												identifiers.GetOrAdd(id.Identifier, arg => id.FormatName());
											}
										}
									}
									finally
									{
										// Decrementing in finally releases the waiter even if
										// mapping throws; with one request, 1 drops to 0 and sets
										// the event.
										if( Interlocked.Decrement(ref pendingIdentifierRequests) <= 0 )
											done.Set();
									}
								},
								exception =>
									{
										// The error is stored and rethrown on the calling thread
										// after the wait.
										identifierError = exception;
										done.Set();
									},
								done.Set);
						}

						if( block.HasNoData() )
							done.Set();

						// Returning true at the first non-pending block ends the record stream
						// there.
						return !block.Pending();
					})
				.ToEnumerable()
				.SelectMany(block => GetScanRecordsFromBlock(block), (block, quote) => quote)
				.ToList();

			// Waits up to defaultTimeout more for the identifier names before failing.
			if (!done.Wait(defaultTimeout))
				throw new TimeoutException("Timed out while waiting for records in ExecuteScan()");
			if (identifierError != null)
				throw identifierError;

			// Copies the names into a plain dictionary for the results.
			results.Identifiers = new Dictionary<uint, string>(identifiers);

			return results;
		}

		private IEnumerable<ScanRecords> GetScanRecordsFromBlock(Block block)
		{
			if (block.HasError() || block.HasNoData() || block.IsEmpty())
				return Enumerable.Empty<ScanRecords>();

			Dictionary<CALField, int> cellIndexes = block.TableList[0].RowList[0].BuildCellIndexLookupDictionary();

			int nameIndex = cellIndexes[CALField.SymbolName];
			int scanIndex = cellIndexes[CALField.ScanningRecord];

			var symbols = block.TableList[0].RowList.Select(row =>
				new ScanRecords(row.CellList.GetBytesValue(scanIndex))
				{
					Symbol = row.CellList.GetStringValue(nameIndex)
				}
			);

			return symbols;
		}

		private IEnumerable<ScanIdentifier> GetScanIdentifiersFromBlock(Block block)
		{
			// Has no error or empty check of its own; the only caller tests both before calling.
			Dictionary<CALField, int> cellIndexes = block.TableList[0].RowList[0].BuildCellIndexLookupDictionary();

			int idIndex = cellIndexes[CALField.ScanningIdentifier];
			int nameIndex = cellIndexes[CALField.ScanningIdentifierName];

			var symbols = block.TableList[0].RowList.Select(row =>
				new ScanIdentifier
				{
					Identifier = (uint)row.CellList.GetIntValue(idIndex),
					Name = AdjustFundamentalName(row.CellList.GetStringValue(nameIndex))
				}
				);

			return symbols;
		}

		private Dictionary<string, object> CreateDictionaryFromIdentifiers(Dictionary<uint, string> identifiers, IEnumerable<ScanRecord> records)
		{
			Dictionary<string, object> results = new Dictionary<string, object>();

			if (identifiers != null)
			{
				foreach (ScanRecord record in records)
				{
					string name;
					object dummy;
					//skip data that doesn't ahve connected name, also only add one instance
					if (record != null && record.data != null && identifiers.TryGetValue(record.identifier, out name))
					{
						if (results.TryGetValue(name, out dummy) == false)
						{
							// Keeps the first value per name and stores only data.Value, unlike
							// the extended variant.
							results.Add(name, record.data.Value);
						}
					}
				}
			}

			return results;
		}

		private Dictionary<string, FundamentalRecord> CreateExtendedDictionaryFromIdentifiers(Dictionary<uint, string> identifiers, IEnumerable<ScanRecord> records)
		{
			Dictionary<string, FundamentalRecord> results = new Dictionary<string, FundamentalRecord>();

			if (identifiers != null)
			{
				foreach (ScanRecord record in records)
				{
					string name;
					FundamentalRecord dummy;
					//skip data that doesn't ahve connected name, also only add one instance
					if (record != null && record.data != null && identifiers.TryGetValue(record.identifier, out name))
					{
						if (results.TryGetValue(name, out dummy) == false)
						{
							results.Add(name, record.data);
						}
					}
				}
			}

			return results;
		}

		private string AdjustFundamentalName( string identifier )
		{
			try
			{
				RegionInfo jpRegion = new RegionInfo("JP");

				// Strips a JP prefix before each colon, case-insensitively: "JP:US:Sales" becomes
				// "US:Sales", then the loop stops because "US" does not contain JP.
				while (identifier.Contains(':'))
				{
					int delimiterIndex = identifier.IndexOf(':');
					// The search is limited to the text before the first colon.
					int regionIndex = identifier.IndexOf(jpRegion.TwoLetterISORegionName, 0, delimiterIndex, StringComparison.OrdinalIgnoreCase);

					if (regionIndex == -1)
						break;

					identifier = identifier.Remove(regionIndex, delimiterIndex - regionIndex + 1);
				}

				return identifier;
			}
			catch (Exception e)
			{
				// Any exception, such as a null identifier failing Contains, is logged and yields
				// an empty name.
				logger.Error("Error in AdjustFundamentalName()", e);
				return string.Empty;
			}
		}

		#endregion

		#region Private Members


		/// <summary>
		/// Set once in the constructor and shared by every query.
		/// </summary>
		TimeSpan defaultTimeout;

		#endregion
	}
}
