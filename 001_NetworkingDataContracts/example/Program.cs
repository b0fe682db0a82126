// The contracts library's example: three packets written into one stream, read back and printed.
using System;
using System.IO;
using System.Linq;
using NetworkingDataContracts;
using NetworkingDataContracts.vFIP;

// The three packets go back to back into one memory stream, so they must be read in the same
// order, each Deserialize taking only its own bytes.
var stream = new MemoryStream();
new NetworkConnect { ClientName = "example", RemoteApiVersion = ContractConstants.RemoteApiVersion, ContractName = "vFIP", ContractVersion = vFIPServiceConstants.RemoteApiVersion }
    .WithData("SIMVERSION", 12.1).Serialize(stream);
new NetworkEvent("GP.SetValue", "Flaps", "").WithData("VALUE", 0.5).Serialize(stream);
var devices = new vFIPDeviceList { new vFIPDevice { Serial = "FIP-1" } };
// The device's setup events travel inside the device list and come back with it.
devices[0].DeviceSetupEvents.Add(new NetworkEvent(vFIPServiceConstants.VFIP_EVENT_GAUGE_ADD, "Gauge", "").WithData("GAUGE", "altimeter"));
devices.Serialize(stream);

// Without rewinding, reading would start after the written data.
stream.Position = 0;
var connect = new NetworkConnect();
connect.Deserialize(stream);
var networkEvent = new NetworkEvent();
networkEvent.Deserialize(stream);
var readDevices = new vFIPDeviceList();
readDevices.Deserialize(stream);

// GetData reads back the values attached with WithData under the same keys.
Console.WriteLine($"{connect} SIMVERSION={connect.GetData<double>("SIMVERSION")}");
Console.WriteLine($"{networkEvent} VALUE={networkEvent.GetData<double>("VALUE")}");
foreach (var device in readDevices)
    Console.WriteLine($"vFIPDevice {device.Serial} {device.DeviceType} setup: {string.Join("; ", device.DeviceSetupEvents.Select(e => e.ToString()))}");
