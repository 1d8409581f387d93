using System;
using Zyan.Communication;
using Zyan.Communication.Protocols.Tcp;

namespace CYVELIA.AR.Remote.Client
{
    /// <summary>
    /// Creates proxies for use by a client.
    /// </summary>
    public static class ClientFactory
    {
        /// <summary>
        /// Connects to a remote server and returns a proxy object or throws an exception if a connection can't be established.
        /// </summary>
        /// <param name="hostname">The name of the host to connect to</param>
        /// <param name="port">Port number</param>
        /// <param name="timeoutInMs">Timeout in millisec</param>
        /// <param name="onError">
        /// Error handler for asynchronuos (events, callbacks etc.) error.
        /// We have to alk the user of the client programs about this error, because this error should also be
        /// logged by the calling programm and not internally.
        /// </param>
        /// <param name="onConnectionClosed">Handler which will be called, if the connection to remote server has losed.</param>
        public static IClientProxy Connect(string hostname, int port, int timeoutInMs, Action<Exception> onError, Action onConnectionClosed)
        {
            // The proxy connects in its constructor, so a failed connection surfaces here as an
            // exception. onError and onConnectionClosed are stored in static AsyncTaskHelper
            // fields, so each call replaces the handlers of proxies created earlier.
            return new ClientProxy(hostname, port, timeoutInMs, onError, onConnectionClosed);
        }

        /// <summary>
        /// Returns a proxy to a simulated instrument, for use without hardware; it needs no server.
        /// </summary>
        /// <param name="onError">Error handler for asynchronuos (events, callbacks etc.) error.</param>
        /// <param name="onConnectionClosed">Handler which will be called, if the connection to remote server has losed.</param>
        public static IClientProxy CreateSimulatedProxy(Action<Exception> onError, Action onConnectionClosed)
        {
            return new SimulatedProxy(onError, onConnectionClosed);
        }
    }
}
