// Stand-in for the instrument's remote server (a device's server, not rebuilt): its modes.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Base.Interfaces;

namespace StandInServer
{
    /// <summary>
    /// A mode refuses its calls while it is not active.
    /// </summary>
    public abstract class StandInMode : IModeRemote
    {
        protected readonly StandInInstrument _instrument;
        private volatile bool _active;

        protected StandInMode(StandInInstrument instrument)
        {
            _instrument = instrument;
        }

        public virtual void Start()
        {
            _active = true;
        }

        public virtual void Stop()
        {
            _active = false;
        }

        protected T Checked<T>(T value)
        {
            CheckActive();
            return value;
        }

        protected void CheckActive()
        {
            if (!_active)
                throw new InvalidOperationException(GetType().Name + " is not active.");
        }
    }

    /// <summary>
    /// Reads the stored images of scan results: one image is open at a time.
    /// </summary>
    public abstract class StandInResultMode : StandInMode
    {
        private ImageResult _openImage;

        protected StandInResultMode(StandInInstrument instrument)
            : base(instrument)
        {
        }

        protected ImageInfo Open(string key)
        {
            CheckActive();
            lock (_instrument.Results)
                _openImage = _instrument.Images[key];
            return _openImage.ImageInfo;
        }

        public void CloseImage()
        {
            CheckActive();
            _openImage = null;
        }

        public byte[] GetImageData()
        {
            return Opened().ImageData;
        }

        /// <summary>
        /// The region's rows, packed one after another.
        /// </summary>
        public byte[] GetImageData(int x, int y, int width, int height)
        {
            var image = Opened();
            var info = image.ImageInfo;
            if (x < 0 || y < 0 || width < 0 || height < 0 || x + width > info.Width || y + height > info.Height)
                throw new ArgumentOutOfRangeException("width", "The region lies outside the image.");
            int bytesPerPixel = (int)info.BytesPerPixel, rowLength = width * bytesPerPixel;
            var data = new byte[rowLength * height];
            for (int row = 0; row < height; row++)
                Buffer.BlockCopy(image.ImageData, ((y + row) * (int)info.Width + x) * bytesPerPixel, data, row * rowLength, rowLength);
            return data;
        }

        protected ScanResult Result(string resultId)
        {
            CheckActive();
            lock (_instrument.Results)
                return _instrument.Results[resultId];
        }

        private ImageResult Opened()
        {
            CheckActive();
            if (_openImage == null)
                throw new InvalidOperationException("No image is open.");
            return _openImage;
        }
    }

    /// <summary>
    /// Scans in the background, one image per scan area, and keeps each scan's result.
    /// </summary>
    public class StandInScanMode : StandInResultMode, IScanModeRemote
    {
        private volatile bool _running;
        private volatile bool _abort;
        private int _lastResultId;
        private string _latestResultId;

        public StandInScanMode(StandInInstrument instrument)
            : base(instrument)
        {
        }

        public event Action<ScanPositionResult> ScanPositionFinished;
        public event Action<ScanFinishedResult> ScanFinished;

        public bool IsScanRunning
        {
            get { return Checked(_running); }
        }

        /// <summary>
        /// Scans the plate (.svmpd) that the zipped method holds.
        /// </summary>
        public void StartScan(string jobId, byte[] methodAsZip)
        {
            CheckActive();
            using (var zip = new ZipArchive(new MemoryStream(methodAsZip)))
            {
                var entry = zip.Entries.FirstOrDefault(e => e.Name.EndsWith(".svmpd", StringComparison.OrdinalIgnoreCase));
                if (entry == null)
                    throw new InvalidDataException("The method holds no plate (.svmpd).");
                using (var reader = new StreamReader(entry.Open()))
                {
                    var plate = new Plate(reader.ReadToEnd());
                    Scan(jobId, plate, plate.ScanAreas);
                }
            }
        }

        /// <summary>
        /// Scans the areas named by the keys of scanPositions, on the plate file given.
        /// </summary>
        public void StartScan(string jobId, string microPlate, int mountId, Dictionary<string, string> scanPositions)
        {
            CheckActive();
            Scan(jobId, Plate.Load(microPlate), scanPositions.Keys.ToArray());
        }

