/*
 * Wraps two CalLib COM objects, a server connection and a data object, behind
 * ICALConnectionInterop. The constructor creates and version-checks the connection and connects
 * it, using the stored credentials when both are non-empty. It then creates the data object and
 * attaches a nested event sink to it. The sink queues each incoming message and replays it onto
 * ByteStream from one worker task, in arrival order. Queries go out through the data object's
 * SendEx, tagged with ids from GetNextTransactionIdentifier, and StopTransaction sends an ENDQUERY
 * for a given id. HandleCalException turns COM failures into CALInteropException, and Dispose
 * detaches the sink, cancels the worker and releases both COM objects.
 */
using System;
using System.Diagnostics;
using System.Reactive;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using CalLib;
using log4net;
using System.Collections.Concurrent;
using System.Reactive.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices.ComTypes;
using QuadaRo.MarketData.Common.Exceptions;
using System.Reactive.Subjects;

namespace QuadaRo.MarketData.Interop.CAL
{
    public sealed class CALConnectionInterop : ICALConnectionInterop, IDisposable
    {
        /// <summary>
        /// Receives OnDataChanged callbacks from the COM data object through a connection point and
        /// hands each payload to a FifoExecution queue, whose worker publishes it on subject. The
        /// token source comes from the outer class, so cancelling it from either side stops the
        /// worker.
        /// </summary>
        private class DataObjectSink : IORServerDataObjectEvents
        {
            private readonly ILog logger;
            private readonly CancellationTokenSource _cancellationTokenSource;
            /// <summary>
            /// Found in Advise and needed by Unadvise; it stays null until Advise runs.
            /// </summary>
            IConnectionPoint icp;
            Action<string, Exception> HandleError;
            readonly Subject<byte[]> subject = new Subject<byte[]>();
            /// <summary>
            /// -1 means not advised. Advise replaces it with the cookie the connection point
            /// returns. Unadvise only calls the COM side when it is not -1, then resets it, so a
            /// second Unadvise only cancels.
            /// </summary>
            int sink_cookie = -1;
            readonly FifoExecution worker_queue;

            public DataObjectSink(Action<string, Exception> onError, CancellationTokenSource cancellationTokenSource)
            {
                if(cancellationTokenSource == null)
                {
                    throw new ArgumentNullException("cancellationTokenSource");
                }

                logger = LogManager.GetLogger(GetType());
                logger.Error("DataObjectSink instantiated");
                _cancellationTokenSource = cancellationTokenSource;
                HandleError = onError;
                // The worker task starts here in the constructor, so the queue is already being
                // drained before Advise connects the sink.
                worker_queue = new FifoExecution(subject, _cancellationTokenSource.Token);
            }

            public IObservable<byte[]> ByteStream
            {
                get { return subject; }
            }

            public void Advise(IORServerDataObject obj)
            {
                // The cast performs a QueryInterface on the COM object; an object that does not
                // expose connection points fails here with InvalidCastException.
                var icpc = (IConnectionPointContainer)obj;


                // The connection point is looked up by the IID of the event interface this class
                // implements, so the source delivers OnDataChanged to this instance.
                Guid guid = typeof(IORServerDataObjectEvents).GUID;
                icpc.FindConnectionPoint(ref guid, out icp);
                icp.Advise(this, out sink_cookie);
            }

            public void Unadvise()
            {
                // Cancelling first stops the FifoExecution worker; because the token source is
                // shared, this also cancels the outer class's token.
                _cancellationTokenSource.Cancel();
                if (sink_cookie != -1)
                {
                    icp.Unadvise(sink_cookie);
                }
                sink_cookie = -1;
            }

            /// <summary>
            /// Runs on whatever thread the COM source uses for the callback. It only enqueues, so
            /// the callback returns without waiting for subscribers. The payload must be a byte
            /// array, because QueueMsg casts it and throws InvalidCastException otherwise.
            /// </summary>
            public void OnDataChanged(object varMsg)
            {
                worker_queue.QueueMsg(varMsg);
            }

