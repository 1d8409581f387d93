/*
 * Connects to an instrument server, waits for initialisation, enters setup mode with the plate
 * file given, moves to its first mount and scan area, and takes one image. It prints the image's
 * size and pixel statistics and saves it as a PNG. Each asynchronous step signals one shared event
 * that the main thread waits on.
 */
using System;
using System.Drawing.Imaging;
using System.Linq;
using System.Threading;
using CYVELIA.AR.Remote.Client;
using CYVELIA.AR.Remote.Client.Helper;

namespace ClientExample
{
    /// <summary>
    /// Uses the client library as its callers do: mono ClientExample.exe host port plate.svmpd image.png
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            // An AutoResetEvent resets itself when WaitOne returns, so one event serves both the
            // init wait and the move wait, each for up to five seconds.
            var done = new AutoResetEvent(false);
            using (var proxy = ClientFactory.Connect(args[0], int.Parse(args[1]), 2000, e => Console.WriteLine("Error: " + e.Message), () => Console.WriteLine("Connection closed")))
            {
                proxy.StartInit(status => done.Set());
                done.WaitOne(5000);
                Console.WriteLine("Instrument {0}, status {1}", proxy.InstrumentId, proxy.CurInstrumentStatus);

                var setup = proxy.StartMode<ISetupMode>();
                setup.Init(args[2]);
                string area = setup.AvailableScanAreas.First();
                setup.StartMoveToScanArea(setup.AvailableMounts.First(), area, status => done.Set());
                done.WaitOne(5000);

                var image = setup.SingleImageAcquisiton(TimeSpan.FromSeconds(5));
                ushort min, max;
                ImageTools.GetMinMaxPixValue(image.ImageInfo, image.ImageData, out min, out max);
                Console.WriteLine("Image at {0}: {1} x {2}, {3} bit, mean {4:F1}, min {5}, max {6}", area, image.ImageInfo.Width, image.ImageInfo.Height,
                    image.ImageInfo.Bitdepth, ImageTools.GetMeanPixValue(image.ImageInfo, image.ImageData), min, max);
                using (var bitmap = ImageTools.ConvertRawImg2Bitmap8Bpp(image.ImageInfo, image.ImageData, min, max))
                    bitmap.Save(args[3], ImageFormat.Png);
                Console.WriteLine("Saved {0}", args[3]);
                // Leaves setup mode before the using block disposes the proxy.
                proxy.StopMode();
            }
        }
    }
}
