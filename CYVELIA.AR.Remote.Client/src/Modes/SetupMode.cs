/*
 * Client side of setup mode: it forwards calls to an ISetupModeRemote, checks arguments against
 * limits cached by Init, and relays the remote's completion and image events to handlers supplied
 * by the caller. Init must run first, since the mount, scan-area, illumination, Z and exposure
 * checks read values it stores, while current position, exposure and illumination are asked of the
 * remote on every read. Remote calls go through SyncTaskHelper so callers see unwrapped
 * exceptions, and event callbacks are queued through AsyncTaskHelper rather than run inside the
 * event. The constructor subscribes to four remote events and Dispose removes them.
 */
using System;

using System.Collections.Generic;
using System.Drawing;
using System.Linq;

using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Base.Interfaces;
using CYVELIA.AR.Remote.Client.Helper;

namespace CYVELIA.AR.Remote.Client.Modes
{
    internal class SetupMode : ISetupMode
    {
        private readonly ISetupModeRemote _remoteMode;

        private IEnumerable<string> _availableIlluminations;
        private IEnumerable<string> _availableScanAreas;
        private IEnumerable<int> _availableMounts;
        private float _exposureTimeRangeMaxMs;
        private float _exposureTimeRangeMinMs;
        private float _zRangeMaxMm;
        private float _zRangeMinMm;

        /// <summary>
        /// Each holds the callback of the latest request of its kind; a new request replaces it,
        /// and none is cleared after it fires.
        /// </summary>
        private Action<AsyncStatus> _startMoveToScanAreaDoneHandler;
        private Action<AsyncStatus> _startMoveWithinScanAreaDoneHandler;
        private Action<AsyncStatus> _startMoveZDoneHandler;
        private Action<AsyncStatus, long> _imageAcquiredHandler;

        public SetupMode(ISetupModeRemote remoteMode)
        {
            _remoteMode = remoteMode;
            _remoteMode.StartMoveToScanAreaDone += OnStartMoveToScanAreaDone;
            _remoteMode.StartMoveWithinScanAreaDone += OnStartMoveWithinScanAreaDone;
            _remoteMode.StartMoveZDone += OnStartMoveZDone;
            _remoteMode.CameraImageAquiredDone += OnCameraImageAquiredDone;
        }

        #region Implementation of IDisposable

        public void Dispose()
        {
            _remoteMode.StartMoveToScanAreaDone -= OnStartMoveToScanAreaDone;
            _remoteMode.StartMoveWithinScanAreaDone -= OnStartMoveWithinScanAreaDone;
            _remoteMode.StartMoveZDone -= OnStartMoveZDone;
            _remoteMode.CameraImageAquiredDone -= OnCameraImageAquiredDone;
        }

        #endregion

        private void OnCameraImageAquiredDone(AsyncStatus status, long imageId)
        {
            if (_imageAcquiredHandler != null)
            {
                // The field is read when the queued call runs, not when the event arrives, so a
                // handler set by a later StartContinuousAcquisition receives images that were
                // already queued.
                AsyncTaskHelper.Call(() => _imageAcquiredHandler(status, imageId));
            }
        }

        private void OnStartMoveZDone(AsyncStatus status)
        {
            // Each move handler is read when its event arrives, so a move started before the
            // queued call runs is not told that it is done.
            var handler = _startMoveZDoneHandler;
            if (handler != null)
            {
                AsyncTaskHelper.Call(() => handler(status));
            }
        }

        private void OnStartMoveWithinScanAreaDone(AsyncStatus status)
        {
            var handler = _startMoveWithinScanAreaDoneHandler;
            if (handler != null)
            {
                AsyncTaskHelper.Call(() => handler(status));
            }
        }

        private void OnStartMoveToScanAreaDone(AsyncStatus status)
        {
            var handler = _startMoveToScanAreaDoneHandler;
            if (handler != null)
            {
                AsyncTaskHelper.Call(() => handler(status));
            }
        }

        #region Implementation of ISetupMode

        public void Init(string microPlate)
        {
            SyncTaskHelper.Call(() => SetModeParameter(_remoteMode.Init(microPlate)));
        }
        public void Init(System.IO.Stream microPlate)
        {
            // The stream is read from its current position to its end into a byte array, which is
            // what the remote Init takes; the caller's stream is left open.
            using (System.IO.MemoryStream memstream = new System.IO.MemoryStream())
            {
                microPlate.CopyTo(memstream);
                byte[] data = memstream.ToArray();
                SyncTaskHelper.Call(() => SetModeParameter(_remoteMode.Init(data)));
            }
        }

        /// <summary>
        /// Fills the cache that the Available* and range properties return; until this runs, the
        /// collections are null and each range bound is 0.
        /// </summary>
        private void SetModeParameter(SetupModeParameter res)
        {
            _availableMounts = res.AvailableMountIds;
            _availableIlluminations = res.AvailableIlluminations;
            _availableScanAreas = res.AvailableScanAreas;
            _exposureTimeRangeMaxMs = res.ExposureTimeRangeMaxMs;
            _exposureTimeRangeMinMs = res.ExposureTimeRangeMinMs;
            _zRangeMaxMm = res.ZRangeMaxMm;
            _zRangeMinMm = res.ZRangeMinMm;
        }

        public IEnumerable<int> AvailableMounts
        {
            get { return _availableMounts; }
        }

