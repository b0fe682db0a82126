/*
 * Runs the plugin through its lifecycle in one process, in step order. The steps go through start,
 * enable, computed datarefs, aircraft load and the flight loop's paused, waiting and running
 * states. Then comes the network path: handshake, monitoring, value writes, commands, keys,
 * aircraft list, attention, reload, discover, aircraft change and reconnects, ending with disable
 * and stop. Each step builds on what earlier steps left behind, so a step cannot be run on its
 * own. Simulated time advances only through XPLMHost_Run, and messages arrive through
 * x.Server.Send and are checked in server lines or host output.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using NetworkingDataContracts;
using NetworkingDataContracts.GamePlugin;
using Xunit;
using XPlane10;
using XPlane10.DataRefs;
using XPlane10.Datarefs;
using XPlaneHost;
using static PluginFixture;

/// <summary>
/// The plugin as X-Plane runs it, one step after another (X-Plane loads a plugin once a process).
/// </summary>
[TestCaseOrderer("ByNameOrderer", "XPlane10.Tests")]
public partial class PluginTests : IClassFixture<PluginFixture>
{
    private readonly PluginFixture x;

    public PluginTests(PluginFixture fixture)
    {
        x = fixture;
    }

    private static float Get(string name) => NativeMethods.XPLMGetDataf(Ref(name));
    private static void Set(string name, float value) => NativeMethods.XPLMSetDataf(Ref(name), value);
    /// <summary>
    /// Writes a single element at index through the host's float-array setter.
    /// </summary>
    private static void SetAt(string name, int index, float value) => NativeMethods.XPLMSetDatavf(Ref(name), new[] { value }, index, 1);
    /// <summary>
    /// Reads the plugin's private static flight status.
    /// </summary>
    private static PluginFlightStatus Status => Field<PluginFlightStatus>(typeof(XPLMInterface), "PluginFlightStatus");

    /// <summary>
    /// Passes the text as a native ANSI string and frees it right after the receive call returns.
    /// </summary>
    private static void Message(XPLMMessageID message, string text)
    {
        var param = Marshal.StringToHGlobalAnsi(text);
        XPLMInterface.XPluginReceiveMessage(0, message, param);
        Marshal.FreeHGlobal(param);
    }

    [Fact]
    public void Step01_StartGivesNameAndTakesThePreferences()
    {
        // Start returns the name, the signature and a description.
        Assert.Equal("IXROREN.neXt X-Plane Connector", x.Started[0]);
        Assert.Equal("IXROREN.neXt.XPLane10.Connecter", x.Started[1]);
        Assert.StartsWith("Connects X-Plane to IXROREN.neXt", x.Started[2]);
        Assert.Equal(NLog.LogLevel.Debug, NLog.Logger.LogLevel);
        Assert.Equal((false, x.Server.EndPoint.Port), (XPLMInterface.Preferences.LocalConnection, XPLMInterface.Preferences.ServerPort));
    }

    [Fact]
    public void Step02_EnableRegistersDatarefsCommandsAndFlightLoop()
    {
        var names = new[] { "settings/plugin", "settings/units_of_measure", "aircraft/fuel/right_main_level", "aircraft/fuel/left_main_level", "aircraft/fuel/level",
            "aircraft/engine/general_eng_pct_max_rpm", "aircraft/engine/general_eng_max_reached_rpm", "aircraft/suction_pressure" };
        // Each name must be findable in the host and must appear in a broadcast message in the
        // start output.
        foreach (var name in names)
        {
            Assert.NotEqual(0, Ref("ixroren/" + name));
            Assert.Contains("XPLM message 16777216 to plugin -1: ixroren/" + name + "\n", x.StartOutput);
        }
        Assert.NotEqual(0, NativeMethods.XPLMFindCommand("ixroren/flight_controls/flaps_full_down"));
        Assert.Contains("XPLM message 16777369 to plugin -1: ixroren/flight_controls/flaps_full_up\n", x.StartOutput);
        // Before any aircraft is loaded, a one-second run returns 0.
        Assert.Equal(0, XPLMHost.XPLMHost_Run(1, 0));
    }

    [Fact]
    public void Step03_IxrorenDatarefsComputeFromSimulatorValues()
    {
        // The values are chosen so the results below are whole numbers. Left tank 300 of 2000 ×
        // 0.5 gives 30, right tank 500 of 1000 gives 50, total 800 of 2000 gives 40, and 150
        // against a redline of 300 gives 50.
        Set("sim/flightmodel/weight/m_fuel1", 300);
        Set("sim/flightmodel/weight/m_fuel2", 500);
        Set("sim/flightmodel/weight/m_fuel_total", 800);
        Set("sim/aircraft/weight/acf_m_fuel_tot", 2000);
        SetAt("sim/aircraft/overflow/acf_tank_rat", 0, 0.5f);
        SetAt("sim/aircraft/overflow/acf_tank_rat", 1, 0.5f);
        SetAt("sim/flightmodel/engine/ENGN_tacrad", 0, 150);
        Set("sim/aircraft/controls/acf_RSC_redline_eng", 300);
        Set("sim/cockpit/misc/vacuum", 4.5f);
        SetAt("sim/cockpit2/engine/indicators/engine_speed_rpm", 0, 2000);
        // The maximum is read while rpm is 2000. After rpm drops to 1500 it still reads 2000, so
        // it holds the highest value seen.
        Assert.Equal(2000, Get("ixroren/aircraft/engine/general_eng_max_reached_rpm"));
        SetAt("sim/cockpit2/engine/indicators/engine_speed_rpm", 0, 1500);

        Assert.Equal(30, Get("ixroren/aircraft/fuel/left_main_level"), 3);
        Assert.Equal(50, Get("ixroren/aircraft/fuel/right_main_level"), 3);
        Assert.Equal(40, Get("ixroren/aircraft/fuel/level"), 3);
        Assert.Equal(50, Get("ixroren/aircraft/engine/general_eng_pct_max_rpm"), 3);
        Assert.Equal(2000, Get("ixroren/aircraft/engine/general_eng_max_reached_rpm"));
        Assert.Equal(4.5f, Get("ixroren/aircraft/suction_pressure"));
        Assert.Equal((1f, 0f), (Get("ixroren/settings/plugin"), Get("ixroren/settings/units_of_measure")));

        // With zero capacity or zero redline, the computed values read 0.
        Set("sim/aircraft/weight/acf_m_fuel_tot", 0);
        Set("sim/aircraft/controls/acf_RSC_redline_eng", 0);
        Assert.Equal((0f, 0f, 0f), (Get("ixroren/aircraft/fuel/left_main_level"), Get("ixroren/aircraft/fuel/level"), Get("ixroren/aircraft/engine/general_eng_pct_max_rpm")));
        Set("sim/aircraft/weight/acf_m_fuel_tot", 2000);

        // Levels reports three values. A read from offset 1 with room for 5 returns the count 2,
        // fills in 2 and 3, and leaves the rest of the buffer at 0.
        DataRefCallbacks.RegisterDataRef(new Levels());
        var values = new float[5];
        Assert.Equal(2, NativeMethods.XPLMGetDatavf2(Ref("test/array/levels"), values, 1, 5));
        Assert.Equal(new[] { 2f, 3f, 0, 0, 0 }, values);
    }

    private class Levels : IDataRefValue
    {
        /// <summary>
        /// A test dataref registered only by Step03.
        /// </summary>
        public Levels() : base("test/array/levels") { DataType = XPLMDataTypeID.FloatArray; ArraySize = 3; }
        public override float[] GetArrayValue() => new[] { 1f, 2f, 3f };
    }

    [Fact]
    public void Step04_PlaneLoadedReadsCommandsAndAircraftName()
    {
        // Loading reads the commands and aircraft name at once. The status stays NotLoaded until
        // the flight loop runs.
        XPLMHost.LoadAircraft(Path.Combine(x.Folder, "Aircraft/Sample C172/Sample C172.acf"));
        Assert.Equal("Sample Cessna 172", Field<string>(typeof(XPLMInterface), "CurrentAircraftName"));
        var command = x.Command("sim/lights/beacon_lights_toggle");
        Assert.Equal(("Beacon lights toggle.", false), (command.CommandDescription, command.Disposable));
        Assert.NotNull(x.Command("ixroren/flight_controls/flaps_full_up"));
        Assert.Equal(PluginFlightStatus.NotLoaded, Status);
    }

    [Fact]
    public void Step05_FlightLoopWaitsWhilePausedThen30SecondsThenRunsCommands()
    {
        // While paused, a 6 s run returns 1 and the status stays NotLoaded.
        NativeMethods.XPLMSetDatai(Ref("sim/time/paused"), 1);
        Assert.Equal(1, XPLMHost.XPLMHost_Run(6, 0));
        Assert.Equal(PluginFlightStatus.NotLoaded, Status);
        NativeMethods.XPLMSetDatai(Ref("sim/time/paused"), 0);
        XPLMHost.XPLMHost_Run(5, 0);
        Assert.Equal(PluginFlightStatus.WaitingForInit, Status);
        // After WaitingForInit, 28 s is not yet enough. Two more seconds make 30, which moves the
        // status to Running.
        Assert.Equal(0, XPLMHost.XPLMHost_Run(28, 0));
        Assert.NotEqual(0, XPLMHost.XPLMHost_Run(2, 0));
        Assert.Equal(PluginFlightStatus.Running, Status);

        // Commands are queued here and run only in the next flight loop. The unknown command
        // prints nothing, while the begin and end of flaps_down print separately.
        XPLMInterface.ExecuteCommand("sim/lights/beacon_lights_toggle", XCommandType.FireAndForget);
        XPLMInterface.ExecuteCommand("sim/no/such_command", XCommandType.FireAndForget);
        XPLMInterface.ExecuteCommand("sim/flight_controls/flaps_down", XCommandType.StartCommand);
        XPLMInterface.ExecuteCommand("sim/flight_controls/flaps_down", XCommandType.EndCommand);
        Assert.Equal(4, XPLMHost.XPLMHost_Run(0.2f, 0));
        var output = XPLMHost.ReadOutput();
        Assert.Contains("XPLM command sim/lights/beacon_lights_toggle once\nXPLM command sim/flight_controls/flaps_down begin\nXPLM command sim/flight_controls/flaps_down end\n", output);
    }

    [Fact]
    public void Step06_ConnectsWithHandshakeSetupAndAircraft()
    {
        // The handshake line carries the simulator type and version that the plugin sent.
        Assert.Contains("SIMTYPE=XPLANE SIMVERSION=12.00 -> CONNECTION_OK", x.ExpectServer("NetworkConnect: NetworkConnect: XPLANE 2.0.0.0 XPLANE"));
        // Step18 expects 18 datarefs after the aircraft change, down from 24 here.
        Assert.Equal("GP.Setup: 24 datarefs, 5 commands", x.ExpectServer("GP.Setup:"));
        Assert.StartsWith("GP.AircraftChanged: ACF Name 'Sample Cessna 172'", x.ExpectServer("GP.AircraftChanged:"));
    }

    [Fact]
    public void Step07_FlapCommandsSetFlapRequest()
    {
        // The flap command takes effect asynchronously, so the test polls the flap request until
        // it reaches 1, and then 0 after flaps_full_up.
        NativeMethods.XPLMCommandOnce(NativeMethods.XPLMFindCommand("ixroren/flight_controls/flaps_full_down"));
        Wait(() => Get("sim/flightmodel/controls/flaprqst") == 1);
        NativeMethods.XPLMCommandOnce(NativeMethods.XPLMFindCommand("ixroren/flight_controls/flaps_full_up"));
        Wait(() => Get("sim/flightmodel/controls/flaprqst") == 0);
    }

    [Fact]
    public void Step08_MonitoredValuesAreSentOnChange()
    {
        // Starting to monitor sends the current value at once.
        Set("sim/cockpit/misc/vacuum", 2);
        x.Server.Send("GP.StartMonitoring sim/cockpit/misc/vacuum");
        x.ExpectServer("GP.UpdateData: sim/cockpit/misc/vacuum VALUE=2 SEQ=");
        Set("sim/cockpit/misc/vacuum", 2.0004f);
        System.Threading.Thread.Sleep(300);
        Set("sim/cockpit/misc/vacuum", 3);
        Assert.Contains("VALUE=3 SEQ=", x.ExpectServer("GP.UpdateData: sim/cockpit/misc/vacuum"));

        // Monitoring one child sends only that child, never child 0.
        x.Server.Send("GP.StartMonitoring sim/flightmodel/engine/ENGN_tacrad:1");
        x.ExpectServer("GP.UpdateData: sim/flightmodel/engine/ENGN_tacrad:1 VALUE=0 SEQ=");
        SetAt("sim/flightmodel/engine/ENGN_tacrad", 1, 10);
        x.ExpectServer("GP.UpdateData: sim/flightmodel/engine/ENGN_tacrad:1 VALUE=10 SEQ=");

        // ForceUpdate sends the current value again even though it has not changed.
        x.Server.Send("GP.ForceUpdate all");
        x.ExpectServer("GP.UpdateData: sim/cockpit/misc/vacuum VALUE=3 SEQ=");
        x.SkipServerLines();

        // After stop monitoring, vacuum changes are no longer sent, while child 1 is still
        // monitored.
        x.Server.Send("GP.StopMonitoring sim/cockpit/misc/vacuum");
        System.Threading.Thread.Sleep(300);
        Set("sim/cockpit/misc/vacuum", 7);
        SetAt("sim/flightmodel/engine/ENGN_tacrad", 1, 20);
        x.ExpectServer("GP.UpdateData: sim/flightmodel/engine/ENGN_tacrad:1 VALUE=20 SEQ=");
        Assert.False(x.ServerPrinted("vacuum VALUE=7") || x.ServerPrinted("ENGN_tacrad:0") || x.ServerPrinted("vacuum VALUE=2.0004"));
    }

    [Fact]
    public void Step09_SetValueWritesTheDataref()
    {
        // Values are written asynchronously, so the test polls the host until both the int and the
        // array child hold the new value.
        x.Server.Send("GP.SetValue sim/cockpit/radios/com1_freq_hz VALUE=12150");
        x.Server.Send("GP.SetValue sim/aircraft/overflow/acf_tank_rat:2 VALUE=0.25");
        Wait(() => NativeMethods.XPLMGetDatai(Ref("sim/cockpit/radios/com1_freq_hz")) == 12150);
        var values = new float[1];
        Wait(() => NativeMethods.XPLMGetDatavf2(Ref("sim/aircraft/overflow/acf_tank_rat"), values, 2, 1) == 1 && values[0] == 0.25f);
    }

    [Fact]
    public void Step10_ExecuteCommandRunsInTheFlightLoop()
    {
        // Commands run only in a flight loop, so the flight loops are run while waiting for
        // output.
        x.Server.Send("GP.ExecuteCommand sim/flight_controls/flaps_up TRIGGER=StartCommand");
        x.ExpectOutput("XPLM command sim/flight_controls/flaps_up begin\n", true);
        x.Server.Send("GP.ExecuteCommand sim/flight_controls/flaps_up");
        x.ExpectOutput("XPLM command sim/flight_controls/flaps_up once\n", true);
    }

    [Fact]
    public void Step11_ExecuteKeysPressesKeysWithModifierFlags()
    {
        // With REPEAT=1 the four-line key sequence is printed twice. The first wait returns the
        // first round and the second wait returns the second.
        x.Server.Send("GP.ExecuteKeys keys TRIGGER=17;16;65;66 DURATION=20 REPEAT=1");
        var first = x.ExpectOutput("XPLM key: flags 21 key 66\n");
        Assert.EndsWith("XPLM key: flags 13 key 65\nXPLM key: flags 13 key 66\nXPLM key: flags 21 key 65\nXPLM key: flags 21 key 66\n", first);
        Assert.Equal("XPLM key: flags 13 key 65\nXPLM key: flags 13 key 66\nXPLM key: flags 21 key 65\nXPLM key: flags 21 key 66\n", x.ExpectOutput("XPLM key: flags 21 key 66\n"));

        // PAUSE=400 holds back the following key message, so its output comes at least 400 ms
        // after both were sent.
        var watch = Stopwatch.StartNew();
        x.Server.Send("GP.ExecuteKeys pause PAUSE=400");
        x.Server.Send("GP.ExecuteKeys key TRIGGER=18;112");
        Assert.Equal("XPLM key: flags 10 key 112\n", x.ExpectOutput("XPLM key: flags 10 key 112\n"));
        Assert.True(watch.ElapsedMilliseconds >= 400);
    }

    [Fact]
    public void Step12_GetAircraftsSendsAircraftWithLuaDatarefs()
    {
        x.Server.Send("GP.GetAircrafts all");
        var line = x.ExpectServer("GP.AddAircraft:");
        // The aircraft line includes the datarefs and commands found in the sample aircraft's
        // scripts.
        Assert.StartsWith("GP.AddAircraft: ACF Name 'Sample Cessna 172' Type 'C172' TypeRole 'General Aviation' Created 'IXROREN Sample' Manufacturer 'Cessna' aircraft/sample c172/sample c172.acf datarefs [sample/c172/beacon, sample/c172/lights] commands [sample/c172/toggle_beacon]", line);
    }

    [Fact]
    public void Step13_AttentionIsSpokenUnlessShoutoutsAreOffWhichIsSaved()
    {
        x.Server.Send("GP.RequestAttention Hello");
        x.ExpectOutput("XPLM speak: Hello\n");
        // Clicking the menu item returns 1. After the toggle, the attention request is not spoken.
        Assert.Equal(1, XPLMHost.XPLMHost_ClickMenu("Toggle Shoutouts"));
        x.Server.Send("GP.RequestAttention Quiet");
        // The key output is used as a marker that the request sent before it has already been
        // handled.
        x.Server.Send("GP.ExecuteKeys key TRIGGER=65");
        Assert.DoesNotContain("Quiet", x.ExpectOutput("XPLM key: flags 16 key 65\n"));
        // The plugin writes its preferences on this message, and the toggled setting is saved as
        // true.
        XPLMInterface.XPluginReceiveMessage(0, XPLMMessageID.XPLM_MSG_WILL_WRITE_PREFS, IntPtr.Zero);
        Assert.Matches("\"NoShoutout\"\\s*:\\s*true", File.ReadAllText(x.PreferencesFile));
        // Turns shoutouts back on for the later steps.
        XPLMHost.XPLMHost_ClickMenu("Toggle Shoutouts");
    }

    [Fact]
    public void Step14_ReloadMenuReadsTheDatarefListsAgain()
    {
        Assert.Null(x.Worker.FindDataRef("sim/test/reload"));
        // The row that the fixture removed after start is appended again, so only a reload can
        // find it.
        File.AppendAllText(Path.Combine(x.Folder, "Resources/Plugins/DataRefs.txt"), ReloadLine + "\n");
        Assert.Equal(1, XPLMHost.XPLMHost_ClickMenu("Reload DataRefs"));
        Assert.Equal("added before a reload", x.Worker.FindDataRef("sim/test/reload").Description);
    }

    [Fact]
    public void Step15_OtherPluginsAddDatarefsAndCommands()
    {
        // A dataref announced by another plugin is added only if the host knows its name. unknown
        // is left out.
        DataRefCallbacks.RegisterDataRef(new Ixroren_Has_Plugin("other/plugin/flag"));
        Message(XPLMMessageID.XPLM_MSG_ADD_DATAREF, "other/plugin/flag");
        Message(XPLMMessageID.XPLM_MSG_ADD_DATAREF, "other/plugin/unknown");
        // An announced command gets the description "Plugin Command" and is marked disposable.
        Message(XPLMMessageID.XPLM_MSG_ADD_COMMANDREF, "other/plugin/command");
        var flag = x.Worker.FindDataRef("other/plugin/flag");
        Assert.Equal((XPLMDataTypeID.Float, true), (flag.DataType, flag.ReadOnly));
        Assert.Null(x.Worker.FindDataRef("other/plugin/unknown"));
        Assert.Equal(("Plugin Command", true), (x.Command("other/plugin/command").CommandDescription, x.Command("other/plugin/command").Disposable));
    }

    [Fact]
    public void Step16_DiscoverSendsEveryDatarefAndCommand()
    {
        // Discovery sends each array as one entry with its child count and no entries for its
        // children, then ends with ENDDISCOVER.
        x.Server.Send("XP.DISCOVER all");
        x.ExpectServer("GP.AddDataRef: XDataRefModel sim/aircraft/overflow/acf_tank_rat Double ratio Childs=9");
        x.ExpectServer("GP.AddCommandRef: XCommandRefModel other/plugin/command");
        x.ExpectServer("XP.ENDDISCOVER: XP.ENDDISCOVER");
        Assert.False(x.ServerPrinted("GP.AddDataRef: XDataRefModel sim/aircraft/overflow/acf_tank_rat:"));
    }

    [Fact]
    public void Step17_AircraftChangeDropsDisposables()
    {
        // Writes a minimal text acf so the aircraft-change path can run.
        var acf = Path.Combine(x.Folder, "Aircraft/Other/Other.acf");
        Directory.CreateDirectory(Path.GetDirectoryName(acf));
        File.WriteAllText(acf, "I\n1100 Version\nACF\nP acf/_descrip Other Plane\n");
        // Items marked disposable, such as the plugin's own settings dataref and the added
        // command, are gone after the change. Simulator commands and other/plugin/flag remain.
        Assert.True(x.Worker.FindDataRef("ixroren/settings/plugin").IsDisposable);
        XPLMHost.LoadAircraft(acf);
        x.ExpectServer("GP.AircraftChanged: ACF Name 'Other Plane'");
        Assert.Null(x.Command("other/plugin/command"));
        Assert.Null(x.Worker.FindDataRef("ixroren/settings/plugin"));
        Assert.NotNull(x.Command("sim/lights/beacon_lights_toggle"));
        Assert.NotNull(x.Worker.FindDataRef("other/plugin/flag"));
    }

    [Fact]
    public void Step18_RejectedAnswerClosesAndShutdownReconnects()
    {
        // Shutdown makes the plugin disconnect and reconnect, and the new setup shows 18 datarefs.
        x.Server.Send("GP.StartMonitoring sim/cockpit/misc/vacuum");
        x.Server.Send("GP.Shutdown bye");
        x.ExpectServer("GP.Disconnect: DISCONNECT");
        x.ExpectServer("-> CONNECTION_OK");
        Assert.Equal("GP.Setup: 18 datarefs, 5 commands", x.ExpectServer("GP.Setup:"));
        x.ExpectServer("GP.AircraftChanged: ACF Name 'Other Plane'");

        // A rejected answer is followed by another connect attempt, which succeeds once the server
        // answers OK again.
        x.Server.Result = RemoteServiceResult.CONNECTION_REJECTED;
        x.Server.Send("GP.Shutdown bye");
        x.ExpectServer("GP.Disconnect: DISCONNECT");
        x.ExpectServer("-> CONNECTION_REJECTED");
        x.Server.Result = RemoteServiceResult.CONNECTION_OK;
        x.ExpectServer("-> CONNECTION_OK");
        Assert.Equal("GP.Setup: 18 datarefs, 5 commands", x.ExpectServer("GP.Setup:"));
        x.ExpectServer("GP.AircraftChanged: ACF Name 'Other Plane'");
    }

    [Fact]
    public void Step19_OutdatedAsksForAttentionAndStopsReconnecting()
    {
        // An outdated answer makes the plugin speak an update request. No connect attempt is seen
        // in the 4.5 s after that.
        x.Server.Result = RemoteServiceResult.CONNECTION_OUTDATED;
        x.Server.Send("GP.Shutdown bye");
        x.ExpectServer("-> CONNECTION_OUTDATED");
        x.ExpectOutput("XPLM speak: IXROREN.neXt: Please update the x-plane plugin\n");
        x.SkipServerLines();
        System.Threading.Thread.Sleep(4500);
        // A timeout of 0 still scans once, so this throws only if no connect line has arrived
        // since the skip.
        Assert.Throws<Xunit.Sdk.XunitException>(() => x.ExpectServer("NetworkConnect:", 0));
    }

    [Fact]
    public void Step20_EnabledAgainItStartsTheInitSequenceWithoutAPlaneLoad()
    {
        // Enabling again and running 36 s, which covers the 30 s wait, leads to setup and the
        // aircraft message without loading a plane again.
        XPLMInterface.XPluginDisable();
        x.Server.Result = RemoteServiceResult.CONNECTION_OK;
        Assert.Equal(1, XPLMInterface.XPluginEnable());
        XPLMHost.XPLMHost_Run(36, 0);
        x.ExpectServer("GP.Setup:");
        x.ExpectServer("GP.AircraftChanged: ACF Name 'Other Plane'");
    }

    [Fact]
    public void Step21_DisableUnregistersEverythingAndStopsWorkers()
    {
        // Takes the background worker before disabling, because its running state is checked after
        // stop.
        var worker = Field<IXROREN.neXt.Base.IXRORENBackgroundWorker>(x.Worker, "m_Worker");
        XPLMInterface.XPluginDisable();
        XPLMInterface.XPluginStop();
        Assert.Equal(0, Ref("ixroren/settings/plugin"));
        Assert.Equal(0, Ref("other/plugin/flag"));
        XPLMInterface.ExecuteCommand("sim/lights/beacon_lights_toggle", XCommandType.FireAndForget);
        Assert.Equal(0, XPLMHost.XPLMHost_Run(1, 0));
        // After stop, the flap command no longer changes the flap request, even after waiting.
        NativeMethods.XPLMCommandOnce(NativeMethods.XPLMFindCommand("ixroren/flight_controls/flaps_full_down"));
        Assert.False(worker.IsRunning);
        System.Threading.Thread.Sleep(300);
        Assert.Equal(0, Get("sim/flightmodel/controls/flaprqst"));

        // While a file named after the preferences file with .disable added exists, enable still
        // returns 1 but registers no datarefs. The file is deleted afterwards.
        File.WriteAllText(x.PreferencesFile + ".disable", "");
        Assert.Equal(1, XPLMInterface.XPluginEnable());
        Assert.Equal(0, Ref("ixroren/settings/plugin"));
        XPLMInterface.XPluginDisable();
        File.Delete(x.PreferencesFile + ".disable");
    }
}
