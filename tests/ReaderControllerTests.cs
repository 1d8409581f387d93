/*
 * Runs ReaderController's commands against a StandInInstrument served through a Zyan host on port
 * 33001. It checks what reaches the instrument: connection results, id and status, tray moves, the
 * method archive a scan writes, the shake pattern and shutdown. xUnit creates a new instance for
 * each test, so every test gets its own instrument, host and controller. Dispose releases the
 * controller's reader before the host. Scan results arrive by event, so ScanAndWait hooks the
 * event before scanning and then fetches the result by the id the event carries.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using CYVELIA.AR.Remote.Base;
using LibReaderControl;
using StandInServer;
using Xunit;
using Zyan.Communication;

namespace Tests
{
    /// <summary>
    /// The controller's jobs, as a script calls them, against the stand-in server hosted in this
    /// process on the port the controller names. The test command sets USERPROFILE and installs
    /// the template method folder.
    /// </summary>
    public class ReaderControllerTests : IDisposable
    {
        private readonly StandInInstrument _instrument = new StandInInstrument("READER-9");
        private readonly ZyanComponentHost _host;
        private readonly ReaderController _controller = new ReaderController();

        public ReaderControllerTests()
        {
            _host = _instrument.Host(33001);
        }

        public void Dispose()
        {
            // m_reader is null when a test never connected or after shutdown has let go of it.
            if (_controller.m_reader != null)
                _controller.m_reader.Dispose();
            _host.Dispose();
        }

        private ScanResult ScanAndWait(bool isSapphire)
        {
            var finished = Wait.For<ScanFinishedResult>(done =>
            {
                // Subscribing before scan is called keeps a quickly finished scan from being
                // missed.
                _instrument.ScanMode.ScanFinished += done;
                _controller.scan("C-17", 0.5f, 100, 200, 300, isSapphire);
            });
            return _instrument.ScanMode.GetScanResult(finished.ResultId);
        }

        [Fact]
        public void ConnectReturnsZeroOnlyForANewConnection()
        {
            Assert.Equal(0, _controller.connect());
            // A second connect on a live connection returns 1.
            Assert.Equal(1, _controller.connect());
            // The next call connects anew and lets go of the first connection.
            var first = _controller.m_reader;
            Assert.Equal(0, _controller.connect());
            // Using the first reader after the reconnect throws, showing that it was released.
            Assert.ThrowsAny<Exception>(() => first.InstrumentId);

            _host.Dispose();
            // With the host gone, a fresh controller cannot connect and also gets 1.
            Assert.Equal(1, new ReaderController().connect());
        }

        [Fact]
        public void ReaderIdAndStatus()
        {
            _controller.connect();
            Assert.Equal("READER-9", _controller.get_reader_id());
            Assert.Equal("Ready", _controller.get_reader_status());
        }

        [Fact]
        public void CloseAndOpenTrayLoadAndUnloadTheSample()
        {
            _controller.connect();
            _controller.close_tray();
            Assert.True(_instrument.IsSampleLoaded);
            _controller.open_tray();
            Assert.False(_instrument.IsSampleLoaded);
        }

        [Fact]
        public void ScanSendsTheFilledMethodAndScansAgainAfterATrayMove()
        {
            _controller.connect();
            var result = ScanAndWait(true);
            // With isSapphire true, the instrument runs Prism3Job over the twelve areas A1 to D3.
            Assert.Equal("Prism3Job", result.JobId);
            Assert.Equal(12, result.ImageIds.Length);

            string zipPath = Path.Combine(Environment.GetEnvironmentVariable("USERPROFILE"), "Documents", "NaicaMethod.zip");
            using (var zip = ZipFile.OpenRead(zipPath))
            {
                Func<string, string> read = name => new StreamReader(zip.GetEntry(name).Open()).ReadToEnd();
                Assert.Equal(new[] { "Remote.svexp", "Remote.svmpd", "Remote.svsjd" }, zip.Entries.Select(e => e.Name).OrderBy(n => n));
                // The colour arguments 100, 200, 300 are written as Red=100, Blue=200, Green=300,
                // so their order differs from the order of the lines in the file.
                Assert.Equal("ScanAreas=A1 A2 A3 B1 B2 B3 C1 C2 C3 D1 D2 D3\nZ=0.5\nRed=100\nGreen=300\nBlue=200\n", read("Remote.svmpd"));
                Assert.Equal("Red=100\nGreen=300\nBlue=200\n", read("Remote.svexp"));
                Assert.Equal("ChamberId=C-17\n", read("Remote.svsjd"));
            }

            _controller.open_tray();
            _controller.close_tray();
            // After the tray is opened and closed again, a scan with isSapphire false yields 48
            // images.
            Assert.Equal(48, ScanAndWait(false).ImageIds.Length);
        }

        [Fact]
        public void ShakeSweepsTheScanAreaAndReturnsToScanMode()
        {
            _controller.connect();
            _controller.shake(true, 1);

            Assert.Equal(new[] { "A1" }, _instrument.SetupMode.AreaMoves);
            // All 72 point moves fall inside the rectangle at (10, 10) spanning 120.6 by 80.4, and
            // the only area move is to A1.
            Assert.Equal(72, _instrument.SetupMode.PointMoves.Count);
            Assert.All(_instrument.SetupMode.PointMoves, p => Assert.True(new RectangleF(10, 10, 120.6f, 80.4f).Contains(p)));
            // After shaking, the controller again holds a scan mode and no scan is left running.
            Assert.NotNull(_controller.m_scan_mode);
            Assert.False(_instrument.ScanMode.IsScanRunning);
        }

        [Fact]
        public void ShutdownShutsTheReaderDownAndLetsGoOfIt()
        {
            _controller.connect();
            _controller.shutdown();
            // The reader may be released only after shutdown returns, so the test polls for it.
            Wait.Until(() => _controller.m_reader == null);
            Assert.False(_controller.m_connected);
            Assert.Equal(InstrumentStatus.ShutDown, _instrument.CurInstrumentStatus);
        }
    }
}
