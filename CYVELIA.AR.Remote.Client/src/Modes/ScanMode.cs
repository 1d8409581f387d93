using System;
using System.Collections.Generic;
using System.IO;
using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Base.Interfaces;
using CYVELIA.AR.Remote.Client.Helper;

namespace CYVELIA.AR.Remote.Client.Modes
{
    /// <summary>
    /// Subscribes to the remote scan events for its whole lifetime. ClientProxy.StopMode disposes
    /// it before stopping the remote mode, so events are no longer forwarded after that.
    /// </summary>
    internal class ScanMode : IScanMode
    {
        private readonly IScanModeRemote _remoteMode;

        /// <summary>
        /// Shared by both StartScan overloads. A new scan replaces the callbacks of the previous
        /// one, and they are never cleared.
        /// </summary>
        private Action<ScanPositionResult> _scanPosFinished;
        private Action<ScanFinishedResult> _scanFinished;

        public ScanMode(IScanModeRemote remoteMode)
        {
            _remoteMode = remoteMode;
            _remoteMode.ScanFinished += OnScanFinished;
            _remoteMode.ScanPositionFinished += OnScanPositionFinished;
        }

        public void Dispose()
        {
            _remoteMode.ScanFinished -= OnScanFinished;
            _remoteMode.ScanPositionFinished -= OnScanPositionFinished;
        }

        public void StartScan(string jobId, Stream methodAsZip, Action<ScanPositionResult> onScanPosFinished, Action<ScanFinishedResult> onFinished)
        {
            // Set before the remote call so that events arriving while StartScan is still running
            // already reach them.
            _scanPosFinished = onScanPosFinished;
            _scanFinished = onFinished;

            using (var ms = new MemoryStream())
            {
                // The remote call takes bytes, so the stream is read fully from its current
                // position. The caller keeps ownership, and the stream is not closed here.
                methodAsZip.CopyTo(ms);
                var methodData = ms.ToArray();

                SyncTaskHelper.Call(delegate
                {
                    _remoteMode.StartScan(jobId, methodData);
                });
            }
        }

        private void OnScanFinished(ScanFinishedResult result)
        {
            // Events with no callback registered are dropped.
            if (_scanFinished != null)
                AsyncTaskHelper.Call(delegate { _scanFinished(result); }, null);
        }

        private void OnScanPositionFinished(ScanPositionResult result)
        {
            if (_scanPosFinished != null)
                AsyncTaskHelper.Call(delegate { _scanPosFinished(result); }, null);
        }

        public void StartScan(string jobId, string microPlate, int mountId, Dictionary<string, string> scanPositions, Action<ScanPositionResult> onScanPosFinished, Action<ScanFinishedResult> onFinished)
        {
            _scanPosFinished = onScanPosFinished;
            _scanFinished = onFinished;

            SyncTaskHelper.Call(delegate
            {
                _remoteMode.StartScan(jobId, microPlate, mountId, scanPositions);
            });
        }
        
        public void AbortScan()
        {
            SyncTaskHelper.Call(delegate { _remoteMode.AbortScan(); });
        }

        public bool IsScanRunning 
        {
            get
            {
                return SyncTaskHelper.Call(delegate { return _remoteMode.IsScanRunning; });
            }
        }

        public ScanResult GetScanResult(string resultId)
        {
            return SyncTaskHelper.Call(delegate { return _remoteMode.GetScanResult(resultId); });
        }

        /// <summary>
        /// Opens an image of a scanjob to get the image data and image information e.g. bitdepth, width, height...
        /// </summary>
        /// <param name="imageId">The ID of the scan job image.</param>
        /// <returns>Returns the informations of the opened image.</returns>
        /// <remarks>Only one image could be opened at the same time.</remarks>
        public ImageInfo OpenImage(string imageId)
        {
            return SyncTaskHelper.Call(delegate { return _remoteMode.OpenImage(imageId); });
        }

        /// <summary>
        /// Closes the opened image. Use this to close an image which is not needed anymore by the client.
        /// </summary>
        public void CloseImage()
        {
            SyncTaskHelper.Call(delegate { _remoteMode.CloseImage(); });
        }

        /// <summary>
        /// Gets the raw image data image by an opened image.
        /// </summary>
        /// <returns>Returns the raw image data by an opened image.</returns>
        public byte[] GetImageData()
        {
            return SyncTaskHelper.Call(delegate { return _remoteMode.GetImageData(); });
        }

        /// <summary>
        /// Gets a part of raw image data image by an opened image.
        /// Use this method to make a preview for large images.
        /// </summary>
        /// <param name="x">X start position of ROI</param>
        /// <param name="y">Y start position of ROI</param>
        /// <param name="width">Width of the ROI</param>
        /// <param name="height">Height of the ROI</param>
        /// <returns>Returns the raw image data of the part of an image</returns>
        public byte[] GetImageData(int x, int y, int width, int height)
        {
            return SyncTaskHelper.Call(delegate { return _remoteMode.GetImageData(x, y, width, height); });
        }
    }
}
