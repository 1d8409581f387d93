/*
 * Wraps a remote instrument service reached over a duplex TCP Zyan connection, relaying property
 * reads, start commands and mode switches to an IArrayreaderRemote proxy. The constructor puts the
 * error and connection-closed handlers into AsyncTaskHelper's static members, builds the
 * connection string and connects; on failure it cleans up and rethrows. Server completion events
 * are passed to the handler given with the matching Start call, through AsyncTaskHelper. At most
 * one mode is active: StartMode creates a remote and client pair, StopMode disposes and stops it,
 * and loading or unloading a sample is refused while one is active. Dispose and the finalizer both
 * end in Cleanup.
 */
using System;
using System.Collections.Generic;
using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Base.Interfaces;
using CYVELIA.AR.Remote.Client.Helper;
using CYVELIA.AR.Remote.Client.Modes;
using Zyan.Communication;
using Zyan.Communication.Protocols.Tcp;

namespace CYVELIA.AR.Remote.Client
{
    /// <summary>
    /// Connects to a remote server acts as proxy between client and remote server.
    /// </summary>
    internal class ClientProxy : IClientProxy
    {
        /// <summary>
        /// Lets Dispose(bool) run Cleanup at most once, whether it is reached from Dispose or from
        /// the finalizer.
        /// </summary>
        private bool _disposed = false;
        private IArrayreaderRemote _iarRemote;

        /// <summary>
        /// Set and cleared together with _currentClientMode; either one being non-null counts as an
        /// active mode for the guards in StartMode, StartLoadSample and StartUnloadSample.
        /// </summary>
        private IModeRemote _currentRemoteMode;
        private IMode _currentClientMode;

        // Connection information.
        private readonly string _connectionString;
        private ZyanConnection _connection;
        private bool _connected;

        /// <summary>
        /// Each field keeps only the callback from the latest call of its Start method. A second
        /// call replaces the first before the earlier done event arrives.
        /// </summary>
        private Action<AsyncStatus> _initDoneHandler;
        private Action<AsyncStatus> _shutdownDoneHandler;
        private Action<AsyncStatus> _startLoadSampleDoneHandler;
        private Action<AsyncStatus> _startUnloadSampleDoneHandler;

        #region c'tor

        /// <summary>
        /// Creates a client proxy and connects to a remote server.
        /// </summary>
        public ClientProxy(string hostname, int port, int timeoutInMs, Action<Exception> onError, Action onConnectionClosed)
        {
            // global setup
            AsyncTaskHelper.OnError = onError;
            // These members are static, so every ClientProxy created afterwards replaces the
            // handlers used by all instances.
            AsyncTaskHelper.OnConnectionClosed = onConnectionClosed;
            
            _connectionString = string.Format("tcpex://{0}:{1}/ArrayReaderRemote2", hostname, port);

            try
            {
                // If Connect throws partway, Cleanup releases whatever was already created.
                // Cleanup swallows its own errors, so the caller gets the original exception.
                Connect(timeoutInMs);
            }
            catch
            {
                Cleanup();
                throw;
            }
        }

        private void Connect(int timeoutInMs)
        {
            // Repeated calls return without opening a second connection.
            if (_connected)
                return;

            var protocol = new TcpDuplexClientProtocolSetup(false) { CompressionMethod = Zyan.Communication.ChannelSinks.Compression.CompressionMethod.None };
            // The timeout is stored as a uint in the channel settings, so the int argument is
            // cast.
            protocol.ChannelSettings["timeout"] = (uint)timeoutInMs;

            _connection = new ZyanConnection(_connectionString, protocol);
            _iarRemote = _connection.CreateProxy<IArrayreaderRemote>();

            // Cleanup unsubscribes these same four handlers. Any handler added here must also be
            // removed there.
            _iarRemote.StartInitDone += OnStartInitDone;
            _iarRemote.StartShutdownDone += OnStartShutdownDone;
            _iarRemote.StartLoadSampleDone += OnStartLoadSampleDone;
            _iarRemote.StartUnloadSampleDone += OnStartUnloadSampleDone;

            // Only set once the proxy exists and all handlers are attached.
            _connected = true;
        }

        /// <summary>
        /// Destructor that is called by the garbage collector, but only if the object hasn't already been finalized with Dispose. Cleans up any held resources.
        /// </summary>
        ~ClientProxy()
        {
            // The finalizer goes through the same Cleanup path as Dispose.
            Dispose(false);
        }

        public void Dispose()
        {
            Dispose(true);
            // Cleanup has already run, so the finalizer is not needed.
            GC.SuppressFinalize(this);
        }

        protected void Dispose(bool disposing)
        {
            if (_disposed)
                return;

            Cleanup();
            _disposed = true;
        }

        #endregion

        #region IArrayreaderRemote

        public InstrumentStatus CurInstrumentStatus
        {
            get
            {
                return AsyncTaskHelper.Call<InstrumentStatus>(delegate { return _iarRemote.CurInstrumentStatus; }).Result;
            }
        }

        public Dictionary<string, string> VersionInfo
        {
            get
            {
                return AsyncTaskHelper.Call(delegate { return _iarRemote.VersionInfo; }).Result;
            }
        }

        public Dictionary<string, string> SystemFolders
        {
            get
            {
                return AsyncTaskHelper.Call(delegate { return _iarRemote.SystemFolders; }).Result;
            }
        }

        public string InstrumentId
        {
            get
            {
                return AsyncTaskHelper.Call(delegate { return _iarRemote.InstrumentId; }).Result;
            }
        }

