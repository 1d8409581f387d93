// Stand-in for the data types of the remote contracts that client and instrument server share
// (the maker's assembly, which can't be had). Members are those the client calls; every type
// crosses the wire, so each is serializable.
using System;
using System.Collections.Generic;

namespace CYVELIA.AR.Remote.Base
{
    /// <summary>
    /// Outcome of an asynchronous operation: Exception is null on success.
    /// </summary>
    [Serializable]
    public class AsyncStatus
    {
        public AsyncStatus()
        {
        }

        public AsyncStatus(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; private set; }
    }

    [Serializable]
    public enum InstrumentStatus
    {
        NotInitialized,
        Ready,
        Busy,
        ShutDown
    }

    /// <summary>
    /// Describes raw image data packed row by row; images up to 8 bits take one byte a pixel,
    /// deeper ones two.
    /// </summary>
    [Serializable]
    public class ImageInfo
    {
        public ImageInfo(uint width, uint height, uint bitdepth, uint pixelSizeUm)
        {
            Width = width;
            Height = height;
            Bitdepth = bitdepth;
            PixelSizeUm = pixelSizeUm;
        }

        public uint Width { get; private set; }
        public uint Height { get; private set; }
        public uint Bitdepth { get; private set; }
        public uint PixelSizeUm { get; private set; }

        public uint BytesPerPixel
        {
            get { return Bitdepth <= 8 ? 1u : 2u; }
        }
    }

    [Serializable]
    public class ImageResult
    {
        public ImageResult(ImageInfo imageInfo, byte[] imageData)
        {
            ImageInfo = imageInfo;
            ImageData = imageData;
        }

        public ImageInfo ImageInfo { get; private set; }
        public byte[] ImageData { get; private set; }
    }

    /// <summary>
    /// The lists and ranges that the setup mode's Init returns.
    /// </summary>
    [Serializable]
    public class SetupModeParameter
    {
        public IEnumerable<int> AvailableMountIds { get; set; }
        public IEnumerable<string> AvailableIlluminations { get; set; }
        public IEnumerable<string> AvailableScanAreas { get; set; }
        public float ExposureTimeRangeMinMs { get; set; }
        public float ExposureTimeRangeMaxMs { get; set; }
        public float ZRangeMinMm { get; set; }
        public float ZRangeMaxMm { get; set; }
    }

    [Serializable]
    public class ScanResult
    {
        public string ResultId { get; set; }
        public string JobId { get; set; }
        public string[] ImageIds { get; set; }
    }

    [Serializable]
    public class ScanPositionResult
    {
        public string ResultId { get; set; }
        public string ImageId { get; set; }
    }

    [Serializable]
    public class ScanFinishedResult
    {
        public string ResultId { get; set; }
        public bool Aborted { get; set; }
    }
}
