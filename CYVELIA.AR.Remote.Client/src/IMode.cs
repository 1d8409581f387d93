using System;

namespace CYVELIA.AR.Remote.Client
{
    /// <summary>
    /// Base of the client modes that IClientProxy.StartMode returns; the proxy disposes the active
    /// mode when it is stopped.
    /// </summary>
    public interface IMode : IDisposable
    {
    }
}
