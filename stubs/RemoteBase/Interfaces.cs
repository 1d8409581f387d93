// Stand-in for the remote interfaces that client and instrument server share (the maker's
// assembly, which can't be had): exactly the members, overloads and events the client calls.
using System;
using System.Collections.Generic;
using System.Drawing;

namespace CYVELIA.AR.Remote.Base.Interfaces
{
    /// <summary>
    /// The instrument itself. Each Start call returns at once and raises its Done event later.
    /// </summary>
    public interface IArrayreaderRemote
    {
        event Action<AsyncStatus> StartInitDone;
        event Action<AsyncStatus> StartShutdownDone;
        event Action<AsyncStatus> StartLoadSampleDone;
        event Action<AsyncStatus> StartUnloadSampleDone;

        InstrumentStatus CurInstrumentStatus { get; }
        Dictionary<string, string> VersionInfo { get; }
        Dictionary<string, string> SystemFolders { get; }
        string InstrumentId { get; }
        bool IsSampleLoaded { get; }
        void StartInit();
        void StartShutdown();
        void StartLoadSample();
        void StartUnloadSample();
    }

    /// <summary>
    /// A mode of the instrument; only an active mode takes calls.
    /// </summary>
    public interface IModeRemote
    {
        void Start();
        void Stop();
    }

    public interface IScanModeRemote : IModeRemote
    {
        event Action<ScanPositionResult> ScanPositionFinished;
        event Action<ScanFinishedResult> ScanFinished;

        void StartScan(string jobId, byte[] methodAsZip);
        void StartScan(string jobId, string microPlate, int mountId, Dictionary<string, string> scanPositions);
        void AbortScan();
        bool IsScanRunning { get; }
        ScanResult GetScanResult(string resultId);
        ImageInfo OpenImage(string imageId);
        void CloseImage();
        byte[] GetImageData();
        byte[] GetImageData(int x, int y, int width, int height);
    }

    public interface ISetupModeRemote : IModeRemote
    {
        event Action<AsyncStatus> StartMoveToScanAreaDone;
        event Action<AsyncStatus> StartMoveWithinScanAreaDone;
        event Action<AsyncStatus> StartMoveZDone;
        event Action<AsyncStatus, long> CameraImageAquiredDone;

        SetupModeParameter Init(string microPlate);
        SetupModeParameter Init(byte[] microPlate);
        void StartMoveToScanArea(int mountId, string scanPos);
        RectangleF ScanViewAreaMm { get; }
        RectangleF ScanAreaMm { get; }
        void StartMoveWithinScanArea(PointF newPosMm);
        PointF CurPosInScanAreaMm { get; }
        float CurZPosMm { get; }
        void StartMoveZ(float newZPosMm);
        ImageResult CameraSnapImage(TimeSpan timeout);
        void StartCamera();
        ImageResult GetImageData(long imageId);
        void FreezeCamera();
        float CurExposureTimeMs { get; }
        void SetExposureTime(float newExposureTimeMs);
        string CurSelectedIllumination { get; }
        void SelectIlluminiation(string newIlluminationId);
    }

    public interface ILibraryModeRemote : IModeRemote
    {
        IEnumerable<string> QueryScanjobResultIds { get; }
        void DeleteScanjobResult(string resultId);
        ScanResult GetScanjobResult(string resultId);
        ImageInfo OpenImage(string resultId, string imageId);
        void CloseImage();
        byte[] GetImageData();
        byte[] GetImageData(int x, int y, int width, int height);
    }
}
