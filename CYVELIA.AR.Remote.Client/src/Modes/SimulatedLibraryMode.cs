/*
 * Library mode used by SimulatedProxy that holds no results: every member that reads, opens or
 * deletes results throws NotImplementedException, and Start, Stop and Dispose do nothing. The
 * public members outside ILibraryMode follow the same pattern.
 */
using System;

using System.Collections.Generic;

using CYVELIA.AR.Remote.Base;

namespace CYVELIA.AR.Remote.Client.Modes
{
    internal class SimulatedLibraryMode : ILibraryMode, ISimulationMode
    {
        public IEnumerable<string> QueryScanJobsIds
        {
            get;
            private set;
        }

        #region Implementation of IDisposable
        public void Dispose()
        {
        }
        #endregion

        public void DeleteScanJob(string jobId)
        {
            throw new NotImplementedException();
        }

        public string GetScanResult(string resultId)
        {
            throw new NotImplementedException();
        }

        public ImageInfo OpenImage(string imageId)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// The setter is never called here, so this reads null.
        /// </summary>
        public IEnumerable<string> QueryScanjobResultIds
        {
            get;
            private set;
        }

        public void DeleteScanjobResult(string jobId)
        {
            throw new NotImplementedException();
        }

        public ScanResult GetScanjobResult(string resultId)
        {
            throw new NotImplementedException();
        }

        public ImageInfo OpenImage(string resultId, string imageId)
        {
            throw new NotImplementedException();
        }

        public void CloseImage()
        {
            throw new NotImplementedException();
        }

        public byte[] GetImageData()
        {
            throw new NotImplementedException();
        }

        public byte[] GetImageData(int x, int y, int width, int height)
        {
            throw new NotImplementedException();
        }

        #region Implementation of ISimulationMode

        /// <summary>
        /// SimulatedProxy.StartMode calls this right after construction; there is no state to
        /// prepare.
        /// </summary>
        public void Start()
        {
        }

        /// <summary>
        /// Called from SimulatedProxy.StopMode; nothing runs in the background to stop.
        /// </summary>
        public void Stop()
        {
        }

        #endregion
    }
}
