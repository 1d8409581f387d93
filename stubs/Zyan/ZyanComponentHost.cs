// Replacement for the Zyan remoting library (server side, used by the stand-in server alone): see
// ZyanMessage.cs.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;

namespace Zyan.Communication
{
    /// <summary>
    /// Listens on a loopback port under a name and serves the registered component instances by
    /// interface, to several connections at once. A connection's calls run one after another, and
    /// an event raised on another thread is sent only once the call running then has been answered.
    /// </summary>
    public class ZyanComponentHost : IDisposable
    {
        private readonly string _name;
        private readonly TcpListener _listener;
        private readonly Dictionary<string, object> _components = new Dictionary<string, object>();
        private readonly List<Connection> _connections = new List<Connection>();

        public ZyanComponentHost(string name, int port)
        {
            _name = name;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            _listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// Called with one line for each call served, when set.
        /// </summary>
        public Action<string> Log { get; set; }

        public void RegisterComponent<TInterface>(TInterface instance)
        {
            lock (_components)
                _components[typeof(TInterface).FullName] = instance;
        }

        public void Dispose()
        {
            _listener.Stop();
            lock (_connections)
            {
                foreach (var connection in _connections.ToArray())
                    connection.Close();
            }
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    var connection = new Connection(this, _listener.AcceptTcpClient());
                    lock (_connections)
                        _connections.Add(connection);
                    new Thread(connection.Serve) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // The listener was stopped.
            }
        }

        private object Dispatch(Connection connection, ZyanMessage call)
        {
            if (call.Method == ZyanMessage.Hello)
            {
                if (call.Target != _name)
                    throw new InvalidOperationException("No component host named " + call.Target);
                return null;
            }

            object component;
            lock (_components)
            {
                if (!_components.TryGetValue(call.Target, out component))
                    throw new InvalidOperationException("No component registered for " + call.Target);
            }
            if (call.Method == ZyanMessage.Subscribe)
                connection.Subscribe(component, (string)call.Arguments[0], (string)call.Arguments[1]);
            else if (call.Method == ZyanMessage.Unsubscribe)
                connection.Unsubscribe((string)call.Arguments[1]);
            else
            {
                if (Log != null)
                    Log(call.Target.Split('.').Last() + "." + call.Method + "(" + string.Join(", ", call.Arguments) + ")");
                var method = Type.GetType(call.DeclaringType, true).GetMethod(call.Method, call.ParameterTypes.Select(t => Type.GetType(t, true)).ToArray());
                try
                {
                    return method.Invoke(component, call.Arguments);
                }
                catch (TargetInvocationException e)
                {
                    throw e.InnerException;
                }
            }
            return null;
        }

        private class Connection
        {
            private readonly ZyanComponentHost _host;
            private readonly TcpClient _client;
            private readonly NetworkStream _stream;
            private readonly object _sendLock = new object();
            private readonly Dictionary<string, Action> _subscriptions = new Dictionary<string, Action>();

            public Connection(ZyanComponentHost host, TcpClient client)
            {
                _host = host;
                _client = client;
                _stream = client.GetStream();
            }

            public void Serve()
            {
                try
                {
                    while (true)
                    {
                        var call = ZyanMessage.Read(_stream);
                        lock (_sendLock)
                        {
                            var reply = new ZyanMessage { CallId = call.CallId };
                            try
                            {
                                reply.Result = _host.Dispatch(this, call);
                            }
                            catch (Exception e)
                            {
                                reply.Error = e;
                            }
                            ZyanMessage.Write(_stream, reply);
                        }
                    }
                }
                catch (Exception)
                {
                    // The client has gone, or the host was disposed.
                }
                Close();
            }

            /// <summary>
            /// Forwards the component's event to this connection's client under the given key.
            /// </summary>
            public void Subscribe(object component, string eventName, string key)
            {
                var eventInfo = component.GetType().GetEvent(eventName);
                var parameters = eventInfo.EventHandlerType.GetMethod("Invoke").GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
                var send = Expression.Call(Expression.Constant(this), typeof(Connection).GetMethod("SendEvent"), Expression.Constant(key),
                    Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
                var handler = Expression.Lambda(eventInfo.EventHandlerType, send, parameters).Compile();
                eventInfo.AddEventHandler(component, handler);
                lock (_subscriptions)
                    _subscriptions[key] = delegate { eventInfo.RemoveEventHandler(component, handler); };
            }

            public void Unsubscribe(string key)
            {
                Action remove;
                lock (_subscriptions)
                {
                    if (!_subscriptions.TryGetValue(key, out remove))
                        return;
                    _subscriptions.Remove(key);
                }
                remove();
            }

            public void SendEvent(string key, object[] arguments)
            {
                try
                {
                    lock (_sendLock)
                        ZyanMessage.Write(_stream, new ZyanMessage { Target = key, Arguments = arguments });
                }
                catch (Exception)
                {
                    // A client that has gone must not fail the component raising the event.
                    Close();
                }
            }

            public void Close()
            {
                lock (_subscriptions)
                {
                    foreach (var remove in _subscriptions.Values)
                        remove();
                    _subscriptions.Clear();
                }
                lock (_host._connections)
                    _host._connections.Remove(this);
                _client.Close();
            }
        }
    }
}
