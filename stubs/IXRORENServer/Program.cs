// Stand-in for the IXROREN.neXt application: `IXRORENServer PORT [RESULT]`, then one event a line on
// standard input, until its end or "quit".
using System;
using NetworkingDataContracts;

if (args.Length < 1 || !int.TryParse(args[0], out var port))
{
    Console.Error.WriteLine("usage: IXRORENServer PORT [RESULT]");
    return 2;
}
var result = args.Length > 1 ? Enum.Parse<RemoteServiceResult>(args[1], true) : RemoteServiceResult.CONNECTION_OK;
var server = new IXRORENServer.IXRORENServer(port, result, line => Console.WriteLine(line));
Console.WriteLine($"IXROREN.neXt stand-in listening on {server.EndPoint}, answering {result}");
Console.WriteLine("type: PACKETTYPE EVENTKEY [TRIGGER=text] [NAME=VALUE ...] | quit");
string input;
while ((input = Console.ReadLine()) != null && input.Trim() != "quit")
{
    if (input.Trim().Length > 0)
        server.Send(input.Trim());
}
return 0;
