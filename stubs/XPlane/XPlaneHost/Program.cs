// Stand-in for X-Plane's host program: starts the plugin on an X-Plane folder and takes one command
// a line from standard input, the way a user drives X-Plane.
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;
using XPlane10;
using XPlaneHost;

if (args.Length < 1)
{
    Console.Error.WriteLine("usage: XPlaneHost XPLANE_FOLDER");
    return 2;
}
var started = XPLMHost.Start(Path.GetFullPath(args[0]), 12100);
Console.WriteLine($"Plugin '{started[0]}' signature '{started[1]}': {started[2]}");
Console.WriteLine("commands: load ACF_FILE | run SECONDS | get DATAREF | set DATAREF[INDEX] VALUE | cmd COMMAND | menu ITEM | msg NUMBER [TEXT] | quit");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length == 0) continue;
    var parts = words.Length > 1 ? words[1].Split(' ', 2, StringSplitOptions.RemoveEmptyEntries) : new string[0];
    if (words[0] == "quit") break;
    try
    {
        switch (words[0])
        {
            case "load":
                XPLMHost.LoadAircraft(Path.GetFullPath(words[1]));
                break;
            case "run":
                // Simulated time passes only during a run command, for the given seconds with a 5
                // ms sleep per frame; X-Plane itself keeps running flight loops without waiting
                // for input.
                XPLMHost.XPLMHost_Run(float.Parse(words[1], CultureInfo.InvariantCulture), 5);
                break;
            case "get":
                Console.WriteLine($"{parts[0]} = {Get(parts[0])}");
                break;
            case "set":
                Set(parts[0], double.Parse(parts[1], CultureInfo.InvariantCulture));
                break;
            case "cmd":
                var command = NativeMethods.XPLMFindCommand(words[1]);
                if (command == 0) Console.WriteLine($"unknown command {words[1]}");
                else NativeMethods.XPLMCommandOnce(command);
                break;
            case "menu":
                if (XPLMHost.XPLMHost_ClickMenu(words[1]) == 0) Console.WriteLine("no such menu item");
                break;
            case "msg":
                var text = parts.Length > 1 ? Marshal.StringToHGlobalAnsi(parts[1]) : IntPtr.Zero;
                XPLMInterface.XPluginReceiveMessage(0, (XPLMMessageID)int.Parse(parts[0], CultureInfo.InvariantCulture), text);
                break;
            default:
                Console.WriteLine($"unknown command {words[0]}");
                break;
        }
    }
    catch (Exception ex) when (ex is FormatException || ex is IndexOutOfRangeException)
    {
        Console.WriteLine($"cannot read '{line}': {ex.Message}");
    }
}
XPLMInterface.XPluginDisable();
XPLMInterface.XPluginStop();
return 0;

// NAME or NAME[INDEX] for one value of an array.
static (long dataRef, int index) Find(string name)
{
    int open = name.IndexOf('[');
    var dataRef = NativeMethods.XPLMFindDataRef(open < 0 ? name : name.Substring(0, open));
    if (dataRef == 0) throw new FormatException($"unknown dataref {name}");
    return (dataRef, open < 0 ? -1 : int.Parse(name.Substring(open + 1).TrimEnd(']'), CultureInfo.InvariantCulture));
}

static string Get(string name)
{
    var (dataRef, index) = Find(name);
    var types = NativeMethods.XPLMGetDataRefTypes(dataRef);
    if (index < 0)
        return NativeMethods.XPLMGetDatad(dataRef).ToString(CultureInfo.InvariantCulture);
    var values = new float[1];
    if (types.HasFlag(XPLMDataTypeID.FloatArray))
        NativeMethods.XPLMGetDatavf2(dataRef, values, index, 1);
    else
        unsafe { int value; NativeMethods.XPLMGetDatavi(dataRef, &value, index, 1); values[0] = value; }
    return values[0].ToString(CultureInfo.InvariantCulture);
}

static void Set(string name, double value)
{
    var (dataRef, index) = Find(name);
    if (index < 0)
        NativeMethods.XPLMSetDatad(dataRef, value);
    else if (NativeMethods.XPLMGetDataRefTypes(dataRef).HasFlag(XPLMDataTypeID.FloatArray))
        NativeMethods.XPLMSetDatavf(dataRef, new[] { (float)value }, index, 1);
    else
        NativeMethods.XPLMSetDatavi(dataRef, new[] { (int)value }, index, 1);
}