            /// <summary>
            /// Queues up tasks to be handled successively.
            /// </summary>
            class FifoExecution
            {
                /// <summary>
                /// Unbounded queue between the COM callback thread, which produces, and the single
                /// worker task, which consumes; items leave in the order they were added.
                /// </summary>
                readonly BlockingCollection<byte[]> workItems = new BlockingCollection<byte[]>();
                readonly Subject<byte[]> callback;
                readonly CancellationToken _token;
                private readonly ILog logger;
                public FifoExecution(Subject<byte[]> cb, CancellationToken token)
                {
                    callback = cb;
                    _token = token;
                    logger = LogManager.GetLogger(typeof (FifoExecution));

                    // LongRunning asks the scheduler for a dedicated thread, since the loop blocks
                    // while waiting for items. If the loop throws, the continuation passes the
                    // task's AggregateException to subscribers through OnError. A cancellation
                    // raised through the same token ends the task as Canceled instead, so
                    // OnlyOnFaulted does not fire and no OnError is sent.
                    Task.Factory
                        .StartNew(ProcessQueuedItems, token, TaskCreationOptions.PreferFairness|TaskCreationOptions.LongRunning)
                        .ContinueWith(task => callback.OnError(task.Exception), TaskContinuationOptions.OnlyOnFaulted);
                }

                public void QueueMsg(object rawMsg)
                {
                    workItems.Add((byte[]) rawMsg);
                }

                void ProcessQueuedItems(object ignored)
                {
                    logger.Warn("Beginning ProcessQueuedItems");

                    // GetConsumingEnumerable blocks until an item arrives and throws
                    // OperationCanceledException if the token is cancelled while waiting. The
                    // check below catches cancellation seen between items, and any items still
                    // queued are then not published.
                    foreach (var item in workItems.GetConsumingEnumerable(_token))
                    {
                        if (_token.IsCancellationRequested)
                        {
                            logger.Warn("Cancelled ProcessQueuedItems");
                            break;
                        }
                        // OnNext runs subscribers synchronously on this worker thread, so a slow
                        // subscriber delays every later message.
                        callback.OnNext(item);
                    }
                    logger.Warn("Ending ProcessQueuedItems");
                }

             }

        }

        private bool isDisposed;
        private string _username;
        private string _password;
        /// <summary>
        /// Counter behind GetNextTransactionIdentifier; it is a long so Interlocked.Increment can
        /// update it, and the result is narrowed to uint.
        /// </summary>
        long _current_transaction_identifier;
        /// <summary>
        /// Packed version read from GetVersionInfo in SetupConnection and returned by GetVersion;
        /// the heartbeat uses it only as its first trigger value.
        /// </summary>
        uint _version;
        readonly object _lock_objectstate = new object();

        /// <summary>
        /// Public face of the sink's subject; the constructor subscribes the sink's stream into it,
        /// forwarding OnNext, OnError and OnCompleted.
        /// </summary>
        readonly Subject<byte[]> _byteStream = new Subject<byte[]>();
        /// <summary>
        /// Shared with the sink: both the sink's Unadvise and Dispose cancel it, and either one
        /// stops the worker.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource;

        /// <summary>
        /// Set in SetupConnection once the version checks pass; setup otherwise throws out of the
        /// constructor, so this is non-null on any constructed instance.
        /// </summary>
        IObservable<DateTimeOffset> _heartbeat;

        private IORServerConnection2 _connection;
        private IORServerDataObject _dataObject;
        private readonly DataObjectSink _dataObjectSink;

        public IObservable<byte[]> ByteStream { get { return _byteStream; } }
        public IObservable<DateTimeOffset> Heartbeat { get { return _heartbeat; } }

        /// <summary>
        /// Reading Connection and DataObject forces their lazy creation, so setup, connecting and
        /// data object creation all happen here and their failures propagate out of the
        /// constructor. The token source must exist before the sink, which rejects a null one.
        /// </summary>
        public CALConnectionInterop(string username, string password)
        {
            Logger = LogManager.GetLogger(GetType());
            _username = username;
            _password = password;

            var conn = Connection;
            var obj = DataObject;
            _cancellationTokenSource = new CancellationTokenSource();
            _dataObjectSink = new DataObjectSink(LogError, _cancellationTokenSource);
            _dataObjectSink.Advise(obj);

            // This subscription keeps _byteStream fed for the object's lifetime; its IDisposable
            // is not kept.
            _dataObjectSink.ByteStream.Subscribe(_byteStream);
        }

        /// <summary>
        /// Interlocked gives concurrent callers distinct ids, and the first call returns 1. The
        /// cast keeps the low 32 bits in an unchecked context, so after 4294967295 the next id is
        /// 0, then 1 again.
        /// </summary>
        public uint GetNextTransactionIdentifier()
        {
            return (uint)Interlocked.Increment(ref _current_transaction_identifier);
        }