        private void Scan(string jobId, Plate plate, string[] areas)
        {
            if (_running)
                throw new InvalidOperationException("A scan is running.");
            var result = new ScanResult { ResultId = "R" + Interlocked.Increment(ref _lastResultId), JobId = jobId, ImageIds = areas };
            lock (_instrument.Results)
                _instrument.Results[result.ResultId] = result;
            _latestResultId = result.ResultId;
            _running = true;
            _abort = false;
            _instrument.CurInstrumentStatus = InstrumentStatus.Busy;
            double exposure = plate.Number("Red") + plate.Number("Green") + plate.Number("Blue");

            new Thread(delegate ()
            {
                var done = new List<string>();
                foreach (var area in areas.TakeWhile(a => !_abort))
                {
                    Thread.Sleep(10);
                    lock (_instrument.Results)
                        _instrument.Images[result.ResultId + "/" + area] = Plate.Image(exposure / 10 + 64 * done.Count);
                    done.Add(area);
                    var position = new ScanPositionResult { ResultId = result.ResultId, ImageId = area };
                    StandInInstrument.Raise(() => { if (ScanPositionFinished != null) ScanPositionFinished(position); });
                }
                result.ImageIds = done.ToArray();
                _instrument.CurInstrumentStatus = InstrumentStatus.Ready;
                _running = false;
                var finished = new ScanFinishedResult { ResultId = result.ResultId, Aborted = _abort };
                StandInInstrument.Raise(() => { if (ScanFinished != null) ScanFinished(finished); });
            }) { IsBackground = true }.Start();
        }

        public void AbortScan()
        {
            CheckActive();
            _abort = true;
        }

        public ScanResult GetScanResult(string resultId)
        {
            return Result(resultId);
        }

        /// <summary>
        /// Opens an image of the latest scan.
        /// </summary>
        public ImageInfo OpenImage(string imageId)
        {
            return Open(_latestResultId + "/" + imageId);
        }
    }

    /// <summary>
    /// The stored scan results.
    /// </summary>
    public class StandInLibraryMode : StandInResultMode, ILibraryModeRemote
    {
        public StandInLibraryMode(StandInInstrument instrument)
            : base(instrument)
        {
        }

        public IEnumerable<string> QueryScanjobResultIds
        {
            get
            {
                CheckActive();
                lock (_instrument.Results)
                    return _instrument.Results.Keys.ToList();
            }
        }

        public ScanResult GetScanjobResult(string resultId)
        {
            return Result(resultId);
        }

        public void DeleteScanjobResult(string resultId)
        {
            CheckActive();
            lock (_instrument.Results)
            {
                foreach (var imageId in _instrument.Results[resultId].ImageIds)
                    _instrument.Images.Remove(resultId + "/" + imageId);
                _instrument.Results.Remove(resultId);
            }
        }

        public ImageInfo OpenImage(string resultId, string imageId)
        {
            return Open(resultId + "/" + imageId);
        }
    }

    /// <summary>
    /// Stage, focus, camera and illumination. The scan area lies inside the view area; moves are
    /// kept so that a caller can see them.
    /// </summary>
    public class StandInSetupMode : StandInMode, ISetupModeRemote
    {
        private static readonly string[] Illuminations = { "Red", "Green", "Blue" };
        private readonly Dictionary<long, ImageResult> _cameraImages = new Dictionary<long, ImageResult>();
        private Timer _camera;
        private long _lastImageId;
        private PointF _curPos = new PointF(10, 10);
        private float _curZPosMm;
        private float _curExposureTimeMs = 100;
        private string _curIllumination = Illuminations[0];

        public StandInSetupMode(StandInInstrument instrument)
            : base(instrument)
        {
            AreaMoves = new List<string>();
            PointMoves = new List<PointF>();
        }

        public event Action<AsyncStatus> StartMoveToScanAreaDone;
        public event Action<AsyncStatus> StartMoveWithinScanAreaDone;
        public event Action<AsyncStatus> StartMoveZDone;
        public event Action<AsyncStatus, long> CameraImageAquiredDone;

        public List<string> AreaMoves { get; private set; }
        public List<PointF> PointMoves { get; private set; }
        public int ZMoves { get; private set; }

