using System.Collections.Generic;
using CYVELIA.AR.Remote.Base;
using CYVELIA.AR.Remote.Base.Interfaces;
using CYVELIA.AR.Remote.Client.Helper;

namespace CYVELIA.AR.Remote.Client.Modes
{
    /// <summary>
    /// Each member forwards one blocking remote call through SyncTaskHelper. The remote mode is
    /// started and stopped by ClientProxy, and this wrapper only holds its proxy.
    /// </summary>
    internal class LibraryMode : ILibraryMode
    {
        private readonly ILibraryModeRemote _remoteMode;

        public LibraryMode(ILibraryModeRemote remoteMode)
        {
            _remoteMode = remoteMode;
        }

        /// <summary>
        /// Nothing is subscribed, so there is nothing to release. The remote Stop is done by
        /// ClientProxy.StopMode.
        /// </summary>
        public void Dispose()
        {
        }

        public IEnumerable<string> QueryScanjobResultIds
        {
            get
            {
               return SyncTaskHelper.Call(delegate { return _remoteMode.QueryScanjobResultIds; });
            }
        }

        public void DeleteScanjobResult(string jobId)
        {
            SyncTaskHelper.Call(delegate { _remoteMode.DeleteScanjobResult(jobId); });
        }

        public ScanResult GetScanjobResult(string resultId)
        {
            return SyncTaskHelper.Call(delegate { return _remoteMode.GetScanjobResult(resultId); });
        }

        /// <summary>
        /// Opens an image of a scanjob to get the image data and image information e.g. bitdepth, width, height...
        /// </summary>
        /// <param name="resultId">The ID of the scan job result.</param>
        /// <param name="imageId">The ID of the scan job image.</param>
        /// <returns>Returns the informations of the opened image.</returns>
        /// <remarks>Only one image could be opened at the same time.</remarks>
        public ImageInfo OpenImage(string resultId, string imageId)
        {
            // GetImageData reads whichever image was opened last, and CloseImage releases it.
            return SyncTaskHelper.Call(delegate { return _remoteMode.OpenImage(resultId, imageId); });
        }

        /// <summary>
        /// Closes the opened image. Use this to close an image which is not needed anymore by the client.
        /// </summary>
        public void CloseImage()
        {
            SyncTaskHelper.Call(delegate { _remoteMode.CloseImage(); });
        }

        /// <summary>
        /// Gets the raw image data image by an opened image.
        /// </summary>
        /// <returns>Returns the raw image data by an opened image.</returns>
        public byte[] GetImageData()
        {
            return SyncTaskHelper.Call(delegate { return _remoteMode.GetImageData(); });
        }

        /// <summary>
        /// Gets a part of raw image data image by an opened image.
        /// Use this method to make a preview for large images.
        /// </summary>
        /// <param name="x">X start position of ROI</param>
        /// <param name="y">Y start position of ROI</param>
        /// <param name="width">Width of the ROI</param>
        /// <param name="height">Height of the ROI</param>
        /// <returns>Returns the raw image data of the part of an image</returns>
        public byte[] GetImageData(int x, int y, int width, int height)
        {
            // The ROI values are passed through here without any range check.
            return SyncTaskHelper.Call(delegate { return _remoteMode.GetImageData(x, y, width, height); });
        }
    }
}
