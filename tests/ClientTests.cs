using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Client;
using StandInServer;
using Xunit;
using Zyan.Communication;

namespace Tests
{
    /// <summary>
    /// The client library's jobs, through ClientFactory.Connect, against the stand-in server
    /// hosted in this process.
    /// </summary>
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Nothing listens on Port + 1, so connecting there is expected to fail with a
        /// SocketException.
        /// </summary>
        private const int Port = 33011;
        /// <summary>
        /// The three scan areas here, A1, A2 and B1, are the positions the tests expect from a scan
        /// and the areas setup mode offers after Init.
        /// </summary>
        private const string PlateText = "ScanAreas=A1 A2 B1\nRed=100\nGreen=200\nBlue=300\n";
        /// <summary>
        /// This id is the one the connected proxy is expected to report as InstrumentId.
        /// </summary>
        private readonly StandInInstrument _instrument = new StandInInstrument("AR-TEST-7");
        private readonly ZyanComponentHost _host;
        private readonly IClientProxy _proxy;
        /// <summary>
        /// Filled by the error callback given to Connect and read under the same lock in the last
        /// test.
        /// </summary>
        private readonly List<Exception> _errors = new List<Exception>();
        /// <summary>
        /// Set by the connection-closed callback given to Connect; the last test expects it set
        /// once the host has been disposed.
        /// </summary>
        private bool _connectionClosed;

        public ClientTests()
        {
            _host = _instrument.Host(Port);
            // The last two arguments are the error and connection-closed callbacks; the failing
            // connect in the first test passes null for both.
            _proxy = ClientFactory.Connect("localhost", Port, 2000, e => { lock (_errors) _errors.Add(e); }, () => _connectionClosed = true);
        }

        public void Dispose()
        {
            _proxy.Dispose();
            _host.Dispose();
        }

        private interface IOtherMode : IMode
        {
        }

        /// <summary>
        /// Rewrites the same temp file on each call, so every caller gets the plate text above.
        /// </summary>
        private static string PlateFile()
        {
            string path = Path.Combine(Path.GetTempPath(), "client-test-plate.svmpd");
            File.WriteAllText(path, PlateText);
            return path;
        }

