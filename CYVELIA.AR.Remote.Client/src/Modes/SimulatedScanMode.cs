/*
 * Scan mode used by SimulatedProxy that performs no scans: starting, aborting, reading results and
 * every image call throw NotImplementedException, while Start, Stop and Dispose do nothing.
 */
using System;
using System.Collections.Generic;
using CYVELIA.AR.Remote.Base;
using System.IO;

namespace CYVELIA.AR.Remote.Client.Modes
{
    internal class SimulatedScanMode : IScanMode, ISimulationMode
    {
        #region Implementation of IDisposable

        /// <summary>
        /// Nothing is held that needs releasing.
        /// </summary>
        public void Dispose()
        {
        }

        #endregion

        public void StartScan(string jobId, Stream methodAsZip, Action<ScanPositionResult> onScanPosFinished, Action<ScanFinishedResult> onFinished)
        {
            throw new NotImplementedException();
        }

        public void StartScan(string jobId, string microPlate, int mountId, Dictionary<string, string> scanPositions, Action<ScanPositionResult> onScanPosFinished, Action<ScanFinishedResult> onFinished)
        {
            throw new NotImplementedException();
        }

        public void AbortScan()
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// Never assigned, so it always reads false and no scan ever appears to run.
        /// </summary>
        public bool IsScanRunning
        {
            get;
            private set;
        }

        public ScanResult GetScanResult(string resultId)
        {
            throw new NotImplementedException();
        }

        public ImageInfo OpenImage(string imageId)
        {
            throw new NotImplementedException();
        }

        public void CloseImage()
        {
            throw new NotImplementedException();
        }

        public byte[] GetImageData()
        {
            throw new NotImplementedException();
        }

        public byte[] GetImageData(int x, int y, int width, int height)
        {
            throw new NotImplementedException();
        }

        #region Implementation of ISimulationMode

        /// <summary>
        /// Invoked by SimulatedProxy.StartMode after construction; the mode has nothing to start.
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Invoked by SimulatedProxy.StopMode; no scan or timer exists to end.
        /// </summary>
        public void Stop()
        {
        }

        #endregion
    }
}
