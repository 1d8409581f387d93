// Stand-in for the instrument's remote server, which commands a device and is not rebuilt. It
// lets the client run: its answers are computed from what it is given, and its geometry and
// limits are a device's constants.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Base.Interfaces;
using Zyan.Communication;

namespace StandInServer
{
    /// <summary>
    /// The instrument, holding the stored scan results that its modes share.
    /// </summary>
    public class StandInInstrument : IArrayreaderRemote
    {
        /// <summary>
        /// Events are raised one after another on this queue, never inside the call that causes
        /// them, so the host answers that call first.
        /// </summary>
        private static readonly TaskFactory _events = new TaskFactory(new LimitedConcurrencyLevelTaskScheduler(1));

        internal readonly Dictionary<string, ScanResult> Results = new Dictionary<string, ScanResult>();
        internal readonly Dictionary<string, ImageResult> Images = new Dictionary<string, ImageResult>();

        public StandInInstrument(string instrumentId)
        {
            InstrumentId = instrumentId;
            ScanMode = new StandInScanMode(this);
            SetupMode = new StandInSetupMode(this);
            LibraryMode = new StandInLibraryMode(this);
        }

        public StandInScanMode ScanMode { get; private set; }
        public StandInSetupMode SetupMode { get; private set; }
        public StandInLibraryMode LibraryMode { get; private set; }

        /// <summary>
        /// Serves the instrument and its modes on the loopback port under ArrayReaderRemote2.
        /// </summary>
        public ZyanComponentHost Host(int port)
        {
            var host = new ZyanComponentHost("ArrayReaderRemote2", port);
            host.RegisterComponent<IArrayreaderRemote>(this);
            host.RegisterComponent<IScanModeRemote>(ScanMode);
            host.RegisterComponent<ISetupModeRemote>(SetupMode);
            host.RegisterComponent<ILibraryModeRemote>(LibraryMode);
            return host;
        }

        internal static void Raise(Action raise)
        {
            _events.StartNew(raise);
        }

        internal static void Done(Action<AsyncStatus> handlers)
        {
            if (handlers != null)
                Raise(() => handlers(new AsyncStatus()));
        }

        public event Action<AsyncStatus> StartInitDone;
        public event Action<AsyncStatus> StartShutdownDone;
        public event Action<AsyncStatus> StartLoadSampleDone;
        public event Action<AsyncStatus> StartUnloadSampleDone;

        public InstrumentStatus CurInstrumentStatus { get; internal set; }
        public string InstrumentId { get; private set; }
        public bool IsSampleLoaded { get; private set; }

        public Dictionary<string, string> VersionInfo
        {
            get { return new Dictionary<string, string> { { "Server", "stand-in 1.0" }, { "Device", "none" } }; }
        }

        public Dictionary<string, string> SystemFolders
        {
            get { return new Dictionary<string, string> { { "Results", Path.Combine(Path.GetTempPath(), "stand-in-results") } }; }
        }

        public void StartInit()
        {
            CurInstrumentStatus = InstrumentStatus.Ready;
            Done(StartInitDone);
        }

        public void StartShutdown()
        {
            CurInstrumentStatus = InstrumentStatus.ShutDown;
            Done(StartShutdownDone);
        }

        public void StartLoadSample()
        {
            IsSampleLoaded = true;
            Done(StartLoadSampleDone);
        }

        public void StartUnloadSample()
        {
            IsSampleLoaded = false;
            Done(StartUnloadSampleDone);
        }
    }

    /// <summary>
    /// A plate file: Key=Value lines; ScanAreas lists the scan areas separated by spaces, and Red,
    /// Green and Blue are exposures.
    /// </summary>
    internal class Plate
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public Plate(string text)
        {
            foreach (var line in text.Split('\n').Where(l => l.Contains('=')))
                _values[line.Substring(0, line.IndexOf('=')).Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
        }

        /// <summary>
        /// Reads the plate file, with .svmpd added when the path as given names no file.
        /// </summary>
        public static Plate Load(string path)
        {
            return new Plate(File.ReadAllText(File.Exists(path) ? path : path + ".svmpd"));
        }

        public string[] ScanAreas
        {
            get { return (_values.ContainsKey("ScanAreas") ? _values["ScanAreas"] : "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries); }
        }

        /// <summary>
        /// A number of the plate, or 0 when it is missing or not a number.
        /// </summary>
        public double Number(string key)
        {
            double value;
            return _values.ContainsKey(key) && double.TryParse(_values[key], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value) ? value : 0;
        }

        /// <summary>
        /// A small 12-bit image, 16-bit little-endian, whose pixels rise from the given level.
        /// </summary>
        public static ImageResult Image(double level)
        {
            const int width = 64, height = 48;
            var data = new byte[width * height * 2];
            for (int i = 0; i < width * height; i++)
            {
                int value = (int)Math.Min(4095, Math.Max(0, level + i % width + i / width));
                data[2 * i] = (byte)value;
                data[2 * i + 1] = (byte)(value >> 8);
            }
            return new ImageResult(new ImageInfo(width, height, 12, 5), data);
        }
    }
}
