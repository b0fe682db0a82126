/*
 * Connects the plugin to the IXROREN.neXt service over a NetworkCommsDotNet TCP connection, runs a
 * handshake, and relays packets both ways. The constructor registers process-wide establish and
 * close handlers. Every established connection triggers OnServerConnectionEstablished, which sends
 * a NetworkConnect request. Only on CONNECTION_OK does it store the connection and register
 * incoming handlers. These handlers stamp the packet type into EventType and pass each event to
 * CallbackInstance.Schedule. Each public send method first calls CheckConnection, which reconnects
 * lazily under a lock unless an outdated-plugin answer has stopped reconnecting. The data update
 * sends share one static sequence counter, stamped as SEQ.
 */
using System;
using System.Linq;
using NetworkingDataContracts.GamePlugin;
using NetworkCommsDotNet;
using NLog;
using NetworkCommsDotNet.Connections;
using NetworkingDataContracts;
using NetworkCommsDotNet.Tools;
using System.Threading;
using System.Reflection;
using NetworkCommsDotNet.Connections.TCP;
using XDREF = NetworkingDataContracts.GamePlugin.XDataRefModel;
using XCREF = NetworkingDataContracts.GamePlugin.XCommandRefModel;
using XAIRCRAFT = NetworkingDataContracts.GamePlugin.XAircraftEntry;
using System.IO;
using System.Diagnostics;

namespace XPlane10
{
    class IXRORENServiceProxy
    {
        private Logger logger = new Logger("ServiceProxy");
        
        public string PluginName;
        public string PluginProvider;
        static Guid PluginID = new Guid("{D1EBD878-3068-44A7-ADAF-319394BDEFD0}");
        IServiceProxy CallbackInstance;

        bool isLocal = true;

        string serverHost;
        int serverPort;

        /// <summary>
        /// Serializes reconnect attempts in CheckConnection, so only one thread at a time calls
        /// TCPConnection.GetConnection.
        /// </summary>
        object lockObject = new object();
        /// <summary>
        /// Static, so the counter is shared by every proxy instance. UpdateData, UpdateDataDouble
        /// and UpdateDataString send the current value and then increment it: the first update
        /// carries SEQ 0, the next SEQ 1.
        /// </summary>
        static ulong sequence = 0;
        public Guid ConnectionID { get; private set; }

        /// <summary>
        /// Connection is assigned only after a CONNECTION_OK handshake and is not reset when the
        /// link closes, so the state check is what makes this false after a drop.
        /// </summary>
        public bool IsConnected
        {
            get { return Connection != null && Connection.ConnectionInfo.ConnectionState == ConnectionState.Established; }
        }

        public event EventHandler ConnectionEstablished;
        public event EventHandler ConnectionLost;

        /// <summary>
        /// Stays null until the first successful handshake; the send methods dereference it only
        /// after CheckConnection has reported a live, handshaken connection.
        /// </summary>
        Connection Connection = null;

        /// <summary>
        /// Uses the local default endpoint. The handlers are registered with NetworkComms globally,
        /// so any connection established in the process runs the handshake and any closed
        /// connection raises ConnectionLost.
        /// </summary>
        public IXRORENServiceProxy(IServiceProxy callbackInstance, string pluginName, string providerName)
        {
            this.isLocal = true;

            this.PluginName = pluginName;
            this.PluginProvider = providerName;
            this.serverHost = "127.0.0.1";
            this.serverPort = 8181;
            this.CallbackInstance = callbackInstance;
            NetworkComms.AppendGlobalConnectionEstablishHandler(OnServerConnectionEstablished, true);
            NetworkComms.AppendGlobalConnectionCloseHandler(OnServerConnectionClosed);
            NetworkComms.IgnoreUnknownPacketTypes = false;

        }

