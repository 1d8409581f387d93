// Replacement for the Zyan remoting library (client side): see ZyanMessage.cs.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.Threading;
using System.Threading.Tasks;
using Zyan.Communication.Protocols.Tcp;

namespace Zyan.Communication
{
    /// <summary>
    /// A connection to a component host, given as tcpex://host:port/Name. Proxies created from it
    /// run their calls on the host's component registered for their interface; once the
    /// connection is disposed or the host is gone, every call throws SocketException.
    /// </summary>
    public class ZyanConnection : IDisposable
    {
        private readonly TcpClient _client = new TcpClient();
        private readonly NetworkStream _stream;
        private readonly object _sendLock = new object();
        private readonly Dictionary<int, TaskCompletionSource<ZyanMessage>> _pending = new Dictionary<int, TaskCompletionSource<ZyanMessage>>();
        private readonly Dictionary<string, Delegate> _handlers = new Dictionary<string, Delegate>();

        /// <summary>
        /// Events are raised one after another on their own thread, in the order they arrived, so a
        /// handler may call the host again.
        /// </summary>
        private readonly BlockingCollection<Action> _events = new BlockingCollection<Action>();
        private int _lastId;
        private bool _closed;

        public ZyanConnection(string serverUrl, TcpDuplexClientProtocolSetup protocolSetup)
        {
            var uri = new Uri(serverUrl);
            object timeout;
            int timeoutInMs = protocolSetup.ChannelSettings.TryGetValue("timeout", out timeout) ? Convert.ToInt32(timeout) : Timeout.Infinite;
            try
            {
                if (!_client.ConnectAsync(uri.Host, uri.Port).Wait(timeoutInMs))
                    throw new SocketException((int)SocketError.TimedOut);
            }
            catch (AggregateException e)
            {
                _client.Close();
                throw e.InnerException;
            }
            catch
            {
                _client.Close();
                throw;
            }

            _stream = _client.GetStream();
            new Thread(Receive) { IsBackground = true }.Start();
            new Thread(delegate () { foreach (var raise in _events.GetConsumingEnumerable()) raise(); }) { IsBackground = true }.Start();
            try
            {
                Invoke(new ZyanMessage { Method = ZyanMessage.Hello, Target = uri.AbsolutePath.Trim('/') });
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        public T CreateProxy<T>()
        {
            return (T)new RemoteProxy(typeof(T), this, Interlocked.Increment(ref _lastId)).GetTransparentProxy();
        }

        public void Dispose()
        {
            Close();
        }

        private void Close()
        {
            lock (_pending)
            {
                _closed = true;
                foreach (var call in _pending.Values)
                    call.TrySetResult(null);
                _pending.Clear();
            }
            _events.CompleteAdding();
            _client.Close();
        }

        private void Receive()
        {
            try
            {
                while (true)
                {
                    var message = ZyanMessage.Read(_stream);
                    if (message.CallId == 0)
                    {
                        _events.Add(delegate { Raise(message); });
                        continue;
                    }
                    TaskCompletionSource<ZyanMessage> call;
                    lock (_pending)
                    {
                        call = _pending[message.CallId];
                        _pending.Remove(message.CallId);
                    }
                    call.SetResult(message);
                }
            }
            catch (Exception)
            {
                // The host has gone, or this connection was disposed.
            }
            Close();
        }

        private void Raise(ZyanMessage message)
        {
            Delegate handler;
            lock (_handlers)
                _handlers.TryGetValue(message.Target, out handler);
            try
            {
                if (handler != null)
                    handler.DynamicInvoke(message.Arguments);
            }
            catch (Exception)
            {
                // A failing handler must not stop the events that follow.
            }
        }

        /// <summary>
        /// Sends a call and waits for its reply; an exception thrown by the host is thrown here.
        /// </summary>
        private object Invoke(ZyanMessage call)
        {
            var reply = new TaskCompletionSource<ZyanMessage>();
            lock (_pending)
            {
                if (_closed)
                    throw new SocketException((int)SocketError.NotConnected);
                call.CallId = Interlocked.Increment(ref _lastId);
                _pending.Add(call.CallId, reply);
            }
            try
            {
                lock (_sendLock)
                    ZyanMessage.Write(_stream, call);
            }
            catch (Exception)
            {
                Close();
            }
            if (reply.Task.Result == null)
                throw new SocketException((int)SocketError.ConnectionReset);
            if (reply.Task.Result.Error != null)
                throw reply.Task.Result.Error;
            return reply.Task.Result.Result;
        }

        /// <summary>
        /// The host is told of an event when its first handler is added and when its last is
        /// removed; the handlers themselves stay here.
        /// </summary>
        private void ChangeHandlers(string component, string key, string eventName, Delegate handler, bool add)
        {
            lock (_handlers)
            {
                Delegate old;
                _handlers.TryGetValue(key, out old);
                var now = add ? Delegate.Combine(old, handler) : Delegate.Remove(old, handler);
                if ((old == null) != (now == null))
                    Invoke(new ZyanMessage { Target = component, Method = add ? ZyanMessage.Subscribe : ZyanMessage.Unsubscribe, Arguments = new object[] { eventName, key } });
                _handlers[key] = now;
            }
        }

        private class RemoteProxy : RealProxy
        {
            private readonly ZyanConnection _connection;
            private readonly string _component;
            private readonly int _proxyId;

            public RemoteProxy(Type type, ZyanConnection connection, int proxyId)
                : base(type)
            {
                _connection = connection;
                _component = type.FullName;
                _proxyId = proxyId;
            }

            public override IMessage Invoke(IMessage msg)
            {
                var call = (IMethodCallMessage)msg;
                var method = (MethodInfo)call.MethodBase;
                try
                {
                    object result = null;
                    if (method.IsSpecialName && (method.Name.StartsWith("add_") || method.Name.StartsWith("remove_")))
                    {
                        string eventName = method.Name.Substring(method.Name.IndexOf('_') + 1);
                        _connection.ChangeHandlers(_component, _proxyId + "." + eventName, eventName, (Delegate)call.Args[0], method.Name.StartsWith("add_"));
                    }
                    else
                    {
                        result = _connection.Invoke(new ZyanMessage
                        {
                            Target = _component,
                            DeclaringType = method.DeclaringType.AssemblyQualifiedName,
                            Method = method.Name,
                            ParameterTypes = method.GetParameters().Select(p => p.ParameterType.AssemblyQualifiedName).ToArray(),
                            Arguments = call.Args
                        });
                    }
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (Exception e)
                {
                    return new ReturnMessage(e, call);
                }
            }
        }
    }
}