        public void StartTransaction(uint id, string query)
        {
            Logger.DebugFormat("Start Transaction {0}: {1}", id, query);

            // SendEx takes parallel arrays, so the query and id are wrapped in one-element arrays,
            // and querysArray holds a single zero.
            var querys = new[] { query };
            var querysArray = new long[1];
            var ids = new[] { id };
            short[] status = new short[1];
            // Boxing the status array lets it be passed as the ref object parameter that SendEx
            // declares.
            var statusCode = status as object;

            Logger.DebugFormat("Begin DataObject.SendEx({0})", id);
            try
            {
                // if we're disposed the persistent connection has timed out or there's a misconfiguration (binding
                // redirect, dll config, .config, etc.)
                if (isDisposed == false)
                {
                    // After Dispose the send is skipped and the method returns normally without
                    // sending.
                    DataObject.SendEx(querys, querysArray, ids, ref statusCode);
                }
            }
            catch (Exception ex)
            {
                // HandleCalException throws for every COMException, so this wrap only applies to
                // other exception types; either way, callers only ever see CALInteropException.
                if (!HandleCalException(ex))
                    throw new CALInteropException("Failed to StartTransaction " + id, ex);
            }
        }

        public void StopTransaction(uint transactionId)
        {
            Logger.DebugFormat("Begin StopTransaction({0})", transactionId);
            
            // Ending a transaction is itself a query, ENDQUERY followed by the id, sent under the
            // same id that started it.
            var querys = new[] { string.Format("ENDQUERY {0}", transactionId) };
            var querysArray = new long[1];
            short[] status = new short[1];
            var ids = new[] { transactionId };


            Logger.DebugFormat("Begin DataObject.SendEx({0})", querys);
            try
            {
                // if we're disposed the persistent connection has timed out or there's a misconfiguration (binding
                // redirect, dll config, .config, etc.)
                if (isDisposed == false)
                {
                    object statusCode = status;
                    DataObject.SendEx(querys, querysArray, ids, ref statusCode);
                }
            }
            catch (Exception ex)
            {
                if (!HandleCalException(ex))
                    throw new CALInteropException("Failed to StopTransaction " + transactionId, ex);
            }
        }
        /// <summary>
        /// Connects only when IsConnected reports 0. It uses the _connection field directly, which
        /// the constructor has already filled through the Connection property.
        /// </summary>
        public void Connect()
        {
            try
            {
                if (_connection.IsConnected() == 0)
                {
                    _connection.Connect(0);
                }
            }
            catch (Exception ex)
            {
                if (!HandleCalException(ex))
                    throw new CALInteropException("Connect() failed", ex);
            }
        }
        /// <summary>
        /// Same guard as Connect, but logs in with the credentials given to the constructor.
        /// </summary>
        public void SilentConnect()
        {
            try
            {
                if (_connection.IsConnected() == 0)
                {
                    _connection.SilentConnect(_username,_password);
                }
            }
            catch (Exception ex)
            {
                if (!HandleCalException(ex))
                    throw new CALInteropException("SilentConnect() failed", ex);
            }
        }
        /// <summary>
        /// Returns the value read at setup; the heartbeat does not update it.
        /// </summary>
        public uint GetVersion()
        {
            return _version;
        }
    
        /// <summary>
        /// Disconnects only when IsConnected reports exactly 1.
        /// </summary>
        public void Disconnect()
        {
            try
            {
                if (_connection.IsConnected() == 1)
                {
                    _connection.Disconnect();
                }
            }
            catch (Exception ex)
            {
                if (!HandleCalException(ex))
                    throw new CALInteropException("Disconnect failed", ex);
            }
        }