        /// <summary>
        /// Chains to the local constructor first, so the global handlers are registered there; it
        /// then overrides the endpoint with the remote address and port.
        /// </summary>
        public IXRORENServiceProxy(IServiceProxy callbackInstance, string pluginName, string providerName, 
            string remoteAddress, int remotePort)
            :this(callbackInstance, pluginName,providerName)
        {
            this.isLocal = false;
            this.serverHost = remoteAddress;
            this.serverPort = remotePort;
        }

        /// <summary>
        /// Raises ConnectionLost but leaves Connection in place; IsConnected then turns false
        /// through the connection state.
        /// </summary>
        private void OnServerConnectionClosed(NetworkCommsDotNet.Connections.Connection connection)
        {
            logger.Warn("Connection closed");
            ConnectionLost?.Invoke(this, EventArgs.Empty);
        }
        /// <summary>
        /// Performs the handshake on each newly established connection, and only a CONNECTION_OK
        /// reply makes the connection usable for sending.
        /// </summary>
        private void OnServerConnectionEstablished(NetworkCommsDotNet.Connections.Connection connection)
        {
            try
            {
                logger.Info("Connection established");

                // Identifies the client and contract, and reports the executing assembly's version
                // so the service can judge compatibility.
                var connect = new NetworkConnect()
                {
                    ClientName = "XPLANE",
                    RemoteApiVersion = ContractConstants.RemoteApiVersion,
                    ContractName = "XPLANE",
                    ContractVersion = Assembly.GetExecutingAssembly().GetName().Version
                };
                connect.AddData("SIMTYPE", XSimulationType.XPLANE);
                connect.AddData("SIMVERSION", XPLMInterface.XPlaneVersion);

                // Blocks until the service answers with a NetworkConnectResponse; a null reply is
                // treated as a failure just like a non-OK result.
                var response = connection.SendReceiveObject<NetworkConnect, NetworkConnectResponse>(connect);
                if (response == null || response.Result != RemoteServiceResult.CONNECTION_OK)
                {
                    // The null-conditional lets a null response reach the default branch instead
                    // of throwing.
                    switch (response?.Result)
                    {
                        case RemoteServiceResult.CONNECTION_OUTDATED:
                            logger.Warn("IXROREN.neXt Plugin outdated! please update!");
                                CallbackInstance?.Schedule(new NetworkEvent("IXROREN.neXt: Please update the x-plane plugin", "", "")
                                {
                                    EventType = "GP.RequestAttention"
                                });
                            // Only the outdated case stops further attempts: CheckConnection
                            // returns false without reconnecting from then on.
                            doNotReconnect = true;
                            break;
                        case RemoteServiceResult.CONNECTION_INCOMPATIBLE:
                        case RemoteServiceResult.AUTH_FAILED:
                        case RemoteServiceResult.CONNECTION_REJECTED:
                            logger.Warn($"Connection to IXROREN.neXt failed. {response.Result}");
                            break;
                        default:
                            logger.Warn($"Unknown Response: {response?.Result}");
                            break;
                    }
                    // Any rejected handshake closes the socket without assigning Connection, so
                    // IsConnected stays false.
                    connection.CloseConnection(false, 0);
                    return;

                }
                logger.Info("Connected to IXROREN.neXt " + response.RemoteVersion);

                // Assigned only after a successful handshake, which is what IsConnected and the
                // send methods rely on.
                this.Connection = connection;

                // RS.EVENT packets are handled locally; every other registered type is forwarded
                // to the callback scheduler.
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("RS.EVENT", OnRemoteEvent);
                // Each forwarder overwrites EventType with the packet type, so the scheduler can
                // dispatch on the type the event arrived under.
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("XP.DISCOVER", (header,con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("XP.ENDDISCOVER", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("GP.ExecuteCommand", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("GP.ExecuteKeys", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("GP.ForceUpdate", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("GP.GetAircrafts", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("GP.RequestAttention", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("GP.SetValue", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("GP.Shutdown", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("GP.StartMonitoring", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                this.Connection.AppendIncomingPacketHandler<NetworkEvent>("GP.StopMonitoring", (header, con, e) => { e.EventType = header.PacketType; CallbackInstance.Schedule(e); });
                
            }
            catch (Exception ex)
            {
                // Any failure during the handshake or handler registration closes the new
                // connection. Connection keeps whatever value it had before.
                logger.Error("Connect: " + ex.Message);
                connection.CloseConnection(false, 0);
            }
        }

        /// <summary>
        /// ConnectionEstablished is raised only when the service sends an RS.EVENT keyed
        /// SN_CONNECTION_ESTABLISHED, not when the TCP link comes up; all remote events are logged.
        /// </summary>
        private void OnRemoteEvent(PacketHeader packetHeader, Connection connection, NetworkEvent incomingObject)
        {
            logger.Warn($"Remoteevent {incomingObject}");
            if (incomingObject.EventKey == "SN_CONNECTION_ESTABLISHED")
                if (ConnectionEstablished != null) ConnectionEstablished(this, EventArgs.Empty);
        }

        /// <summary>
        /// Set only when the service reports the plugin as outdated, and never reset in this class.
        /// </summary>
        bool doNotReconnect = false;

        /// <summary>
        /// Returns true only for a live, handshaken connection, reconnecting first when needed.
        /// </summary>
        public bool CheckConnection()
        {
            // If another thread holds the lock for more than 100 ms, this returns false instead of
            // waiting, so the caller silently skips its send.
            if (!Monitor.TryEnter(lockObject, 100))
            {
                return false;
            }
            try
            {
                if (IsConnected) return true;
                if (doNotReconnect) return false;
                // The true argument asks NetworkComms to establish the connection if none exists;
                // the global establish handler then runs the handshake. The return value comes
                // from IsConnected, not from this call.
                TCPConnection.GetConnection(new ConnectionInfo(this.serverHost, this.serverPort), true);
                return IsConnected;
            }
            catch (Exception ex)
            {
                // Refused or failed connections end up here and are reported as not connected.
                return false;
            }
            finally
            {
                Monitor.Exit(lockObject);
            }
        }
        void OnConnectionEstablished()
        {
            if (ConnectionEstablished != null) ConnectionEstablished(this, EventArgs.Empty);
        }
        void OnConnectionLost()
        {
            if (ConnectionLost != null) ConnectionLost(this, EventArgs.Empty);
        }
        /// <summary>
        /// Send SetupRecord
        /// </summary>
        public void SendSetup(XSetupRecord setupRecord)
        {
            // Waits up to 15000 ms for a GP.SetupResponse; there is no catch here, so a timeout or
            // send failure reaches the caller.
            if (!CheckConnection()) return;
            Connection.SendReceiveObject<XSetupRecord, NetworkEvent>("GP.Setup", "GP.SetupResponse", 15000, setupRecord);
        }
        /// <summary>
        /// SendEvent
        /// </summary>
        public void SendEvent(string eventName)
        {
            if (!CheckConnection()) return;
            // The eventName argument is used as the packet type, while the payload is always an
            // event keyed XP.ENDDISCOVER.
            Connection.SendObject(eventName, NetworkEvent.Create("XP.ENDDISCOVER"));
        }
        /// <summary>
        /// Add Aircraft Definition
        /// </summary>
        public void AddAircraft(XAIRCRAFT aircraft)
        {
            // Send failures are logged and swallowed; the caller gets no indication.
            try
            {
                if (!CheckConnection()) return;

                Connection.SendObject("GP.AddAircraft", aircraft);
            }
            catch (Exception ex)
            {
                logger.Error("AddAircraft: " + ex.ToString());
            }
        }
        /// <summary>
        /// Add CommandRef
        /// </summary>
        public bool AddCommandRef(XCREF commandRef)
        {
            try
            {
                if (!CheckConnection()) return false;

                // True means the object was handed to the connection without an exception, not
                // that the service acknowledged it.
                Connection.SendObject("GP.AddCommandRef", commandRef);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("AddCommandRef: " + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Add DataRef
        /// </summary>
        public bool AddDataRef(XDREF dataRef)
        {
            try
            {
                if (!CheckConnection()) return false;

                Connection.SendObject("GP.AddDataRef", dataRef);
                return true;
            }
            catch (Exception ex)
            {
                logger.Error("AddDataRef: " + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Inform IXROREN.neXt about disposable removal 
        /// </summary>
        public bool RemoveDisposableDataRefs()
        {
            try
            {
                if (!CheckConnection()) return false;

                return true;
            }
            catch (Exception ex)
            {
                logger.Error("RemoveDisposableDataRefs: " + ex.ToString());
                return false;
            }
        }
        /// <summary>
        /// Inform IXROREN.neXt abouzt Aircraft Change. Also sent after startup.
        /// </summary>
        public void AircraftChanged(XAIRCRAFT aircraft)
        {
            try
            {
                if (!CheckConnection()) return;

                Connection.SendObject("GP.AircraftChanged", aircraft);
            }
            catch (Exception ex)
            {
                logger.Error("AircraftChanged: " + ex.ToString());
            }
        }

        /// <summary>
        /// Disconnect from IXROREN.neXt and inform it
        /// </summary>
        public void Disconnect()
        {
            try
            {
                // Checks IsConnected directly instead of calling CheckConnection, so disconnecting
                // never triggers a reconnect.
                if (IsConnected)
                {
                    Connection.SendObject("GP.Disconnect", NetworkEvent.Create("DISCONNECT"));
                    // Closing is delayed by 500 ms so the GP.Disconnect packet can go out before
                    // the socket closes.
                    Connection.CloseConnectionAfter(500, false, 0);
                }
            }
            catch (Exception ex)
            {
                logger.Error("Disconnect: " + ex.ToString());
            }
        }

        /// <summary>
        /// Send a batch DataRef update
        /// </summary>
        public bool UpdateData(NetworkEvent networkEvent)
        {
            // The connection check comes before the null check, so a null event returns false when
            // disconnected and true when connected, with nothing sent either way.
            if(!CheckConnection())
            {
                return false;
            }
            if (networkEvent == null)
                return true;

            // The lambda form defers building the message text until debug logging is actually
            // enabled.
            logger.Debug(() => $"UpdateData {networkEvent.EventKey} Seq: {sequence}");
            // Adds the current sequence to the event and then increments it, so the service can
            // order batch updates.
            Connection.SendObject("GP.UpdateData", networkEvent.WithData("SEQ", sequence++));

            return true;
        }
        /// <summary>
        /// Updates a single double variable
        /// </summary>
        public bool UpdateDataDouble(string dataRef, double newValue)
        {
            if (!CheckConnection()) return false;

            logger.Debug(() => $"UpdateDataDouble {dataRef} {newValue} Seq: {sequence}");
            // Wraps a single value in an event keyed by the dataref name, with VALUE and SEQ
            // entries.
            Connection.SendObject("GP.UpdateData", NetworkEvent.Create(dataRef)
                .WithData("VALUE", newValue)
                .WithData("SEQ", sequence++));
            return true;
        }

        public void UpdateDataString(string dataRef, string newValue)
        {
            if (!CheckConnection()) return;

            logger.Debug(() => $"UpdateDataString {dataRef} {newValue} Seq: {sequence}");
            // Uses its own GP.UpdateString packet type, but takes its SEQ from the same counter as
            // numeric updates.
            Connection.SendObject("GP.UpdateString", NetworkEvent.Create(dataRef)
                .WithData("VALUE", newValue)
                .WithData("SEQ", sequence++));
        }

        public void LogEvent(string eventName, ulong eventValue)
        {
            if (!CheckConnection()) return;
            // Log events carry their payload under DATA and take no sequence number.
            Connection.SendObject("GP.LogEvent", NetworkEvent.Create(eventName).WithData("DATA", eventValue));
        }
    }
}
