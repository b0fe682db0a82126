/*
 * Most tests write a network contract packet to a memory stream through RoundTrip, read it back
 * into a fresh instance and compare the values. Other tests use BinaryWriter and BinaryReader
 * directly to pin exact byte counts and to show how reads add into collections that already hold
 * items. Conversions are checked in both directions: NetworkEvent to IXRORENEventArgs and to
 * NetworkKeyMacro, and Version to VersionSurrogate. One test switches to German culture to show
 * that stored data is formatted and parsed the same under any culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;
using IXROREN.neXt.Interfaces;
using IXROREN.neXt.Interfaces.Events;
using NetworkCommsDotNet.DPSBase;
using NetworkingDataContracts;
using NetworkingDataContracts.GamePlugin;
using NetworkingDataContracts.vFIP;
using Xunit;

public class ContractTests
{
    private static T RoundTrip<T>(IExplicitlySerialize packet) where T : IExplicitlySerialize, new()
    {
        var stream = new MemoryStream();
        packet.Serialize(stream);
        // Rewinding makes Deserialize start at the first byte written. The check that follows
        // fails if Deserialize leaves bytes unread, so each round trip also shows that writer and
        // reader agree on the packet's length.
        stream.Position = 0;
        var result = new T();
        result.Deserialize(stream);
        Assert.Equal(stream.Length, stream.Position);
        return result;
    }

    [Fact]
    public void NetworkConnectRoundTripsWithItsData()
    {
        var connect = new NetworkConnect { ClientName = "XPLANE", RemoteApiVersion = ContractConstants.RemoteApiVersion, ContractName = "XPLANE", ContractVersion = new Version(1, 2) }
            .WithData("SIMVERSION", 12.5).WithData("ID", Guid.Empty).WithData("skipped", null);
        var read = RoundTrip<NetworkConnect>(connect);
        Assert.Equal(connect.ToString(), read.ToString());
        Assert.Equal(new Version(1, 3, 0, 0), read.RemoteApiVersion);
        // The key was written as SIMVERSION and is looked up as simversion, so data lookup ignores
        // case.
        Assert.Equal(12.5, read.GetData<double>("simversion"));
        Assert.Equal(Guid.Empty, read.GetData<Guid>("ID"));
        Assert.Null(read["skipped"]);
    }

    [Fact]
    public void SmallPacketsRoundTrip()
    {
        var response = RoundTrip<NetworkConnectResponse>(new NetworkConnectResponse(RemoteServiceResult.CONNECTION_BUSY) { RemoteVersion = "2.1" });
        Assert.Equal((RemoteServiceResult.CONNECTION_BUSY, "2.1"), (response.Result, response.RemoteVersion));
        var remote = RoundTrip<RemoteServiceResponse>(new RemoteServiceResponse { HasError = true, Error = "no such dataref", Value = 3.5 });
        Assert.Equal((true, "no such dataref", 3.5), (remote.HasError, remote.Error, remote.Value));
        var stream = new MemoryStream();
        new DummyPacket().Serialize(stream);
        // DummyPacket writes no bytes at all.
        Assert.Equal(0, stream.Length);
        var data = RoundTrip<NetworkData>(new NetworkData(new byte[] { 1, 2, 3 }) { Name = "blob" });
        Assert.Equal(("blob", true), (data.Name, data.IsValid));
        Assert.Equal(new byte[] { 1, 2, 3 }, data.Data);
    }

    [Fact]
    public void NetworkEventRoundTripsAndConvertsBothWays()
    {
        var e = new NetworkEvent("GP.SetValue", "Flaps", "TRIGGER", new Dictionary<string, string> { ["VALUE"] = "1" }) { EventPriority = EventPriority.Low, EventSeverity = EventSeverity.Normal };
        var read = RoundTrip<NetworkEvent>(e);
        Assert.Equal(e.ToString(), read.ToString());
        Assert.Equal((EventPriority.Low, EventSeverity.Normal), (read.EventPriority, read.EventSeverity));

        IXRORENEventArgs args = read;
        // EventData finds the lower-case key value for data stored as VALUE, so the converted
        // arguments keep case-insensitive lookup.
        Assert.Equal(("Flaps", "TRIGGER", EventPriority.Low, "1"), (args.EventName, args.EventTrigger, args.EventPriority, args.EventData["value"]));
        var back = NetworkEvent.Create("KEY", args);
        Assert.Equal(("KEY", "Flaps", "TRIGGER", EventSeverity.Normal, "1"), (back.EventKey, back.EventName, back.EventTrigger, back.EventSeverity, back["VALUE"]));
        // Changing the converted arguments after Create must leave the new event's value at 1, so
        // the test expects Create to copy the data rather than share the dictionary.
        args.EventData["VALUE"] = "2";
        Assert.Equal("1", back["VALUE"]);
    }

    [Fact]
    public void GamePluginPacketsRoundTrip()
    {
        var dataRef = new XDataRefModel { Name = "sim/a", ReadOnly = true, NumberOfChilds = 4, Description = "d", ValueType = GamePluginTypeID.Long, DefaultUnit = "kg", CurrentValue = 7, Disposable = true };
        var command = new XCommandRefModel { CommandName = "sim/c", CommandDescription = "run", Disposable = true, CommandRef = 99 };
        var aircraft = new XAircraftEntry { Name = "C172", Manufacturer = "M", CreatedBy = "A", AircraftType = "T", AircraftTypeRole = "R", Filename = "f", MD5 = "5", DatarefCategory = "cat", BaseDirectory = "dir" };
        aircraft.Datarefs.Add(dataRef);
        aircraft.Commands.Add(command);
        var readAircraft = RoundTrip<XAircraftEntry>(aircraft);
        Assert.Equal(aircraft.ToString(), readAircraft.ToString());
        // Simulation comes back as XPLANE even though it was never set, and BaseDirectory comes
        // back null even though it was set to dir, so BaseDirectory does not survive the round
        // trip.
        Assert.Equal(("5", "cat", XSimulationType.XPLANE, null), (readAircraft.MD5, readAircraft.DatarefCategory, readAircraft.Simulation, readAircraft.BaseDirectory));
        var readRef = Assert.Single(readAircraft.Datarefs);
        Assert.Equal(dataRef.ToString(), readRef.ToString());
        // The CurrentValue of 7 on a Long reference reads back as the double 7.0.
        Assert.Equal((true, 4, "d", 7.0, true), (readRef.ReadOnly, readRef.NumberOfChilds, readRef.Description, readRef.CurrentValue, readRef.Disposable));
        var readCommand = Assert.Single(readAircraft.Commands);
        // CommandRef was 99 but reads back as 0, so it does not survive the round trip either.
        Assert.Equal(("sim/c", "run", true, 0L), (readCommand.CommandName, readCommand.CommandDescription, readCommand.Disposable, readCommand.CommandRef));

        // The same reference added twice reads back twice, giving counts of 2 and 1, so duplicates
        // are kept.
        var setup = RoundTrip<XSetupRecord>(new XSetupRecord { Datarefs = { dataRef, dataRef }, Commands = { command } });
        Assert.Equal((2, 1), (setup.Datarefs.Count, setup.Commands.Count));
    }

    [Fact]
    public void VfipPacketsRoundTrip()
    {
        var device = new vFIPDevice { Serial = "FIP-1", DeviceData = { ["PORT"] = "3" } };
        device.DeviceSetupEvents.Add(new NetworkEvent(vFIPServiceConstants.VFIP_EVENT_GAUGE_ADD, "g", ""));
        var list = RoundTrip<vFIPDeviceList>(new vFIPDeviceList { device, new vFIPDevice { Serial = "FIP-2" } });
        Assert.Equal(new[] { "FIP-1", "FIP-2" }, list.ConvertAll(d => d.Serial));
        // The device key PORT is found as port, and DeviceType falls back to UNKNOWN when it is
        // not set. The gauge-add constant is expected to arrive as the event key ADDGAUGE.
        Assert.Equal(("3", VirtualDeviceType.UNKNOWN, "ADDGAUGE"), (list[0].DeviceData["port"], list[0].DeviceType, list[0].DeviceSetupEvents[0].EventKey));

        var update = RoundTrip<vFIPUpdate>(new vFIPUpdate { Serial = "FIP-1", Frame = 42, Data = new[] { 1.5, -2 } });
        Assert.Equal(("FIP-1", 42L), (update.Serial, update.Frame));
        Assert.Equal(new[] { 1.5, -2 }, update.Data);
        // An empty Data array reads back as empty rather than null.
        Assert.Empty(RoundTrip<vFIPUpdate>(new vFIPUpdate { Data = new double[0] }).Data);
    }

    [Fact]
    public void VfipUpdateDataWritesThePayloadOfItsType()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // What is written depends on Type. Type 0 writes only the double, so the string ignored is
        // not stored; type 1 writes only the string; type 7 writes no value at all.
        new vFIPUpdate_Data { Index = 1, Type = 0, DoubleValue = 2.5, StringValue = "ignored" }.Serialize(writer);
        new vFIPUpdate_Data { Index = 2, Type = 1, DoubleValue = 9, StringValue = "ALT" }.Serialize(writer);
        new vFIPUpdate_Data { Index = 3, Type = 7, DoubleValue = 9 }.Serialize(writer);
        // Each record starts with a 4-byte Index and a 1-byte Type. The first adds 8 bytes for its
        // double, the second adds a 1-byte length plus 3 bytes for ALT, and the third adds
        // nothing: 13 + 9 + 5 = 27 bytes.
        Assert.Equal(4 + 1 + 8 + 4 + 1 + 4 + 4 + 1, stream.Length);
        stream.Position = 0;
        var reader = new BinaryReader(stream);
        var values = new[] { vFIPUpdate_Data.Deserialize(reader), vFIPUpdate_Data.Deserialize(reader), vFIPUpdate_Data.Deserialize(reader) };
        // A record of an unknown type reads back with an empty string as its Value, while its
        // Index is still read.
        Assert.Equal(new object[] { 2.5, "ALT", "" }, Array.ConvertAll(values, v => v.Value));
        Assert.Equal(3, values[2].Index);
    }

    [Fact]
    public void KeyMacroComesFromTriggerAndData()
    {
        // The trigger 16;65 is split at semicolons into key codes. DURATION becomes 50, and
        // REPEAT, whose text x is not a number, becomes 0.
        NetworkKeyMacro macro = new NetworkEvent("k", "n", "16;65").WithData("DURATION", 50).WithData("REPEAT", "x");
        Assert.Equal(new[] { 16, 65 }, macro.Keys);
        Assert.Equal((50, 0, 0, false), (macro.Duration, macro.Repeat, macro.Pause, macro.IsPause));
        // An empty trigger combined with PAUSE data produces a pause macro.
        NetworkKeyMacro pause = new NetworkEvent("k", "n", "").WithData("PAUSE", 200);
        Assert.Equal((true, 200), (pause.IsPause, pause.Pause));
        // A trailing semicolon adds no extra key.
        NetworkKeyMacro trailing = new NetworkEvent("k", "n", "65;");
        Assert.Equal(new[] { 65 }, trailing.Keys);
    }

    [Fact]
    public void VersionSurrogateConvertsBothWays()
    {
        VersionSurrogate surrogate = new Version(2, 0, 1);
        Assert.Equal("2.0.1", surrogate.Version);
        Version version = surrogate;
        Assert.Equal(new Version(2, 0, 1), version);
        VersionSurrogate none = (Version)null;
        Assert.Equal("0.0.0.0", none.Version);
    }

    [Fact]
    public void GetDataGivesDefaultsAndParsesInvariantly()
    {
        var previous = CultureInfo.CurrentCulture;
        try
        {
            // German culture writes 1.5 as 1,5, so the invariant results below show that WithData
            // and GetData ignore the current culture.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            var e = new NetworkEvent().WithData("D", 1.5).WithData("V", new Version(1, 2)).WithData("G", "not a guid");
            Assert.Equal("1.5", e["D"]);
            Assert.Equal(1.5, e.GetData<double>("D"));
            Assert.Equal(new Version(1, 2), e.GetData<Version>("V"));
            // Text that is not a Guid gives Guid.Empty instead of an exception. A missing key
            // gives the type's default: 0 for int, null for string.
            Assert.Equal(Guid.Empty, e.GetData<Guid>("G"));
            Assert.Equal(0, e.GetData<int>("missing"));
            Assert.Null(e.GetData<string>("missing"));

            var connect = new NetworkConnect().WithData("D", 1.5).WithData("V", new Version(3, 4));
            Assert.Equal("1.5", connect["D"]);
            Assert.Equal(1.5, connect.GetData<double>("D"));
            Assert.Equal(new Version(3, 4), connect.GetData<Version>("V"));
            // A version value cannot be read as an int, so GetData gives 0 rather than throwing.
            Assert.Equal(0, connect.GetData<int>("V"));
        }
        finally
        {
            // CurrentCulture belongs to the thread, so it is restored for whatever runs next on
            // that thread, even when an assertion fails.
            CultureInfo.CurrentCulture = previous;
        }
    }

    [Fact]
    public void ReadsAppendToCollectionsAndRejectARepeatedKey()
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write(new List<XCommandRefModel> { new XCommandRefModel { CommandName = "b" } });
        writer.Write(new Dictionary<string, string> { ["a"] = "1" });
        writer.Write(new Dictionary<string, string>());
        stream.Position = 0;
        var reader = new BinaryReader(stream);
        var list = new List<XCommandRefModel> { new XCommandRefModel { CommandName = "a" } };
        // Reading into a list appends, so the existing a stays ahead of the b that was read.
        reader.Read(list);
        Assert.Equal(new[] { "a", "b" }, list.ConvertAll(c => c.CommandName));
        var dict = new Dictionary<string, string>(StringComparer.InvariantCultureIgnoreCase) { ["x"] = "0" };
        reader.ReadDict(dict);
        // The first read adds a to the existing x. The second read finds an empty dictionary and
        // changes nothing, so two keys remain.
        reader.ReadDict(dict);
        Assert.Equal(2, dict.Count);

        var connect = RoundTrip<NetworkConnect>(new NetworkConnect().WithData("A", 1));
        stream = new MemoryStream();
        new NetworkConnect().WithData("a", 2).Serialize(stream);
        stream.Position = 0;
        // Deserialize adds to the data left by the first read, and a matches A regardless of case,
        // so the repeated key makes it throw ArgumentException.
        Assert.Throws<ArgumentException>(() => connect.Deserialize(stream));
    }

    [Fact]
    public void NetworkDataReadsInChunksAndToleratesAShortStream()
    {
        var big = new byte[200000];
        // A fixed seed keeps the 200000 random bytes the same on every run.
        new Random(1).NextBytes(big);
        Assert.Equal(big, RoundTrip<NetworkData>(new NetworkData(big)).Data);

        var stream = new MemoryStream();
        new NetworkData(new byte[] { 1, 2, 3, 4 }).Serialize(stream);
        // Cutting off the last two bytes leaves only the first two data bytes. The test expects
        // the read to keep those two and still report IsValid rather than throw.
        stream.SetLength(stream.Length - 2);
        stream.Position = 0;
        var shortRead = new NetworkData();
        shortRead.Deserialize(stream);
        Assert.Equal(new byte[] { 1, 2 }, shortRead.Data);
        Assert.True(shortRead.IsValid);

        var empty = RoundTrip<NetworkData>(new NetworkData());
        // A NetworkData created without bytes reads back with null Data and is not valid.
        Assert.Null(empty.Data);
        Assert.False(empty.IsValid);
    }
}
