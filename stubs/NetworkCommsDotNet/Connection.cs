// Stand-in for NetworkCommsDotNet's Connections: a TCP connection with a reader thread that hands each
// incoming packet to a waiting SendReceiveObject or to the handlers registered for its type.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NetworkCommsDotNet.DPSBase;
using NetworkCommsDotNet.Tools;

namespace NetworkCommsDotNet.Connections
{
    public enum ConnectionState
    {
        Undefined,
        Established,
        Shutdown
    }

    public class ConnectionInfo
    {
        public ConnectionInfo(string host, int port)
        {
            Host = host;
            Port = port;
        }

        public string Host { get; }
        public int Port { get; }
        public ConnectionState ConnectionState { get; internal set; } = ConnectionState.Undefined;

        public override string ToString() => $"{Host}:{Port} {ConnectionState}";
    }

    public class Connection
    {
        private readonly TcpClient client;
        private readonly Stream stream;
        private readonly object sendLock = new object();
        private readonly Dictionary<string, List<Action<PacketHeader, byte[]>>> handlers = new Dictionary<string, List<Action<PacketHeader, byte[]>>>();
        private readonly Dictionary<string, Queue<TaskCompletionSource<byte[]>>> waiters = new Dictionary<string, Queue<TaskCompletionSource<byte[]>>>();
        private readonly bool runsGlobalHandlers;
        private int closed;

        protected Connection(TcpClient client, ConnectionInfo info, bool runsGlobalHandlers)
        {
            this.client = client;
            this.runsGlobalHandlers = runsGlobalHandlers;
            stream = client.GetStream();
            ConnectionInfo = info;
            info.ConnectionState = ConnectionState.Established;
        }

        public ConnectionInfo ConnectionInfo { get; }