        /// <summary>
        /// SuppressFinalize keeps the finalizer from running the release steps again after an
        /// explicit Dispose.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// The disposing flag is not read, so the finalizer path runs the same steps. Each COM call
        /// has its own catch-all, so one failing step does not stop the later releases. The order
        /// is the sink first, so no more callbacks are queued, then the data object, then the
        /// connection.
        /// </summary>
        public void Dispose(bool disposing)
        {
            if (isDisposed)
            {
                return;
            }

            if (_dataObjectSink != null)
            {
                try
                {
                    _dataObjectSink.Unadvise();
                    if (_cancellationTokenSource != null)
                    {
                        _cancellationTokenSource.Cancel();
                    }
                }
                catch
                {
                }
            }

            if (_dataObject != null)
            {
                try
                {
                    _dataObject.Unadvise();
                }
                catch
                {
                }
                // FinalReleaseComObject drops every reference the runtime wrapper holds, so the
                // field must not be used afterwards; StartTransaction and StopTransaction check
                // isDisposed before touching it.
                Marshal.FinalReleaseComObject(_dataObject);
            }

            if (_connection != null)
            {
                try
                {
                    // UnInitializeEx gets the same process id that InitializeEx received in
                    // SetupConnection.
                    _connection.UnInitializeEx(Process.GetCurrentProcess().Id);
                }
                catch
                {
                }
                Marshal.FinalReleaseComObject(_connection);
            }

            // Set only at the end; any later call returns at the check at the top.
            isDisposed = true;
        }

        ~CALConnectionInterop()
        {
            Dispose(false);
        }

        #region privates