        public RectangleF ScanViewAreaMm
        {
            get { return Checked(new RectangleF(0, 0, 140, 100)); }
        }

        public RectangleF ScanAreaMm
        {
            get { return Checked(new RectangleF(10, 10, 120.6f, 80.4f)); }
        }

        public PointF CurPosInScanAreaMm
        {
            get { return Checked(_curPos); }
        }

        public float CurZPosMm
        {
            get { return Checked(_curZPosMm); }
        }

        public float CurExposureTimeMs
        {
            get { return Checked(_curExposureTimeMs); }
        }

        public string CurSelectedIllumination
        {
            get { return Checked(_curIllumination); }
        }

        public SetupModeParameter Init(string microPlate)
        {
            CheckActive();
            return Parameter(Plate.Load(microPlate));
        }

        public SetupModeParameter Init(byte[] microPlate)
        {
            CheckActive();
            return Parameter(new Plate(Encoding.UTF8.GetString(microPlate)));
        }

        private SetupModeParameter Parameter(Plate plate)
        {
            return new SetupModeParameter
            {
                AvailableMountIds = new[] { 1 },
                AvailableIlluminations = Illuminations,
                AvailableScanAreas = plate.ScanAreas,
                ExposureTimeRangeMinMs = 1,
                ExposureTimeRangeMaxMs = 10000,
                ZRangeMinMm = 0,
                ZRangeMaxMm = 2
            };
        }

        /// <summary>
        /// Goes to the corner of the area: areas are 9 mm apart, rows lettered from A, columns
        /// numbered from 1.
        /// </summary>
        public void StartMoveToScanArea(int mountId, string scanPos)
        {
            CheckActive();
            _curPos = new PointF(10 + 9 * (int.Parse(scanPos.Substring(1)) - 1), 10 + 9 * (scanPos[0] - 'A'));
            lock (AreaMoves)
                AreaMoves.Add(scanPos);
            StandInInstrument.Done(StartMoveToScanAreaDone);
        }

        public void StartMoveWithinScanArea(PointF newPosMm)
        {
            if (!ScanAreaMm.Contains(newPosMm))
                throw new ArgumentOutOfRangeException("newPosMm");
            _curPos = newPosMm;
            lock (PointMoves)
                PointMoves.Add(newPosMm);
            StandInInstrument.Done(StartMoveWithinScanAreaDone);
        }

        public void StartMoveZ(float newZPosMm)
        {
            CheckActive();
            if (newZPosMm < 0 || newZPosMm > 2)
                throw new ArgumentOutOfRangeException("newZPosMm");
            _curZPosMm = newZPosMm;
            ZMoves++;
            StandInInstrument.Done(StartMoveZDone);
        }

        public void SetExposureTime(float newExposureTimeMs)
        {
            CheckActive();
            _curExposureTimeMs = newExposureTimeMs;
        }

        public void SelectIlluminiation(string newIlluminationId)
        {
            CheckActive();
            _curIllumination = newIlluminationId;
        }

        /// <summary>
        /// Brighter with exposure, with each illumination in turn, and across the stage and focus.
        /// </summary>
        public ImageResult CameraSnapImage(TimeSpan timeout)
        {
            CheckActive();
            return Snap();
        }

        private ImageResult Snap()
        {
            return Plate.Image(_curExposureTimeMs / 10 * (1 + Array.IndexOf(Illuminations, _curIllumination)) + _curPos.X + _curPos.Y + 100 * _curZPosMm);
        }

        public void StartCamera()
        {
            CheckActive();
            FreezeCamera();
            _camera = new Timer(delegate
            {
                var image = Snap();
                long imageId;
                lock (_cameraImages)
                    _cameraImages[imageId = ++_lastImageId] = image;
                StandInInstrument.Raise(() => { if (CameraImageAquiredDone != null) CameraImageAquiredDone(new AsyncStatus(), imageId); });
            }, null, 100, 100);
        }

        public void FreezeCamera()
        {
            if (_camera != null)
                _camera.Dispose();
            _camera = null;
        }

        public ImageResult GetImageData(long imageId)
        {
            CheckActive();
            lock (_cameraImages)
                return _cameraImages[imageId];
        }

        public override void Stop()
        {
            FreezeCamera();
            base.Stop();
        }
    }
}