        /// <summary>
        /// Builds a method archive in memory: Remote.svsjd always, Remote.svmpd only when withPlate
        /// is true. Without the plate entry, StartScan is expected to throw InvalidDataException.
        /// </summary>
        private static MemoryStream MethodZip(bool withPlate)
        {
            var zipStream = new MemoryStream();
            // The true leaveOpen argument keeps zipStream usable after the archive is disposed,
            // which writes out the archive.
            using (var zip = new ZipArchive(zipStream, ZipArchiveMode.Create, true))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("Remote.svsjd").Open()))
                    writer.Write("ChamberId=T1");
                if (withPlate)
                    using (var writer = new StreamWriter(zip.CreateEntry("Remote.svmpd").Open()))
                        writer.Write(PlateText);
            }
            // Rewound so the reader starts at the archive's first byte instead of its end.
            zipStream.Position = 0;
            return zipStream;
        }

        /// <summary>
        /// Always uses job id "job-1", which the library test checks, and adds each reported
        /// position's ImageId to the list.
        /// </summary>
        private ScanFinishedResult RunScan(IScanMode scanMode, List<string> positions)
        {
            return Wait.For<ScanFinishedResult>(done => scanMode.StartScan("job-1", MethodZip(true), p => positions.Add(p.ImageId), done));
        }

        [Fact]
        public void ConnectGivesTheInstrumentInfo()
        {
            Assert.Equal("AR-TEST-7", _proxy.InstrumentId);
            Assert.True(_proxy.VersionInfo.ContainsKey("Server"));
            Assert.NotEmpty(_proxy.SystemFolders);
            // A freshly hosted instrument has not been initialized yet.
            Assert.Equal(InstrumentStatus.NotInitialized, _proxy.CurInstrumentStatus);
            Assert.ThrowsAny<SocketException>(() => ClientFactory.Connect("localhost", Port + 1, 2000, null, null));
        }

        [Fact]
        public void InitAndShutdownCallTheirHandlers()
        {
            Assert.Null(Wait.For<AsyncStatus>(_proxy.StartInit).Exception);
            Assert.Equal(InstrumentStatus.Ready, _proxy.CurInstrumentStatus);
            Assert.Null(Wait.For<AsyncStatus>(_proxy.StartShutdown).Exception);
            Assert.Equal(InstrumentStatus.ShutDown, _proxy.CurInstrumentStatus);
        }

        [Fact]
        public void SampleTrayIsRefusedWhileAModeIsActive()
        {
            Wait.For<AsyncStatus>(_proxy.StartLoadSample);
            Assert.True(_proxy.IsSampleLoaded);
            // A done handler may read the proxy's properties.
            Assert.False(Wait.For<bool>(done => _proxy.StartUnloadSample(s => done(_proxy.IsSampleLoaded))));

            // Once a mode is active, loading and unloading fail at the call itself rather than
            // through the handler.
            _proxy.StartMode<IScanMode>();
            Assert.Throws<ClientSideException>(() => _proxy.StartLoadSample(s => { }));
            Assert.Throws<ClientSideException>(() => _proxy.StartUnloadSample(s => { }));
        }

        [Fact]
        public void OneModeAtATime()
        {
            _proxy.StartMode<IScanMode>();
            Assert.Throws<ClientSideException>(() => _proxy.StartMode<ISetupMode>());
            _proxy.StopMode();
            Assert.Throws<NotImplementedException>(() => _proxy.StartMode<IOtherMode>());
            // The library is empty because this test's fresh host has run no scan.
            Assert.Empty(_proxy.StartMode<ILibraryMode>().QueryScanjobResultIds);
        }

        [Fact]
        public void ScanWithMethodZipReportsEachPositionThenItsResult()
        {
            var scanMode = _proxy.StartMode<IScanMode>();
            var positions = new List<string>();
            var finished = RunScan(scanMode, positions);

            Assert.Equal(new[] { "A1", "A2", "B1" }, positions);
            Assert.False(finished.Aborted);
            Assert.False(scanMode.IsScanRunning);
            Assert.Equal(new[] { "A1", "A2", "B1" }, scanMode.GetScanResult(finished.ResultId).ImageIds);
            var info = scanMode.OpenImage("A2");
            Assert.Equal(new uint[] { 64, 48, 12 }, new[] { info.Width, info.Height, info.Bitdepth });
            var image = scanMode.GetImageData();
            // Two bytes a pixel: 64 * 48 * 2 = 6144 bytes for the whole image.
            Assert.Equal(64 * 48 * 2, image.Length);
            // The region's rows are packed: its second row starts at image row 3, column 1.
            var region = scanMode.GetImageData(1, 2, 3, 4);
            Assert.Equal(3 * 4 * 2, region.Length);
            // Image row 3, column 1 starts at byte (3 * 64 + 1) * 2 = 386 of the full image; in
            // the region the first row takes 3 pixels * 2 bytes = 6 bytes, so both sides compare
            // the same 3 pixels.
            Assert.Equal(image.Skip((3 * 64 + 1) * 2).Take(6), region.Skip(6).Take(6));
            scanMode.CloseImage();
            // After CloseImage no image is open, so reading data is expected to fail.
            Assert.ThrowsAny<Exception>(() => scanMode.GetImageData());
        }

        [Fact]
        public void ScanByPlateCanBeAbortedAndAMethodNeedsAPlate()
        {
            var scanMode = _proxy.StartMode<IScanMode>();
            var positions = new List<string>();
            var finished = Wait.For<ScanFinishedResult>(done =>
                scanMode.StartScan("job-2", PlateFile(), 1, new Dictionary<string, string> { { "B1", "" } }, p => positions.Add(p.ImageId), done));
            Assert.Equal(new[] { "B1" }, positions);

            finished = Wait.For<ScanFinishedResult>(done =>
            {
                // The test expects this scan of fifty areas, A1 to A50, to still be running when
                // StartScan returns, and AbortScan to end it with fewer than 50 images.
                scanMode.StartScan("job-3", PlateFile(), 1, Enumerable.Range(1, 50).ToDictionary(i => "A" + i, i => ""), p => { }, done);
                Assert.True(scanMode.IsScanRunning);
                scanMode.AbortScan();
            });
            Assert.True(finished.Aborted);
            Assert.True(scanMode.GetScanResult(finished.ResultId).ImageIds.Length < 50);

            // The archive has no plate entry.
            Assert.Throws<InvalidDataException>(() => scanMode.StartScan("job-4", MethodZip(false), p => { }, r => { }));
        }

        [Fact]
        public void SetupModeMovesTakesImagesAndChecksItsRanges()
        {
            var setup = _proxy.StartMode<ISetupMode>();
            // Init is given the plate path with its extension removed; the later Init from a
            // stream replaces the areas with C3 alone.
            setup.Init(Path.ChangeExtension(PlateFile(), null));
            Assert.Equal(new[] { "A1", "A2", "B1" }, setup.AvailableScanAreas);
            setup.Init(new MemoryStream(Encoding.UTF8.GetBytes("ScanAreas=C3\n")));
            Assert.Equal(new[] { "C3" }, setup.AvailableScanAreas);
            Assert.Equal(new[] { 1 }, setup.AvailableMounts);
            // Z ranges from 0 to 2 mm and exposure from 1 to 10000 ms; the range checks below use
            // values just outside them.
            Assert.Equal(new[] { 0f, 2f, 1f, 10000f }, new[] { setup.GetZRangeMinMm, setup.GetZRangeMaxMm, setup.ExposureTimeRangeMinMs, setup.ExposureTimeRangeMaxMs });

            Assert.Null(Wait.For<AsyncStatus>(done => setup.StartMoveToScanArea(1, "C3", done)).Exception);
            Assert.Null(Wait.For<AsyncStatus>(done => setup.StartMoveWithinScanArea(new PointF(50, 50), done)).Exception);
            Assert.Null(Wait.For<AsyncStatus>(done => setup.StartMoveZ(1.5f, done)).Exception);
            Assert.Equal(1.5f, setup.CurZPosMm);
            // The server-side setup mode records the moves it received, which shows the calls
            // reached it.
            Assert.Equal(new[] { "C3" }, _instrument.SetupMode.AreaMoves);
            Assert.Equal(new[] { new PointF(50, 50) }, _instrument.SetupMode.PointMoves);

            // A1 is no longer an area after the second Init, mount 2 is not offered, 2.5 mm
            // exceeds the 2 mm maximum, 0 ms is under the 1 ms minimum and UV is refused; each is
            // thrown by the call itself.
            Assert.Throws<ArgumentOutOfRangeException>(() => setup.StartMoveToScanArea(1, "A1", s => { }));
            Assert.Throws<ArgumentOutOfRangeException>(() => setup.StartMoveToScanArea(2, "C3", s => { }));
            Assert.Throws<ArgumentOutOfRangeException>(() => setup.StartMoveWithinScanArea(new PointF(5, 50), s => { }));
            Assert.Throws<ArgumentOutOfRangeException>(() => setup.StartMoveZ(2.5f, s => { }));
            Assert.Throws<ArgumentOutOfRangeException>(() => setup.SetExposureTime(0));
            Assert.Throws<ArgumentOutOfRangeException>(() => setup.SelectIlluminiation("UV"));

            setup.SetExposureTime(250);
            setup.SelectIlluminiation("Green");
            Assert.Equal(250f, setup.CurExposureTimeMs);
            Assert.Equal("Green", setup.CurSelectedIllumination);
            var snap = setup.SingleImageAcquisiton(TimeSpan.FromSeconds(1));
            Assert.Equal(12u, snap.ImageInfo.Bitdepth);

            // Returns the id given to the first acquisition callback; that image must have as many
            // bytes as the single snapshot.
            long imageId = Wait.For<long>(acquired => setup.StartContinuousAcquisition((status, id) => acquired(id)));
            Assert.Equal(snap.ImageData.Length, setup.GetImageData(imageId).ImageData.Length);
            setup.StopAcquisition();
        }

        [Fact]
        public void LibraryListsReadsAndDeletesAFinishedScan()
        {
            var finished = RunScan(_proxy.StartMode<IScanMode>(), new List<string>());
            // Stopped first, since starting another mode while one is active is refused.
            _proxy.StopMode();

            var library = _proxy.StartMode<ILibraryMode>();
            Assert.Equal(new[] { finished.ResultId }, library.QueryScanjobResultIds);
            Assert.Equal("job-1", library.GetScanjobResult(finished.ResultId).JobId);
            Assert.Equal(48u, library.OpenImage(finished.ResultId, "B1").Height);
            Assert.Equal(64 * 48 * 2, library.GetImageData().Length);
            // A region 2 pixels wide and 1 row high at two bytes a pixel gives 2 * 2 = 4 bytes.
            Assert.Equal(2 * 2, library.GetImageData(0, 0, 2, 1).Length);
            library.CloseImage();
            library.DeleteScanjobResult(finished.ResultId);
            Assert.Empty(library.QueryScanjobResultIds);
            // The deleted result can no longer be read.
            Assert.ThrowsAny<Exception>(() => library.GetScanjobResult(finished.ResultId));
        }

        [Fact]
        public void HandlerErrorsAndALostServerAreReported()
        {
            // The handler's exception is expected to reach the error callback given to Connect
            // instead of escaping; the test waits until it appears there.
            _proxy.StartInit(status => { throw new InvalidOperationException("handler failed"); });
            Wait.Until(() => { lock (_errors) return _errors.Any(e => e.Message == "handler failed"); });

            // With the host gone, the next remote read is expected to throw, and by then the
            // closed callback has run.
            _host.Dispose();
            Assert.ThrowsAny<Exception>(() => _proxy.InstrumentId);
            Assert.True(_connectionClosed);
        }
    }
}
