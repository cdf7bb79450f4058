/*
 * Wraps an interop market-data connection and turns its raw byte chunks into routed protobuf
 * blocks. Each chunk is counted, timestamped and parsed into DataGroup blocks, and the blocks are
 * pushed into one shared subject. A second subscription on that subject looks up each block's
 * transaction id in a concurrent table and forwards the block to the observer of that transaction.
 * A transaction registers itself in the table, and starts on the interop side, only when its block
 * stream is subscribed; disposing the subscription stops it and removes it. Connection status and
 * the metrics snapshot are built from the same transaction mechanism and the same table.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reactive;
using System.Reactive.Concurrency;
using System.Reactive.Disposables;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Threading;
using static QuadaRo.MarketData.Interop.CAL.DataGroup.Types;
using Google.Protobuf;
using log4net;
using QuadaRo.MarketData.Common.Metrics;
using QuadaRo.MarketData.Interop;
using QuadaRo.MarketData.Interop.CAL.Extensions;

namespace QuadaRo.MarketData.Interop.CAL
{
    /// <summary>
    /// Owns the parsing and routing pipeline. The constructor wires the streams but does not
    /// connect; callers use Connect or SilentConnect for that.
    /// </summary>
    public class CALConnection : IDisposable, ICalConnection
    {
        /// <summary>
        /// Creation time in UTC, read by the metrics Lifetime property.
        /// </summary>
        private readonly DateTime _createTimestampUTC = DateTime.UtcNow;
        private readonly CALConnectionMetrics _metrics;
        private readonly bool _enablePerformanceCounters;
        private readonly Subject<string> _debugMessages = new Subject<string>();
        /// <summary>
        /// Single hot subject fed by the parsing pipeline. It multicasts every block to the routing
        /// subscription and to any BlockStream consumers, carrying the arrival timestamp of the
        /// chunk the block came from.
        /// </summary>
        private readonly Subject<BlockWithTiming> _blockStream = new Subject<BlockWithTiming>();
        /// <summary>
        /// Built once in the constructor and shared by all Status subscribers.
        /// </summary>
        private readonly IObservable<ConnectionStatus> _status;
        /// <summary>
        /// Transaction id to transaction. An entry is added when a transaction's stream is
        /// subscribed and removed when that subscription is disposed. The routing step reads it for
        /// every incoming block.
        /// </summary>
        private readonly ConcurrentDictionary<uint, CALTransaction> _transactionTable = new ConcurrentDictionary<uint, CALTransaction>();


        /// <summary>
        /// Created lazily by the PerfCounters getter, and only when performance counters are
        /// enabled.
        /// </summary>
        private CALPerfCounters _perfCounters;
        /// <summary>
        /// Holds the perf-counter subscriptions so that Dispose can release them.
        /// </summary>
        private IDisposable _streamingCounters;
        /// <summary>
        /// Set to null by Dispose. Transaction start and stop code reads it through the connection.
        /// </summary>
        protected ICALConnectionInterop InteropConnection;

        /// <summary>
        /// Convenience overload that builds the interop connection from credentials.
        /// </summary>
        public CALConnection(string username, string password, bool enablePerformanceCounters = false)
            : this(new CALConnectionInterop(username, password), enablePerformanceCounters)
        {
        }

        public CALConnection(ICALConnectionInterop internalConnection, bool enablePerformanceCounters = false)
        {
            // Must be assigned first, because DebugFormat writes to Logger and is called on the
            // next line.
            Logger = LogManager.GetLogger(GetType());
            DebugFormat(
                "****************** CREATING NEW CAL CONNECTION **************************");


            // Created before the subscriptions below, because their callbacks increment it.
            _metrics = new CALConnectionMetrics(this);
            _enablePerformanceCounters = enablePerformanceCounters;

            InteropConnection = internalConnection;

            // SelectMany resolves to the Timestamped overload of GetBlocks, so every block parsed
            // from one chunk shares that chunk's arrival timestamp. A chunk that fails to parse
            // yields no blocks instead of ending the stream.
            InteropConnection.ByteStream.Do(bytes =>
                {
                    _metrics.IncrementTotalBytesReceived(bytes.Length);
                    _metrics.IncrementMessagesReceived();
                })
                .Timestamp()
                .SelectMany(GetBlocks)
                .Subscribe(_blockStream);

            // Routes each block on the thread that delivered its bytes. A block whose transaction
            // id is not in the table, for example one arriving after that transaction was
            // disposed, is only logged.
            _blockStream.Do(bwt =>
                {
                    _metrics.IncrementTotalBlocksReceived();
                    CALTransaction transaction;
                    if (_transactionTable.TryGetValue(bwt.Block.TransactionId, out transaction))
                    {
                        transaction.Observer.OnNext(bwt);
                    }
                    else
                    {
                        DebugFormat("Unable to find Transaction Id:{0} in _transactionTable.",
                                    bwt.Block.TransactionId);
                    }
                })
                .Subscribe();

            // Reading PerfCounters here creates the counters. ByteStream is a separate
            // subscription to the interop stream, not the counted pipeline above.
            if (EnablePerformanceCounters && PerfCounters != null)
            {
                _streamingCounters = new CompositeDisposable(
                    ByteStream.Subscribe(bytes => _perfCounters.AverageBytesReceived.IncrementBy(bytes.Length)),
                    BlockStream.Subscribe(block => _perfCounters.TotalBlocksReceivedCounter.Increment()));
            }

            // Built last, once the routing subscription exists to carry its blocks.
            _status = CreateConnectionStatusStream();
        }

        /// <summary>
        /// The Create body runs when the first subscriber arrives. It opens an advise transaction
        /// and maps each block to a status. A block with no table, no row or no cell gives Unknown.
        /// Otherwise the first cell of the first row of the first table is converted to
        /// ConnectionStatus.
        /// </summary>
        private IObservable<ConnectionStatus> CreateConnectionStatusStream()
        {
            return Observable.Create<ConnectionStatus>(o =>
                {
                    var transaction = new CALTransaction(this,
                                                         ConnectionStatusQuery.BuildAdviseQuery());

                    IObservable<Block> blocks = transaction.BlockStream.HandleBlockErrors(true).IgnoreWarningBlocks();

                    return blocks.Subscribe(block =>
                        {
                            try
                            {
                                if (block.IsEmpty() ||
                                    block.TableCount == 0 ||
                                    block.TableList[0].RowCount == 0 ||
                                    block.TableList[0].RowList[0].CellCount == 0)
                                {
                                    o.OnNext(ConnectionStatus.Unknown);
                                }
                                else
                                {
                                    Block.Types.Table.Types.Row.Types.Cell cell =
                                        block.TableList[0].RowList[0].CellList[0];
                                    var status = (ConnectionStatus)cell.Value(typeof(ConnectionStatus));
                                    o.OnNext(status);
                                }
                            }
                            catch (Exception e)
                            {
                                // A conversion failure ends the shared status stream for every
                                // current subscriber.
                                o.OnError(e);
                            }
                        }, o.OnError, o.OnCompleted);
                }).Publish().RefCount();
        }


        public IObservable<ConnectionStatus> Status
        {
            get { return _status; }
        }

        /// <summary>
        /// Raw bytes straight from the interop connection, before any counting or parsing.
        /// </summary>
        public IObservable<byte[]> ByteStream
        {
            get { return InteropConnection.ByteStream; }
        }

        /// <summary>
        /// Blocks of every transaction, with the timing wrapper removed.
        /// </summary>
        public IObservable<Block> BlockStream
        {
            get { return _blockStream.Select(t => t.Block); }
        }

        public IObservable<string> DebugMessages
        {
            get { return _debugMessages.AsObservable(); }
        }

        ///<summary>
        /// Exposes metrics on the CAL Connection object
        ///</summary>
        ///<value>ICALConnectionMetrics object, containing counters and other metrics around CAL</value>
        public ICALConnectionMetrics Metrics
        {
            get { return _metrics; }
        }

        #region Public Methods

        /// <summary>
        /// Returns a cold stream: nothing reaches the interop layer until it is subscribed. Each
        /// subscription runs the start logic again under a new transaction id.
        /// </summary>
        public IObservable<Block> StartTransaction(string query)
        {
            return new CALTransaction(this, query).BlockStream;
        }

        #endregion

        #region Private Members

        #region Logging
        private log4net.ILog Logger { get; set; }

        #endregion

        public bool EnablePerformanceCounters
        {
            get { return _enablePerformanceCounters; }
            set
            {
                // do nothing, can't enable/disable on demand
            }
        }

        /// <summary>
        /// Pass-throughs to the interop connection. Calling them after Dispose throws, because
        /// InteropConnection is then null.
        /// </summary>
        public void Connect()
        {
            InteropConnection.Connect();
        }

        public void SilentConnect()
        {
            InteropConnection.SilentConnect();
        }

        public uint GetVersion()
        {
            return InteropConnection.GetVersion();
        }

        public void Disconnect()
        {
            InteropConnection.Disconnect();
        }

        private IEnumerable<Block> GetBlocks(byte[] bytes)
        {
            return DataGroup.ParseFrom(bytes).BlockList;
        }

        /// <summary>
        /// Parses one timestamped chunk. On any exception it logs and returns the empty list, so a
        /// corrupt chunk is dropped while the stream keeps running. The projection into
        /// BlockWithTiming is lazy and is enumerated later by SelectMany.
        /// </summary>
        private IEnumerable<BlockWithTiming> GetBlocks(Timestamped<byte[]> bytes)
        {
            IEnumerable<BlockWithTiming> blocks = new List<BlockWithTiming>();

            try
            {
                DebugFormat("GetBlocks(byte[{0}])", bytes.Value.Length);

                DebugFormat("Parsing Blocks (ThreadId={0})", Thread.CurrentThread.ManagedThreadId);

                DataGroup rData = DataGroup.ParseFrom(bytes.Value);

                DebugFormat("{0} blocks parsed - TransactionId(s):{1}.", rData.BlockList.Count,
                            (string.Join(",", rData.BlockList.Select(x => x.TransactionId))));
                blocks = rData.BlockList.Select(b => new BlockWithTiming {FirstByteDateTimeOffset = bytes.Timestamp, Block = b});
            }
            catch (Exception e)
            {
                LogError("Could not deserialize bytes to block.", e);
            }

            return blocks;
        }

        /// <summary>
        /// Pairs a block with the time its containing byte chunk was timestamped, which is used for
        /// time-to-first-byte.
        /// </summary>
        private class BlockWithTiming
        {
            public DateTimeOffset FirstByteDateTimeOffset { get; set; }
            public Block Block { get; set; }
        }

        /// <summary>
        /// _enablePerformanceCounters is readonly, so the result stays either the same lazily
        /// created instance or null for the whole lifetime.
        /// </summary>
        private CALPerfCounters PerfCounters
        {
            get
            {
                if (EnablePerformanceCounters)
                {
                    if (_perfCounters == null)
                        _perfCounters = new CALPerfCounters();
                }
                else
                {
                    _perfCounters = null;
                }

                return _perfCounters;
            }
        }

        #region DebugMessages

        /// <summary>
        /// Sends the formatted text to DebugMessages and to log4net. A format string whose
        /// placeholders do not match the arguments throws here, before either sink is written.
        /// </summary>
        public void DebugFormat(string s, params object[] o)
        {
            _debugMessages.OnNext(string.Format(s, o));
            Logger.DebugFormat(s, o);
        }

        public void WarnFormat(string s, params object[] o)
        {
            _debugMessages.OnNext(string.Format(s, o));
            Logger.WarnFormat(s, o);
        }

        /// <summary>
        /// Only the message reaches DebugMessages; the exception goes only to the log.
        /// </summary>
        public void LogError(string message, Exception error)
        {
            _debugMessages.OnNext(message);
            Logger.Error(message, error);
        }

        #endregion

        #region Disposal

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Logs on every call. Once InteropConnection is null, later calls return right after
        /// logging, so repeated disposal is harmless.
        /// </summary>
        public virtual void Dispose(bool disposing)
        {
            DebugFormat("****************** DISPOSING CAL CONNECTION **************************");
            if (!disposing || InteropConnection == null) return;

            if (_streamingCounters != null)
            {
                _streamingCounters.Dispose();
                _streamingCounters = null;
            }

            InteropConnection.Dispose();
            InteropConnection = null;
        }

        #endregion

        #region Inner class: CALConnectionMetrics

        /// <summary>
        /// Read-only view over the connection's counters and its live transaction table.
        /// </summary>
        public interface ICALConnectionMetrics
        {
            long TotalBytesReceived { get; }

            long TotalBlocksReceived { get; }

            int TotalTransactionsStarted { get; }

            int TotalTransactionErrors { get; }

            int TotalTransactionCompletions { get; }

            int CurrentTransactionCount { get; }

            TimeSpan Lifetime { get; }

            /// <summary>
            /// Each read returns a fresh copy of the currently registered transactions.
            /// </summary>
            ICALTransactionInfo[] Transactions { get; }
        }

        public interface ICALTransactionInfo
        {
            uint TransactionID { get; }

            string Query { get; }

            TimeSpan? TimeToFirstBlock { get; }

            TimeSpan? TimeToFirstByte { get; }

            int TotalBlocksReceived { get; }

            TimeSpan TotalTransactionTime { get; }
        }

        /// <summary>
        /// Plain property bag, so a snapshot keeps the values it had when it was copied.
        /// </summary>
        private class CALTransactionInfo : ICALTransactionInfo
        {
            public uint TransactionID { get; set; }

            public string Query { get; set; }

            public TimeSpan? TimeToFirstBlock { get; set; }

            public TimeSpan? TimeToFirstByte { get; set; }

            public int TotalBlocksReceived { get; set; }

            public TimeSpan TotalTransactionTime { get; set; }
        }

        /// <summary>
        /// Each counter is updated with Interlocked, because increments come from interop delivery
        /// threads and from subscribing or disposing threads at once. Every increment is also
        /// reported to TsMetrics.
        /// </summary>
        private sealed class CALConnectionMetrics : ICALConnectionMetrics
        {
            private readonly CALConnection _connection;
            private long _totalBytesReceived;
            private long _totalBlocksReceived;
            private int _totalTransactionsStarted;
            private int _totalTransactionErrors;
            private int _totalTransactionCompletions;

            public CALConnectionMetrics(CALConnection connection)
            {
                _connection = connection;
            }

            public long TotalBytesReceived
            {
                get { return _totalBytesReceived; }
            }

            public long TotalBlocksReceived
            {
                get { return _totalBlocksReceived; }
            }

            public int TotalTransactionsStarted
            {
                get { return _totalTransactionsStarted; }
            }

            public int TotalTransactionErrors
            {
                get { return _totalTransactionErrors; }
            }

            public int TotalTransactionCompletions
            {
                get { return _totalTransactionCompletions; }
            }

            /// <summary>
            /// Live count of the table, so it falls as soon as a transaction subscription is
            /// disposed.
            /// </summary>
            public int CurrentTransactionCount
            {
                get { return _connection._transactionTable.Count; }
            }

            public TimeSpan Lifetime
            {
                get { return DateTime.UtcNow - _connection._createTimestampUTC; }
            }

            /// <summary>
            /// For transactions still open, TotalTransactionTime is evaluated at copy time, so it
            /// reflects the moment of the read.
            /// </summary>
            public ICALTransactionInfo[] Transactions
            {
                get
                {
                    return _connection._transactionTable.Values.Select(t => new CALTransactionInfo
                        {
                            TransactionID = t.TransactionID,
                            Query = t.Query,
                            TimeToFirstBlock = t.TimeToFirstBlock,
                            TimeToFirstByte = t.TimeToFirstByte,
                            TotalBlocksReceived = t.TotalBlocksReceived,
                            TotalTransactionTime = t.TotalTransactionTime
                        }).ToArray();
                }
            }

            /// <summary>
            /// Returns the new running total after adding byValue.
            /// </summary>
            public long IncrementTotalBytesReceived(int byValue)
            {
                TsMetrics.Counter<CalConnectionMetrics>(t => t.BytesReceived, byValue, 1d);
                return Interlocked.Add(ref _totalBytesReceived, byValue);
            }

            public long IncrementTotalBlocksReceived()
            {
                TsMetrics.Counter<CalConnectionMetrics>(t => t.BlocksReceived, 1, 1d);
                return Interlocked.Increment(ref _totalBlocksReceived);
            }

            public int IncrementTotalTransactionsStarted()
            {
                TsMetrics.Counter<CalConnectionMetrics>(t => t.StartTransction, 1, 1d);
                return Interlocked.Increment(ref _totalTransactionsStarted);
            }

            public int IncrementTotalTransactionErrors()
            {
                TsMetrics.Counter<CalConnectionMetrics>(t => t.StartTransctionError, 1, 1d);
                return Interlocked.Increment(ref _totalTransactionErrors);
            }

            public int IncrementTotalTransactionCompletions()
            {
                TsMetrics.Counter<CalConnectionMetrics>(t => t.StopTransaction, 1, 1d);
                return Interlocked.Increment(ref _totalTransactionCompletions);
            }

            /// <summary>
            /// The int cast truncates to whole milliseconds; for example, 12.7 ms is reported as
            /// 12.
            /// </summary>
            public void IncrementTimeToFirst(TimeSpan timeToFirstByte, TimeSpan timeToFirstBlock)
            {
                TsMetrics.Timer<CalConnectionMetrics>(t => t.TimeToFirstByte, (int)timeToFirstByte.TotalMilliseconds, 1d);
                TsMetrics.Timer<CalConnectionMetrics>(t => t.TimeToFirstBlock, (int)timeToFirstBlock.TotalMilliseconds, 1d);
            }

            /// <summary>
            /// Reported only to TsMetrics; no local total is kept.
            /// </summary>
            public void IncrementMessagesReceived()
            {
                TsMetrics.Counter<CalConnectionMetrics>(t => t.MessagesReceived, 1, 1d);
            }

        }
        #endregion

        #region CALTransaction Class

        /// <summary>
        /// One instance per StartTransaction call or per status stream. It also serves as its own
        /// ICALTransactionInfo for the metrics snapshot.
        /// </summary>
        private class CALTransaction : ICALTransactionInfo
        {
            public CALTransaction(CALConnection connection, string query)
            {
                // Runs once per subscription and overwrites Observer, Query, StartTime and
                // TransactionID on this shared instance.
                IObservable<BlockWithTiming> timeTrackingBlocks = Observable.Create<BlockWithTiming>(o =>
                    {
                        Observer = o;
                        Query = query;
                        if (connection.PerfCounters != null)
                        {
                            connection.PerfCounters.CurrentCALTransactionsOpen.IncrementBy(1);
                        }

                        StartTime = DateTimeOffset.UtcNow;
                        bool transactionAdded = false;
                        bool transactionStarted = false;
                        // TryAdd below fails if this id is already in the table, and that path
                        // errors the stream without starting anything.
                        TransactionID = connection.InteropConnection.GetNextTransactionIdentifier();

                        // Registering before starting lets blocks that arrive right after
                        // StartTransaction find this entry.
                        if (connection._transactionTable.TryAdd(TransactionID, this))
                        {
                            transactionAdded = true;
                            try
                            {
                                connection.InteropConnection.StartTransaction(TransactionID, query);
                                transactionStarted = true;
                                connection._metrics.IncrementTotalTransactionsStarted();
                                connection.DebugFormat("StartTransaction({0}) - {1}", TransactionID, query);
                            }
                            catch (CALInteropException e)
                            {
                                connection._metrics.IncrementTotalTransactionErrors();
                                o.OnError(e);
                            }
                            catch (Exception e)
                            {
                                connection._metrics.IncrementTotalTransactionErrors();
                                o.OnError(new CALInteropException("Failed to StartTransaction " + TransactionID, e));
                            }
                        }
                        else
                        {
                            connection._metrics.IncrementTotalTransactionErrors();
                            string message =
                                string.Format(
                                    "Failed to start transaction. Unable to add transactionId/observer to transaction table. {0}",
                                    TransactionID);
                            connection.LogError(message, null);
                            o.OnError(new CALInteropException(message));
                        }

                        // Completions are counted even when the start failed. StopTransaction runs
                        // only if the start succeeded, and removal runs only if the entry was
                        // added. A stop failure is logged and removal is still attempted.
                        return Disposable.Create(() =>
                            {
                                connection._metrics.IncrementTotalTransactionCompletions();
                                try
                                {
                                    if (transactionStarted)
                                    {
                                        connection.DebugFormat("StopTransaction({0})", TransactionID);
                                        connection.InteropConnection.StopTransaction(TransactionID);
                                    }
                                    EndTime = DateTimeOffset.UtcNow;
                                    if (connection.PerfCounters != null)
                                    {
                                        connection.PerfCounters.CurrentCALTransactionsOpen.Decrement();
                                    }
                                }
                                catch (Exception e)
                                {
                                    connection.Logger.Error(string.Format("Failed to StopTransaction for TransactionID ({0}).", TransactionID), e);
                                }

                                if (!transactionAdded) return;

                                CALTransaction t;
                                if (connection._transactionTable.TryRemove(TransactionID, out t)) return;
                                connection.Logger.ErrorFormat("Failed to remove TransactionID ({0}) from _transactionTable. We will still attempt to stop the underlying CAL transaction but this means we are leaking garbage into the lookup table.", TransactionID);
                            });
                    });

                // Runs on the routing thread before ObserveOn, so counts and timings reflect
                // arrival rather than task pool queueing. Worked example: start at t0, chunk
                // timestamped at t0+40 ms, block routed at t0+45 ms gives TimeToFirstByte 40 ms
                // and TimeToFirstBlock 45 ms. Later blocks only increment the count.
                BlockStream = timeTrackingBlocks.Do(block =>
                    {
                        TotalBlocksReceived++;
                        if (TimeToFirstByte != null) return;

                        //This is taking the time to the first full protocol buffer, as we are going all the way up to block.
                        TimeToFirstBlock = DateTimeOffset.UtcNow - StartTime;
                        TimeToFirstByte = block.FirstByteDateTimeOffset - StartTime;
                        connection._metrics.IncrementTimeToFirst(TimeToFirstByte.Value, TimeToFirstBlock.Value);
                        if (connection.PerfCounters != null)
                        {
                            connection.PerfCounters.MillisecondsToFirstBytes.RawValue = Convert.ToInt64(TimeToFirstByte.Value.TotalMilliseconds);
                        }

                        connection.DebugFormat("Pushing block with Transaction Id:{0}. Time to Block:{1}", block.Block.TransactionId, TimeToFirstBlock);
                    }).ObserveOn(Scheduler.TaskPool)
                        .Select(bwt => bwt.Block);
            }

            /// <summary>
            /// Set when the stream is subscribed, which is also when the timing starts.
            /// </summary>
            private DateTimeOffset StartTime { get; set; }
            /// <summary>
            /// Null until the subscription is disposed.
            /// </summary>
            private DateTimeOffset? EndTime { get; set; }

            #region ICALTransactionInfo Members

            public uint TransactionID { get; private set; }

            #endregion

            public int SubscriptionCount { get; set; }

            #region ICALTransactionInfo Members

            public IObservable<Block> BlockStream { get; private set; }
            /// <summary>
            /// Assigned in the subscribe body before the table entry is added. Routing can only
            /// find this transaction after that point, so it never sees a null observer.
            /// </summary>
            public IObserver<BlockWithTiming> Observer { get; private set; }

            public TimeSpan? TimeToFirstByte { get; private set; }

            public TimeSpan? TimeToFirstBlock { get; private set; }

            public string Query { get; set; }

            /// <summary>
            /// Uses the current time while the transaction is open. For example, start at 10:00:00
            /// with no end, read at 10:00:05, gives 5 seconds.
            /// </summary>
            public TimeSpan TotalTransactionTime
            {
                get { return (EndTime.HasValue ? EndTime.Value : DateTimeOffset.UtcNow) - StartTime; }
            }

            public int TotalBlocksReceived { get; private set; }

            #endregion
        }

        #endregion


        #endregion
    }
}