        /// <summary>
        /// Accepts connections on the end point (port 0 takes a free one) until the process ends. Each
        /// accepted connection is handed to accepted before its packets are read; it runs no global
        /// handler. Returns the end point actually bound.
        /// </summary>
        public static IPEndPoint StartListening(IPEndPoint localEndPoint, Action<Connection> accepted)
        {
            var listener = new TcpListener(localEndPoint);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var tcp = listener.AcceptTcpClient();
                    var remote = (IPEndPoint)tcp.Client.RemoteEndPoint;
                    // Accepted connections never run the global establish or close handlers in
                    // this stub, whereas NetworkCommsDotNet calls its global handlers for every
                    // connection, incoming as well as outgoing.
                    var connection = new Connection(tcp, new ConnectionInfo(remote.Address.ToString(), remote.Port), false);
                    accepted(connection);
                    connection.StartReading();
                }
            }) { IsBackground = true, Name = "Listener " + localEndPoint }.Start();
            return (IPEndPoint)listener.LocalEndpoint;
        }

        protected void StartReading()
        {
            new Thread(ReadLoop) { IsBackground = true, Name = "Reader " + ConnectionInfo }.Start();
        }

        private void ReadLoop()
        {
            try
            {
                while (PacketFrame.Read(stream, out var packetType, out var payload))
                    Dispatch(packetType, payload);
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            catch (ArgumentException) when (!stream.CanRead) { }
            CloseConnection(false, 0);
        }

        private void Dispatch(string packetType, byte[] payload)
        {
            TaskCompletionSource<byte[]> waiter = null;
            List<Action<PacketHeader, byte[]>> typeHandlers = null;
            lock (handlers)
            {
                if (waiters.TryGetValue(packetType, out var queue) && queue.Count > 0)
                    waiter = queue.Dequeue();
                else if (handlers.TryGetValue(packetType, out var list))
                    typeHandlers = new List<Action<PacketHeader, byte[]>>(list);
            }
            if (waiter != null)
            {
                waiter.TrySetResult(payload);
                return;
            }
            if (typeHandlers == null)
            {
                if (!NetworkComms.IgnoreUnknownPacketTypes)
                    Console.Error.WriteLine($"Unknown packet type '{packetType}' from {ConnectionInfo}");
                return;
            }
            var header = new PacketHeader(packetType);
            foreach (var handler in typeHandlers)
            {
                try
                {
                    handler(header, payload);
                }
                catch (Exception ex)
                {
                    Console.Error.WriteLine($"Packet handler for '{packetType}' failed: {ex.Message}");
                }
            }
        }

        private static T Read<T>(byte[] payload) where T : IExplicitlySerialize, new()
        {
            var result = new T();
            result.Deserialize(new MemoryStream(payload));
            return result;
        }

        public void AppendIncomingPacketHandler<T>(string packetType, NetworkComms.PacketHandlerCallBackDelegate<T> handler) where T : IExplicitlySerialize, new()
        {
            lock (handlers)
            {
                if (!handlers.TryGetValue(packetType, out var list))
                    handlers[packetType] = list = new List<Action<PacketHeader, byte[]>>();
                list.Add((header, payload) => handler(header, this, Read<T>(payload)));
            }
        }

        public void SendObject<T>(string packetType, T objectToSend) where T : IExplicitlySerialize
        {
            var payload = new MemoryStream();
            objectToSend.Serialize(payload);
            if (ConnectionInfo.ConnectionState != ConnectionState.Established)
                throw new IOException($"Connection {ConnectionInfo} is not established");
            lock (sendLock)
                PacketFrame.Write(stream, packetType, payload.ToArray());
        }

        /// <summary>
        /// Sends the object as a packet of its type's name and waits for one of TReturn's type name.
        /// </summary>
        public TReturn SendReceiveObject<TSend, TReturn>(TSend sendObject) where TSend : IExplicitlySerialize where TReturn : IExplicitlySerialize, new()
        {
            return SendReceiveObject<TSend, TReturn>(typeof(TSend).Name, typeof(TReturn).Name, 5000, sendObject);
        }

        /// <summary>
        /// Throws a TimeoutException when no packet of returnPacketType arrives within the timeout.
        /// </summary>
        public TReturn SendReceiveObject<TSend, TReturn>(string sendPacketType, string returnPacketType, int timeoutMs, TSend sendObject) where TSend : IExplicitlySerialize where TReturn : IExplicitlySerialize, new()
        {
            var waiter = new TaskCompletionSource<byte[]>(TaskCreationOptions.RunContinuationsAsynchronously);
            lock (handlers)
            {
                if (!waiters.TryGetValue(returnPacketType, out var queue))
                    waiters[returnPacketType] = queue = new Queue<TaskCompletionSource<byte[]>>();
                queue.Enqueue(waiter);
            }
            SendObject(sendPacketType, sendObject);
            if (!waiter.Task.Wait(timeoutMs))
                throw new TimeoutException($"No '{returnPacketType}' within {timeoutMs} ms");
            return Read<TReturn>(waiter.Task.Result);
        }

        /// <summary>
        /// Closes the socket once; an outgoing connection then runs the global close handlers.
        /// </summary>
        public void CloseConnection(bool closeDueToError, int logLocation = 0)
        {
            if (Interlocked.Exchange(ref closed, 1) == 1) return;
            ConnectionInfo.ConnectionState = ConnectionState.Shutdown;
            client.Close();
            lock (handlers)
            {
                foreach (var queue in waiters.Values)
                    foreach (var waiter in queue)
                        waiter.TrySetException(new IOException("Connection closed"));
            }
            if (!runsGlobalHandlers) return;
            List<NetworkComms.ConnectionEstablishShutdownDelegate> closeHandlers;
            lock (NetworkComms.CloseHandlers) closeHandlers = new List<NetworkComms.ConnectionEstablishShutdownDelegate>(NetworkComms.CloseHandlers);
            closeHandlers.ForEach(h => h(this));
        }

        public void CloseConnectionAfter(int milliseconds, bool closeDueToError, int logLocation = 0)
        {
            Task.Delay(milliseconds).ContinueWith(t => CloseConnection(closeDueToError, logLocation));
        }

        public override string ToString() => ConnectionInfo.ToString();
    }
}

namespace NetworkCommsDotNet.Connections.TCP
{
    public class TCPConnection : Connection
    {
        private TCPConnection(TcpClient client, ConnectionInfo info) : base(client, info, true)
        {
        }

        /// <summary>
        /// Opens a TCP connection, starts reading and runs the global establish handlers before it
        /// returns. Throws when the server cannot be reached.
        /// </summary>
        public static TCPConnection GetConnection(ConnectionInfo connectionInfo, bool establishIfRequired = true)
        {
            // Each call opens a new socket and establishIfRequired is ignored here, unlike
            // NetworkCommsDotNet, which returns an existing connection to the same end point when
            // it already has one.
            var client = new TcpClient();
            client.Connect(connectionInfo.Host, connectionInfo.Port);
            var connection = new TCPConnection(client, connectionInfo);
            connection.StartReading();
            List<NetworkComms.ConnectionEstablishShutdownDelegate> establishHandlers;
            lock (NetworkComms.EstablishHandlers) establishHandlers = new List<NetworkComms.ConnectionEstablishShutdownDelegate>(NetworkComms.EstablishHandlers);
            establishHandlers.ForEach(h => h(connection));
            return connection;
        }
    }
}