        public IEnumerable<string> AvailableScanAreas
        {
            get { return _availableScanAreas; }
        }

        public void StartMoveToScanArea(int mountId, string scanPos, Action<AsyncStatus> onMoveDone)
        {
            // Enumerable.Contains on a null collection throws ArgumentNullException, so calling
            // this before Init fails here.
            if (!_availableMounts.Contains(mountId))
                throw new ArgumentOutOfRangeException("mountId");
            if (!_availableScanAreas.Contains(scanPos))
                throw new ArgumentOutOfRangeException("scanPos");

            // The checks run before the handler is replaced, so a rejected call keeps the previous
            // one; the handler is stored before the remote call so that a done event raised at
            // once finds it.
            _startMoveToScanAreaDoneHandler = onMoveDone;
            SyncTaskHelper.Call(()=>_remoteMode.StartMoveToScanArea(mountId,scanPos));

        }

        public RectangleF ScanViewAreaMm
        {
            get { return SyncTaskHelper.Call(()=>_remoteMode.ScanViewAreaMm); }
        }

        public RectangleF ScanAreaMm
        {
            get { return SyncTaskHelper.Call(()=>_remoteMode.ScanAreaMm); }
        }

        public void StartMoveWithinScanArea(PointF newPosMm, Action<AsyncStatus> onMoveDone)
        {
            // ScanAreaMm is fetched from the remote on every call. RectangleF.Contains includes
            // the left and top edges but not the right and bottom: for an area of (2.5, 2.5, 7.5,
            // 7.5), (2.5, 2.5) passes and (10, 5) is rejected.
            if (!ScanAreaMm.Contains(newPosMm))
                throw new ArgumentOutOfRangeException("newPosMm");
            _startMoveWithinScanAreaDoneHandler = onMoveDone;
            SyncTaskHelper.Call(()=>_remoteMode.StartMoveWithinScanArea(newPosMm));
        }

        /// <summary>
        /// Not part of ISetupMode; it reaches the remote directly, without SyncTaskHelper's
        /// unwrapping.
        /// </summary>
        public PointF CurPosInScanAreaMm
        {
            get { return _remoteMode.CurPosInScanAreaMm; }
        }

        public float GetZRangeMinMm
        {
            get { return _zRangeMinMm; }
        }

        public float GetZRangeMaxMm
        {
            get { return _zRangeMaxMm; }
        }

        public float CurZPosMm
        {
            get { return _remoteMode.CurZPosMm; }
        }

        public void StartMoveZ(float newZPosMm, Action<AsyncStatus> onMoveDone)
        {
            // Both ends are allowed: with a range of 0 to 2, 2.0 passes and 2.1 throws. Before
            // Init both bounds are 0, so only 0 passes.
            if (newZPosMm < GetZRangeMinMm || newZPosMm > GetZRangeMaxMm)
                throw new ArgumentOutOfRangeException("newZPosMm");
            _startMoveZDoneHandler = onMoveDone;
            SyncTaskHelper.Call(()=>_remoteMode.StartMoveZ(newZPosMm));
        }

        public ImageResult SingleImageAcquisiton(TimeSpan timeout)
        {
            return SyncTaskHelper.Call(()=>_remoteMode.CameraSnapImage(timeout));
        }

        public void StartContinuousAcquisition(Action<AsyncStatus,long> imageAcquired)
        {
            _imageAcquiredHandler = imageAcquired;
            SyncTaskHelper.Call(() => _remoteMode.StartCamera());
        }

        public ImageResult GetImageData(long imageId)
        {
            // Same unwrapping as SyncTaskHelper, written inline.
            try
            {
                return _remoteMode.GetImageData(imageId);
            }
            catch (Exception e)
            {
                if (e.InnerException != null)
                    throw e.InnerException;
                else
                    throw;
            }
        }

        public void StopAcquisition()
        {
            // The image handler stays set, so images reported after this still reach it.
            SyncTaskHelper.Call(() =>_remoteMode.FreezeCamera());
        }

        public float ExposureTimeRangeMinMs
        {
            get { return _exposureTimeRangeMinMs; }
        }

        public float ExposureTimeRangeMaxMs
        {
            get { return _exposureTimeRangeMaxMs; }
        }

        public float CurExposureTimeMs
        {
            get { return _remoteMode.CurExposureTimeMs; }
        }

        public void SetExposureTime(float newExposureTimeMs)
        {
            // Inclusive bounds, as in StartMoveZ; the range comes from the cache set by Init.
            if (newExposureTimeMs < ExposureTimeRangeMinMs || newExposureTimeMs > ExposureTimeRangeMaxMs)
                throw new ArgumentOutOfRangeException("newExposureTimeMs");
            SyncTaskHelper.Call(()=>_remoteMode.SetExposureTime(newExposureTimeMs));
        }

        public IEnumerable<string> AvailableIlluminations
        {
            get { return _availableIlluminations; }
        }

        public string CurSelectedIllumination
        {
            get { return _remoteMode.CurSelectedIllumination; }
        }

        public void SelectIlluminiation(string newIlluminationId)
        {
            // Ids are compared with default string equality, which is case-sensitive, so they must
            // match exactly.
            if (!_availableIlluminations.Contains(newIlluminationId))
                throw new ArgumentOutOfRangeException("newIlluminationId");
            SyncTaskHelper.Call(()=>_remoteMode.SelectIlluminiation(newIlluminationId));
        }

        #endregion
    }
}
