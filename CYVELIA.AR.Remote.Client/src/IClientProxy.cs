/*
 * Declares the client's contract with an instrument: the proxy runs device-level operations and
 * starts one of three modes, each with its own operations on the instrument. Operations named
 * Start… return no result and report completion through a callback that carries an AsyncStatus.
 */
using System;
using System.IO;
using System.Collections.Generic;

using CYVELIA.AR.Remote.Base;

namespace CYVELIA.AR.Remote.Client
{
    public interface IClientProxy : IDisposable
    {
        InstrumentStatus CurInstrumentStatus { get; }
        Dictionary<string, string> VersionInfo { get; }
        Dictionary<string, string> SystemFolders { get; }
        string InstrumentId { get; }
        void StartInit(Action<AsyncStatus> onDoneHandler);
        void StartShutdown(Action<AsyncStatus> onDoneHandler);
        void StartUnloadSample(Action<AsyncStatus> onDoneHandler);
        void StartLoadSample(Action<AsyncStatus> onDoneHandler);
        bool IsSampleLoaded { get; }
        /// <summary>
        /// The simulated proxy matches TMode exactly against IScanMode, ISetupMode and
        /// ILibraryMode, and throws NotImplementedException for any other type.
        /// </summary>
        TMode StartMode<TMode>() where TMode : class, IMode;
        void StopMode();
    }

    public interface ILibraryMode : IMode, IDisposable
    {
        IEnumerable<string> QueryScanjobResultIds { get; }
        void DeleteScanjobResult(string jobId);
        ScanResult GetScanjobResult(string resultId);
        ImageInfo OpenImage(string resultId, string imageId);
        void CloseImage();
        byte[] GetImageData();
        byte[] GetImageData(int x, int y, int width , int height);
    }

    public interface IScanMode : IMode, IDisposable
    {
        void StartScan(string jobId, Stream methodAsZip, Action<ScanPositionResult> onScanPosFinished, Action<ScanFinishedResult> onFinished);
        void StartScan(string jobId, string microPlate, int mountId, Dictionary<string, string> scanPositions, Action<ScanPositionResult> onScanPosFinished, Action<ScanFinishedResult> onFinished);
        void AbortScan();
        bool IsScanRunning { get; }
        ScanResult GetScanResult(string resultId);
        ImageInfo OpenImage(string imageId);
        void CloseImage();
        byte[] GetImageData();
        byte[] GetImageData(int x, int y, int width, int height);
    }

    public interface ISetupMode : IMode, IDisposable
    {
        /// <summary>
        /// In SetupMode, Init loads the mounts, scan areas, illuminations and the Z and exposure
        /// ranges that later calls are checked against, so it must come first.
        /// </summary>
        void Init(string microPlate);
        void Init(Stream microPlate);
        IEnumerable<int> AvailableMounts { get; }
        IEnumerable<string> AvailableScanAreas { get; }
        /// <summary>
        /// SetupMode keeps one done handler per kind of move, so a second move of the same kind
        /// replaces the first one's handler; it invokes the handler through AsyncTaskHelper.
        /// </summary>
        void StartMoveToScanArea(int mountId, string scanPos, Action<AsyncStatus> onMoveDone);
        System.Drawing.RectangleF ScanViewAreaMm { get; }
        System.Drawing.RectangleF ScanAreaMm { get; }
        void StartMoveWithinScanArea(System.Drawing.PointF newPosMm, Action<AsyncStatus> onMoveDone);
        float GetZRangeMinMm { get; }
        float GetZRangeMaxMm { get; }
        float CurZPosMm { get; }
        void StartMoveZ(float newZPosMm, Action<AsyncStatus> onMoveDone);
        ImageResult SingleImageAcquisiton(TimeSpan timeout);
        /// <summary>
        /// The long passed with each image is the id to hand to GetImageData(long).
        /// </summary>
        void StartContinuousAcquisition(System.Action<AsyncStatus, long> imageAcquired);
        ImageResult GetImageData(long imageId);
        void StopAcquisition();
        float ExposureTimeRangeMinMs { get; }
        float ExposureTimeRangeMaxMs { get; }
        float CurExposureTimeMs { get; }
        void SetExposureTime(float newExposureTimeMs);
        IEnumerable<string> AvailableIlluminations { get; }
        string CurSelectedIllumination { get; }
        void SelectIlluminiation(string newIlluminationId);
    }

    /// <summary>
    /// SimulatedProxy calls Start on a mode it creates in StartMode, and Stop on that mode in
    /// StopMode.
    /// </summary>
    public interface ISimulationMode
    {
        void Start();
        void Stop();
    }
}
