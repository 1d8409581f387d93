/*
 * Imitates setup mode without hardware: moves, exposure and illumination only record the requested
 * value and report success at once through the callback, with no range checks. Continuous
 * acquisition runs a loop on a shared one-at-a-time task factory that reports a new image id about
 * every 100 ms. The loop runs until its cancellation source is cancelled by a restart,
 * StopAcquisition, Stop or Dispose. GetImageData ignores the id and returns fresh random noise.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

using CYVELIA.AR.Remote.Base;

namespace CYVELIA.AR.Remote.Client.Modes
{
    internal class SimulatedSetupMode : ISetupMode, ISimulationMode
    {
        /// <summary>
        /// Static, so all instances share one worker: a loop started by one instance waits until
        /// any other instance's loop is cancelled.
        /// </summary>
        private static readonly TaskFactory _taskFactory = new TaskFactory( new LimitedConcurrencyLevelTaskScheduler(1));
        private CancellationTokenSource _cts = new CancellationTokenSource();
        private long _currentImageId;

        #region Implementation of IDisposable

        public void Dispose()
        {
            // Ends a running acquisition loop, so it no longer calls back.
            _cts.Cancel();
        }

        #endregion

        public void Init(string microPlate)
        {
            // Both Init overloads ignore the plate and reset exposure to 500 ms and illumination
            // to Red2, one of the two AvailableIlluminations; before Init these read 0 and null.
            CurExposureTimeMs = 500;
            CurSelectedIllumination = "Red2";
        }

        public void Init(Stream microplate)
        {
            CurExposureTimeMs = 500;
            CurSelectedIllumination = "Red2";
        }
        public IEnumerable<int> AvailableMounts
        {
            get { return new int[]{1,2}; }
        }

        public IEnumerable<string> AvailableScanAreas
        {
            get { return new List<string>(){"A1","A2","B1","B2"}; }
        }

        public void StartMoveToScanArea(int mountId, string scanPos, Action<AsyncStatus> onMoveDone)
        {
            // The callback runs synchronously on the caller's thread before this returns, unlike
            // SetupMode, which queues it; the mount and area are not checked.
            onMoveDone(new AsyncStatus());
        }

        public RectangleF ScanViewAreaMm
        {
            get { return new RectangleF(0,0,10,10 ); }
        }

        public RectangleF ScanAreaMm
        {
            // Spans 2.5 to 10 mm on each axis, inside the 0 to 10 mm view area;
            // StartMoveWithinScanArea does not check positions against it.
            get { return new RectangleF(2.5f, 2.5f, 7.5f, 7.5f); }
        }

        public void StartMoveWithinScanArea(PointF newPosMm, Action<AsyncStatus> onMoveDone)
        {
            CurPosInScanAreaMm = newPosMm;
            onMoveDone(new AsyncStatus());
        }

        public PointF CurPosInScanAreaMm
        {
            get;
            private set;
        }

        public float GetZRangeMinMm
        {
            get { return 0; }
        }

        public float GetZRangeMaxMm
        {
            get { return 2.0f; }
        }

        public float CurZPosMm
        {
            get ;
            private set;
        }

        public void StartMoveZ(float newZPosMm, Action<AsyncStatus> onMoveDone)
        {
            CurZPosMm = newZPosMm;
            onMoveDone(new AsyncStatus());
        }

        public ImageResult SingleImageAcquisiton(TimeSpan timeout)
        {
            throw new NotImplementedException();
        }

        public void StartContinuousAcquisition(Action<AsyncStatus,long> imageAcquired)
        {
            // The previous loop is cancelled and watches only its own token, so it ends after its
            // current sleep and frees the single scheduler thread for the new one.
            _cts.Cancel();

            _cts = new CancellationTokenSource();
            var token = _cts.Token;
            // Passing the token to StartNew also keeps the loop from starting at all if it is
            // cancelled while still queued.
            _taskFactory.StartNew(()=>
            {
                // Ids restart at 0 for each acquisition and rise by one per image, 0, 1, 2 and so
                // on, about 100 ms apart plus the time the callback takes.
                _currentImageId = 0;
                while (!token.IsCancellationRequested)
                {
                    imageAcquired(new AsyncStatus(), _currentImageId++);
                    Thread.Sleep(100);
                }
            }, _cts.Token);
        }

        public ImageResult GetImageData(long imageId)
        {
            //dummy image
            using (Bitmap btm = GenerateNoise(400, 400))
            {
                byte[] imgData = Bitmap2Array(btm);
                var imageInfo  = new ImageInfo((uint)btm.Width, (uint)btm.Height, 8, 10);
                return new ImageResult(imageInfo, imgData);
            }
        }

        public Bitmap GenerateNoise(int width, int height)
        {
            Random rand = new Random();
            Bitmap bmp = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format8bppIndexed);

            System.Drawing.Imaging.BitmapData bmpdata = bmp.LockBits(new Rectangle(0, 0, width, height), System.Drawing.Imaging.ImageLockMode.WriteOnly, bmp.PixelFormat);

            // Rows are addressed by Stride because GDI+ pads each row to a multiple of 4 bytes: a
            // width of 402 gives a stride of 404, while 400 needs no padding.
            int offset = bmpdata.Stride;

            unsafe
            {
                // Each pixel gets Random.Next(50, 150), a value from 50 to 149 since the upper
                // bound is exclusive.
                for (int y = 0; y < bmpdata.Height; y++)
                {
                    for (int x = 0; x < bmpdata.Width; x++)
                        *((byte*)bmpdata.Scan0.ToPointer() + y * offset + x) = (byte)rand.Next(50, 150);
                }
            }
            bmp.UnlockBits(bmpdata);

            return bmp;
        }

        public unsafe byte[] Bitmap2Array(Bitmap bmp)
        {

            #region 将bitmap转换成byte[]格式
            System.Drawing.Imaging.BitmapData bmpData = bmp.LockBits(new Rectangle(0, 0, bmp.Width, bmp.Height), System.Drawing.Imaging.ImageLockMode.ReadOnly, bmp.PixelFormat);

            // One byte per pixel with no row padding: the copy drops each row's stride padding,
            // and it reads only 8-bit formats correctly, such as the one GenerateNoise produces.
            byte[] imgdata = new byte[(bmp.Width) * (bmp.Height)];

            int W = bmp.Width;
            int offset = bmpData.Stride;
            for (int y = 0; y < bmpData.Height; y++)
            {
                for (int x = 0; x < bmpData.Width; x++)
                    imgdata[y * W + x] = *((byte*)bmpData.Scan0.ToPointer() + y * offset + x);
            }

            bmp.UnlockBits(bmpData);


            #endregion
            return imgdata;
        }

        public void StopAcquisition()
        {
            // The loop notices on its next check, at most one sleep later; cancelling again is
            // harmless, and the source is replaced only by the next start.
            _cts.Cancel();
        }

        public float ExposureTimeRangeMinMs
        {
            get { return 1; }
        }

        public float ExposureTimeRangeMaxMs
        {
            get { return 10000 ; }
        }

        public float CurExposureTimeMs
        {
            get ;
            private set;
        }

        public void SetExposureTime(float newExposureTimeMs)
        {
            CurExposureTimeMs = newExposureTimeMs;
        }

        public IEnumerable<string> AvailableIlluminations
        {
            get { return new List<string>(){"Red2","Green2"}; }
        }

        public string CurSelectedIllumination
        {
            get;
            private set;
        }

        public void SelectIlluminiation(string newIlluminationId)
        {
            CurSelectedIllumination = newIlluminationId;
        }


        #region Implementation of ISimulationMode

        public void Start()
        {
        }

        public void Stop()
        {
            StopAcquisition();
        }

        #endregion
    }
}
