// Stand-in for the IXROREN.neXt application, which is not rebuilt: it answers the plugin's handshake
// and setup, prints one line for each packet it receives and sends the plugin the events it is given.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using NetworkCommsDotNet.Connections;
using NetworkingDataContracts;
using NetworkingDataContracts.GamePlugin;

namespace IXRORENServer
{
    public class IXRORENServer
    {
        private readonly Action<string> print;
        private Connection current;

        /// <summary>
        /// Listens on 127.0.0.1:port (0 takes a free port) and answers each NetworkConnect with result.
        /// </summary>
        public IXRORENServer(int port, RemoteServiceResult result, Action<string> print)
        {
            this.print = print;
            Result = result;
            EndPoint = Connection.StartListening(new IPEndPoint(IPAddress.Loopback, port), Accept);
        }

        public RemoteServiceResult Result { get; set; }
        public IPEndPoint EndPoint { get; }

        private void Accept(Connection connection)
        {
            current = connection;
            print($"Connection from {connection.ConnectionInfo}");
            connection.AppendIncomingPacketHandler<NetworkConnect>("NetworkConnect", (h, c, connect) =>
            {
                print($"{h.PacketType}: {connect} {string.Join(" ", connect.Data.Select(kv => kv.Key + "=" + kv.Value))} -> {Result}");
                c.SendObject("NetworkConnectResponse", new NetworkConnectResponse(Result) { RemoteVersion = typeof(IXRORENServer).Assembly.GetName().Version.ToString() });
            });
            connection.AppendIncomingPacketHandler<XSetupRecord>("GP.Setup", (h, c, setup) =>
            {
                print($"{h.PacketType}: {setup.Datarefs.Count} datarefs, {setup.Commands.Count} commands");
                c.SendObject("GP.SetupResponse", NetworkEvent.Create("GP.SetupResponse"));
            });
            foreach (var type in new[] { "GP.AircraftChanged", "GP.AddAircraft" })
                connection.AppendIncomingPacketHandler<XAircraftEntry>(type, (h, c, aircraft) =>
                    print($"{h.PacketType}: {aircraft} datarefs [{string.Join(", ", aircraft.Datarefs.Select(d => d.Name))}] commands [{string.Join(", ", aircraft.Commands.Select(d => d.CommandName))}]"));
            connection.AppendIncomingPacketHandler<XDataRefModel>("GP.AddDataRef", (h, c, dataRef) => print($"{h.PacketType}: {dataRef}"));
            connection.AppendIncomingPacketHandler<XCommandRefModel>("GP.AddCommandRef", (h, c, commandRef) => print($"{h.PacketType}: {commandRef}"));
            foreach (var type in new[] { "GP.UpdateData", "GP.UpdateString", "GP.LogEvent", "GP.Disconnect", "XP.ENDDISCOVER" })
                connection.AppendIncomingPacketHandler<NetworkEvent>(type, (h, c, e) =>
                    print($"{h.PacketType}: {e.EventKey} {string.Join(" ", e.EventData.Select(kv => kv.Key + "=" + Convert.ToString(kv.Value, CultureInfo.InvariantCulture)))}"));
        }

        /// <summary>
        /// "PACKETTYPE EVENTKEY [TRIGGER=text] [NAME=VALUE ...]" sent to the plugin as a NetworkEvent of
        /// that packet type; a VALUE that reads as a number is sent as one.
        /// </summary>
        public void Send(string line)
        {
            var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length < 2 || current == null)
            {
                print(current == null ? "no plugin connected" : "usage: PACKETTYPE EVENTKEY [TRIGGER=text] [NAME=VALUE ...]");
                return;
            }
            var e = NetworkEvent.Create(words[1]);
            foreach (var pair in words.Skip(2).Select(w => w.Split('=', 2)).Where(p => p.Length == 2))
            {
                if (pair[0].Equals("TRIGGER", StringComparison.OrdinalIgnoreCase))
                    e.EventTrigger = pair[1];
                else
                    e.AddData(pair[0], double.TryParse(pair[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var number) ? number : pair[1]);
            }
            current.SendObject(words[0], e);
        }
    }
}