        /// <summary>
        /// The first read runs SetupConnection; later reads return the cached field.
        /// </summary>
        private CalLib.IORServerConnection2 Connection { get { if (_connection == null) SetupConnection(); return _connection; } set { _connection = value; } }
        private CalLib.IORServerDataObject DataObject
        {
            get
            {
                if (_dataObject == null)
                {
                    try
                    {
                        // The class is resolved through its CLSID, so the COM class must be
                        // registered on the machine for this to succeed.
                        var dobj = (CORServerDataObject)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("7CEEA881-D59E-11D3-8394-00C04F7BDF10")));
                        // This Advise(null) is a method of the COM data object itself, separate
                        // from the connection-point Advise in DataObjectSink; Dispose later calls
                        // the matching Unadvise.
                        dobj.Advise(null);
                        
                        // Cached only after Advise succeeds. A failure leaves the field null, so
                        // the next read tries again.
                        _dataObject = dobj;

                    }
                    catch (Exception ex)
                    {
                        if (!HandleCalException(ex))
                            throw new CALInteropException("IORServerDataObject intitialization failed", ex);
                    }
                }
                return _dataObject;
            }
            set
            {
                _dataObject = value;
            }
        }

        private ILog Logger { get; set; }

        private void LogError(string message, Exception error)
        {
            Logger.Error(message, error);
        }
    
        /// <summary>
        /// The attribute lets the catch below receive an AccessViolationException raised inside the
        /// COM calls, which .NET Framework otherwise does not deliver to catch blocks; such a fault
        /// is reported as a version mismatch.
        /// </summary>
        [HandleProcessCorruptedStateExceptions]
        private void SetupConnection()
        {
            try
            {
                Logger.Debug("Begin new & Initialize new ORServerConnection2");

                // _connection is assigned before InitializeEx, so the Dispose in the catch block
                // can release the object if initialization fails.
                var conn = (ORServerConnection2)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("420C2669-81A4-4F44-9A39-2389A14291C7")));
                _connection = conn;
                conn.InitializeEx(System.Diagnostics.Process.GetCurrentProcess().Id);
                _version = Convert.ToUInt32(conn.GetVersionInfo());

                // The masks are applied without shifting, so each part keeps its bit position. For
                // example, 0x00050203 gives major 0x00050000, server 0x00000200 and client 0x03.
                // Each part is compared with the matching library constant as it stands.
                uint version_major = _version & 0xFFFF0000u;
                uint version_client = _version & 0x000000FFu;
                uint version_server = _version & 0x0000FF00u;

                var max_major = Convert.ToUInt32(tagORServerVersionInfo.ORSERVER_MAJOR_VERSION);
                var min_client = Convert.ToUInt32(tagORServerVersionInfo.ORSERVER_CLIENT_VERSION);
                var max_server = Convert.ToUInt32(tagORServerVersionInfo.ORSERVER_SERVER_VERSION);
                
                // The major part must match exactly, the client part must be at least the minimum,
                // and the server part must not exceed the maximum. Any failure throws
                // InvalidVersionException, which the catch below disposes and rethrows.
                if( max_major != version_major)
                    ThrowVersionException();

                if (min_client > version_client)
                    ThrowVersionException();
  
                if (version_server > max_server)
                    ThrowVersionException();

                // Once we know that we have a valid CAL Interface, we can set up heartbeats for it.
                _heartbeat = CreateHeartbeatStream(conn);

                // An already connected server skips login. Otherwise an empty username or password
                // selects Connect(0), and both non-empty select SilentConnect. A null username or
                // password makes Length throw NullReferenceException, which the catch disposes and
                // rethrows.
                if (conn.IsConnected() == 1)
                {
                    return;
                }
                else if (_username.Length == 0 || _password.Length == 0)
                {
                    Logger.Debug("Begin Connect(...);");

                    conn.Connect(0);
                    Logger.DebugFormat("End Connect(...);");
                }
                else
                {
                    Logger.DebugFormat("Begin SilentConnect({0},{1});", _username, "****");

                    conn.SilentConnect(_username,_password);
                    Logger.DebugFormat("End SilentConnect(...);");
                }

                Logger.Debug("End new & Initialize new ORServerConnection2");

                // A connection that is still down after login is only logged; setup completes and
                // the constructor returns normally.
                if(1 != conn.IsConnected())
                {
                    Logger.Warn("ORServerConnection2 shows IsConnected() == False");
                }
            }
            catch (Exception ex)
            {
                // Dispose runs before the exception is classified, so every failure here leaves
                // the object released and marked disposed. When called from the constructor, the
                // sink does not exist yet, and that step is skipped.
                Dispose();
                if (ex is AccessViolationException)
                {
                    ThrowVersionException();
                }
                else if (!HandleCalException(ex))
                {
                    throw;
                }
            }

        }

        /// <summary>
        /// Creates an event stream which, when subscribed, pokes the CAL interface every 10 seconds,
        /// provided you have a subscription to the stream. The stream is intended to notify via the
        /// GetVersionInfo() call that the CAL Version hasn't changed.
        /// </summary>
        private IObservable<DateTimeOffset> CreateHeartbeatStream(IORServerConnection2 conn)
        {
            // Standard calls are performed every 10 seconds with a check of the CAL Version.
            return Observable.Create<uint>(o =>
                    Observable.Interval(TimeSpan.FromSeconds(10))
                              .StartWith(new long[] { _version })
                              .Subscribe(v =>
                                             {
                                                 // Observable.Create makes the stream cold: each
                                                 // subscriber starts its own timer, and disposing the
                                                 // subscription stops it. Every tick, including the
                                                 // immediate one from StartWith, polls GetVersionInfo
                                                 // and emits the result; the tick value itself is
                                                 // ignored.
                                                 try
                                                 {
                                                     var serverConnectedVersion = Convert.ToUInt32(conn.GetVersionInfo());
                                                     o.OnNext(serverConnectedVersion);
                                                 }
                                                 catch (Exception ex)
                                                 {
                                                     // A failing poll ends this inner sequence. Timestamp
                                                     // then discards the version values, so subscribers
                                                     // receive only the local time of each successful
                                                     // poll, and the error reaches RetryWithDelay, called
                                                     // with five seconds and 2.
                                                     o.OnError(ex);
                                                 }
                                             }))
                              .Timestamp()
                              .Select(hb => hb.Timestamp)
                              .RetryWithDelay(TimeSpan.FromSeconds(5), 2);
        }

        /// <summary>
        /// Never returns true. A COMException is always rethrown as CALInteropException, with
        /// IsFatal set for fatal ones and a message from CALErrors.Lookup for the rest. Any other
        /// exception returns false, so the caller decides how to rethrow.
        /// </summary>
        private bool HandleCalException(Exception ex)
        {
            if (ex is COMException)
            {
                if (CALErrors.IsFatal((COMException)ex))
                {
                    var calEx = new CALInteropException("Fatal Interop Exception", ex);
                    calEx.IsFatal = true;
                    throw calEx;
                }
                else
                {
                    string msg = CALErrors.Lookup((COMException)ex);

                    throw new CALInteropException(msg, ex);
                }
            }
            return false;
        }

        /// <summary>
        /// Always throws. The message gives the minimum supported build as four decimal parts taken
        /// from the library's version constants.
        /// </summary>
        private void ThrowVersionException()
        {
            var msg = string.Format("Minimum QuadaRo build supported: {0:D}.{1:D}.{2:D}.{3:D}",
                                    tagORServerVersionInfo.ORSERVER_MIN_VERSION_RELEASE,
                                    tagORServerVersionInfo.ORSERVER_MIN_VERSION_MAJOR,
                                    tagORServerVersionInfo.ORSERVER_MIN_VERSION_MINOR,
                                    tagORServerVersionInfo.ORSERVER_MIN_VERSION_BUILD);

            throw new InvalidVersionException(msg);
        }
        #endregion
    }
}
