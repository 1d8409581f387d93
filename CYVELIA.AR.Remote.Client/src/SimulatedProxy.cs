/*
 * Client proxy that needs no instrument: the Start operations report success synchronously, load
 * and unload only flip IsSampleLoaded, and StartMode builds a simulated mode for the requested
 * interface and starts it. The proxy keeps the started mode so StopMode can stop it. The status,
 * version, folder and id properties are never assigned, so they read their default values.
 */
using System;

using System.Collections.Generic;

using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Client.Modes;

namespace CYVELIA.AR.Remote.Client
{
    internal class SimulatedProxy : IClientProxy
    {
        private readonly Action<Exception> _onError;
        private readonly Action _onConnectionClosed;
        private ISimulationMode _currentMode;


        public SimulatedProxy(Action<Exception> onError, Action onConnectionClosed)
        {
            _onError = onError;
            _onConnectionClosed = onConnectionClosed;
        }

        #region Dispose stuff

        public void Dispose()
        {
        }

        #endregion
        public InstrumentStatus CurInstrumentStatus { get; private set; }
        public Dictionary<string, string> VersionInfo { get; private set; }
        public Dictionary<string, string> SystemFolders { get; private set; }
        public string InstrumentId { get; private set; }
        public void StartInit(Action<AsyncStatus> onDoneHandler)
        {
            
            onDoneHandler(new AsyncStatus());
        }
        public void StartShutdown(Action<AsyncStatus> onDoneHandler)
        {
            onDoneHandler(new AsyncStatus());
        }
        public void StartUnloadSample(Action<AsyncStatus> onDoneHandler)
        {
            IsSampleLoaded = false;
            onDoneHandler(new AsyncStatus());
        }
        public void StartLoadSample(Action<AsyncStatus> onDoneHandler)
        {
            IsSampleLoaded = true;
            onDoneHandler(new AsyncStatus());
        }
        public bool IsSampleLoaded { get; private set; }
        public TMode StartMode<TMode>() where TMode : class, IMode
        {
            IMode mode;
            // TMode is compared by exact type, so only the three mode interfaces themselves are
            // accepted; a concrete class or any other type throws.
            if (typeof(TMode) == typeof(IScanMode))
            {
                mode = new SimulatedScanMode();
            }
            else if (typeof(TMode) == typeof(ISetupMode))
            {
                mode = new SimulatedSetupMode();
            }
            else if (typeof(TMode) == typeof(ILibraryMode))
            {
                mode = new SimulatedLibraryMode();
            }
            else
            {
                throw new NotImplementedException("Unknown mode");
            }
            
            // Every mode built above also implements ISimulationMode, so the cast is never null
            // here.
            _currentMode = mode as ISimulationMode;
            _currentMode.Start();
            return mode as TMode;
        }

        public void StopMode()
        {
            // The null check makes a second StopMode, or one with no mode started, do nothing.
            if (_currentMode != null)
            {
                _currentMode.Stop();
                _currentMode = null;
            }
        }
    }
}
