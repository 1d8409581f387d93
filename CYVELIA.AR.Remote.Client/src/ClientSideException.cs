using System;

namespace CYVELIA.AR.Remote.Client
{
    /// <summary>
    /// Thrown when the client refuses a call before it reaches the server.
    /// </summary>
    public class ClientSideException : Exception
    {
        public ClientSideException(string message)
            : base(message)
        {
        }
    }
}
