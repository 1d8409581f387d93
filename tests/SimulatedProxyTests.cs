/*
 * Drives the simulated proxy from ClientFactory.CreateSimulatedProxy without hardware. It covers
 * the asynchronous init, tray and shutdown calls, setup-mode moves and settings, and continuous
 * acquisition. Each Start call takes a completion callback, which Wait.For turns into a blocking
 * wait of up to ten seconds. Acquisition callbacks may run on another thread, so every list they
 * fill is read and written under a lock.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Client;
using CYVELIA.AR.Remote.Client.Helper;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The simulated instrument, for use without hardware, through ClientFactory.CreateSimulatedProxy.
    /// </summary>
    public class SimulatedProxyTests
    {
        /// <summary>
        /// The two handlers given to the factory do nothing.
        /// </summary>
        private readonly IClientProxy _proxy = ClientFactory.CreateSimulatedProxy(e => { }, () => { });

        [Fact]
        public void InitShutdownAndTrayCallTheirHandlers()
        {
            Assert.NotNull(Wait.For<AsyncStatus>(_proxy.StartInit));
            Wait.For<AsyncStatus>(_proxy.StartLoadSample);
            Assert.True(_proxy.IsSampleLoaded);
            Wait.For<AsyncStatus>(_proxy.StartUnloadSample);
            Assert.False(_proxy.IsSampleLoaded);
            Assert.NotNull(Wait.For<AsyncStatus>(_proxy.StartShutdown));
        }

        [Fact]
        public void SetupModeMovesAndHoldsItsSettings()
        {
            var setup = _proxy.StartMode<ISetupMode>();
            setup.Init("plate");
            Wait.For<AsyncStatus>(done => setup.StartMoveToScanArea(1, "A1", done));
            Wait.For<AsyncStatus>(done => setup.StartMoveWithinScanArea(new PointF(3, 4), done));
            Wait.For<AsyncStatus>(done => setup.StartMoveZ(1.25f, done));
            // The Z position reads back as the value just moved to.
            Assert.Equal(1.25f, setup.CurZPosMm);
            setup.SetExposureTime(42);
            setup.SelectIlluminiation("Green2");
            Assert.Equal(42f, setup.CurExposureTimeMs);
            Assert.Equal("Green2", setup.CurSelectedIllumination);
            _proxy.StopMode();
        }

        [Fact]
        public void ContinuousAcquisitionDeliversNoiseAndRestartsWithTheNewHandler()
        {
            var setup = _proxy.StartMode<ISetupMode>();
            var first = new List<long>();
            setup.StartContinuousAcquisition((status, id) => { lock (first) first.Add(id); });
            Wait.Until(() => { lock (first) return first.Count >= 3; });
            lock (first)
                Assert.Equal(new long[] { 0, 1, 2 }, first.Take(3));

            var image = setup.GetImageData(0);
            // Frames are 400 by 400 pixels at 8 bits, with every value between 50 and 149.
            Assert.Equal(new uint[] { 400, 400, 8 }, new[] { image.ImageInfo.Width, image.ImageInfo.Height, image.ImageInfo.Bitdepth });
            ushort min, max;
            ImageTools.GetMinMaxPixValue(image.ImageInfo, image.ImageData, out min, out max);
            Assert.InRange(min, 50, 149);
            Assert.InRange(max, min, 149);

            // A new acquisition, after a stop or without one, ends the running loop.
            Func<List<long>, List<long>> restart = previous =>
            {
                var next = new List<long>();
                setup.StartContinuousAcquisition((status, id) => { lock (next) next.Add(id); });
                // Two new frames show that the new loop runs. After two more, the old list must
                // not have grown, which shows the previous loop has ended.
                Wait.Until(() => { lock (next) return next.Count >= 2; });
                int previousCount;
                lock (previous)
                    previousCount = previous.Count;
                Wait.Until(() => { lock (next) return next.Count >= 4; });
                lock (previous)
                    Assert.Equal(previousCount, previous.Count);
                return next;
            };
            setup.StopAcquisition();
            // The inner restart follows StopAcquisition, while the outer one starts as the
            // previous acquisition is still running.
            restart(restart(first));
            _proxy.StopMode();
        }
    }
}