        public void StartInit(Action<AsyncStatus> onDoneHandler)
        {
            // The handler is stored before the remote call, so a done event that arrives quickly
            // still finds it.
            _initDoneHandler = onDoneHandler;

            SyncTaskHelper.Call(delegate
            {
                _iarRemote.StartInit();
            });
        }

        public void StartShutdown(Action<AsyncStatus> onDoneHandler)
        {
            _shutdownDoneHandler = onDoneHandler;

            SyncTaskHelper.Call(delegate
            {
                _iarRemote.StartShutdown();
            });
        }

        private void OnStartInitDone(AsyncStatus status)
        {
            // If no handler was ever given, the server's done event is ignored. Otherwise the
            // status is handed to AsyncTaskHelper.Call with a null second argument.
            if (_initDoneHandler != null)
                AsyncTaskHelper.Call(delegate { _initDoneHandler(status); }, null);
        }

        private void OnStartShutdownDone(AsyncStatus status)
        {
            if (_shutdownDoneHandler != null)
                AsyncTaskHelper.Call(delegate { _shutdownDoneHandler(status); }, null);
        }

        public void StartUnloadSample(Action<AsyncStatus> onDoneHandler)
        {
            // The sample cannot be unloaded while a mode proxy is open. StopMode must be called
            // first.
            if (_currentClientMode != null || _currentRemoteMode != null)
                throw new ClientSideException("Active mode found. Must be stopped before unloading sample.");

            _startUnloadSampleDoneHandler =  onDoneHandler;

            SyncTaskHelper.Call(delegate
            {
                _iarRemote.StartUnloadSample();
            });
        }

        private void OnStartUnloadSampleDone(AsyncStatus status)
        {
            if (_startUnloadSampleDoneHandler != null)
                AsyncTaskHelper.Call(delegate { _startUnloadSampleDoneHandler(status); }, null);
        }

        public void StartLoadSample(Action<AsyncStatus> onDoneHandler)
        {
            if (_currentClientMode != null || _currentRemoteMode != null)
                throw new ClientSideException("Active mode found. Must be stopped before loading sample.");

            _startLoadSampleDoneHandler = onDoneHandler;

            SyncTaskHelper.Call(delegate
            {
                _iarRemote.StartLoadSample();
            });
        }

        private void OnStartLoadSampleDone(AsyncStatus status)
        {
            if (_startLoadSampleDoneHandler != null)
                AsyncTaskHelper.Call(delegate { _startLoadSampleDoneHandler(status); }, null);
        }

        public bool IsSampleLoaded
        {
            get
            {
                return AsyncTaskHelper.Call(delegate { return _iarRemote.IsSampleLoaded; }).Result;
            }
        }

        /// <summary>
        /// Maps the requested mode interface to a remote proxy and a client wrapper, then starts
        /// the mode on the server.
        /// </summary>
        public TMode StartMode<TMode>() where TMode : class, IMode
        {
            if (_currentClientMode != null || _currentRemoteMode != null)
                throw new ClientSideException("Active mode found. Must be stopped before starting a new mode.");

            // The type is compared for exact equality with the three interfaces. A class type or a
            // derived interface passed as TMode reaches NotImplementedException.
            Type modeType = typeof(TMode);

            try
            {
                if (modeType == typeof(IScanMode))
                {
                    _currentRemoteMode = _connection.CreateProxy<IScanModeRemote>();
                    _currentClientMode = new ScanMode((IScanModeRemote) _currentRemoteMode);
                }
                else if (modeType == typeof(ISetupMode))
                {
                    _currentRemoteMode = _connection.CreateProxy<ISetupModeRemote>();
                    _currentClientMode = new SetupMode((ISetupModeRemote)_currentRemoteMode);
                }
                else if (modeType == typeof(ILibraryMode))
                {
                    _currentRemoteMode = _connection.CreateProxy<ILibraryModeRemote>();
                    _currentClientMode = new LibraryMode((ILibraryModeRemote)_currentRemoteMode);
                }
                else
                {
                    throw new NotImplementedException("Unknown mode");
                }

                // Start is called only after both fields are set. If it or the proxy creation
                // throws, the catch clears both, so StartMode can be tried again.
                _currentRemoteMode.Start();
            }
            catch
            {
                _currentRemoteMode = null;
                _currentClientMode = null;
                throw;
            }

            // Because the type matched exactly, the cast succeeds for the three supported modes.
            return _currentClientMode as TMode;
        }

        public void StopMode()
        {
            // The client wrapper is disposed before the remote mode is stopped. For example,
            // ScanMode detaches its event handlers from the remote proxy here.
            if (_currentClientMode != null)
            {
                _currentClientMode.Dispose();
                _currentClientMode = null;
            }

            if (_currentRemoteMode != null)
            {
                _currentRemoteMode.Stop();
                _currentRemoteMode = null;
            }
        }
        #endregion

        #region Helper

        private void Cleanup()
        {
            // Every exception is swallowed and _connected is reset whatever happened. This lets it
            // run from the constructor's failure path and from the finalizer. The connection is
            // disposed even when stopping the mode or detaching the handlers fails.
            try
            {
                try
                {
                    // StopMode runs first so the remote Stop is still sent over the open
                    // connection.
                    StopMode();

                    _iarRemote.StartInitDone -= OnStartInitDone;
                    _iarRemote.StartShutdownDone -= OnStartShutdownDone;
                    _iarRemote.StartLoadSampleDone -= OnStartLoadSampleDone;
                    _iarRemote.StartUnloadSampleDone -= OnStartUnloadSampleDone;

                    _iarRemote = null;
                }
                finally
                {
                    _connection.Dispose();
                    _connection = null;
                }
            }
            catch
            {
            }

            _connected = false;
        }
        #endregion
    }
}
