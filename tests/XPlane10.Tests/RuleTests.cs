/*
 * Tests plugin parts that run without the simulator host: reading acf files, scanning scripts and
 * lists, the preferences file round trip, SmartLock, ManagedQueue and contract serialization. Each
 * test instance works in its own temp subfolder, which Dispose deletes along with everything in
 * it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using IXROREN.neXt.Data.DataContracts;
using IXROREN.neXt.Globals;
using NetworkingDataContracts;
using NetworkingDataContracts.GamePlugin;
using NetworkingDataContracts.vFIP;
using XPlane;
using XPlane10;
using XPlane10.Datarefs;
using Xunit;

/// <summary>
/// The plugin's rules that need no X-Plane.
/// </summary>
public class RuleTests : IDisposable
{
    private readonly string folder = Directory.CreateTempSubdirectory("xplane-rules").FullName;

    public void Dispose() => Directory.Delete(folder, true);

    /// <summary>
    /// Creates the parent directories first, so a path can include subfolders.
    /// </summary>
    private string Write(string name, string text)
    {
        var path = Path.Combine(folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
        return path;
    }

    [Fact]
    public void ReadAircraftAcfFallsBackForNameAndKeepsRoleOrder()
    {
        // The name comes from acf/_descrip. When both the military and the airliner flags are set,
        // the role is Airliner. Filename is the file name without its extension.
        var described = DatarefReader.ReadAircraftAcf(Write("a/Described.acf", "I\n1100 Version\nACF\nP acf/_descrip A description\nP acf/_is_military 1\nP acf/_is_airliner 1\n"));
        Assert.Equal(("A description", "Airliner", "Described"), (described.Name, described.AircraftTypeRole, described.Filename));
        // Without a description the name falls back to the file name. Here the role comes out as
        // Other.
        var bare = DatarefReader.ReadAircraftAcf(Write("a/Bare.acf", "I\n1100 Version\nACF\nP acf/_is_helicopter 1 \n"));
        Assert.Equal(("Bare", "Other"), (bare.Name, bare.AircraftTypeRole));
        Assert.Null(DatarefReader.ReadAircraftAcf(Write("a/Binary.acf", "X\n1100\nACF\n")));
        Assert.Null(DatarefReader.ReadAircraftAcf(Path.Combine(folder, "missing.acf")));
    }

    [Fact]
    public void ScannerReadsLuaDatarefsAndCommands()
    {
        // Only lua/a, lua/b and lua/f are found. lua/c (string) is skipped, lua/d is skipped
        // because MISSING is not resolved, and the commented-out lua/e is skipped. The local SIZE
        // constant gives lua/b six children, and the "w" argument makes it writable.
        Write("lua/sub/a.lua", "local SIZE = 6\nx = create_dataref(\"lua/a\", \"number\")\ny=create_dataref(\"lua/b\",\"array[\" .. tostring(SIZE) .. \"]\", \"w\") -- (note)\n" +
            "z = create_dataref(\"lua/c\", \"string\")\nq = create_dataref(\"lua/d\", \"array[\" .. tostring(MISSING) .. \"]\")\nc = create_command(\"lua/cmd\", \"Do it now\", \"f()\")\n-- w = create_dataref(\"lua/e\", \"number\")\n");
        Write("lua/b.lua", "u = create_dataref(\"lua/f\", \"array[3]\")\n");
        var scanner = new DatarefScanner(folder);
        scanner.ScanTree(Path.Combine(folder, "lua"));
        Assert.Equal(new[] { "lua/a", "lua/b", "lua/f" }, scanner.DataRefs.Select(d => d.Name));
        Assert.Equal((true, 0, true), (scanner.DataRefs[0].ReadOnly, scanner.DataRefs[0].NumberOfChilds, scanner.DataRefs[0].Disposable));
        Assert.Equal((false, 6), (scanner.DataRefs[1].ReadOnly, scanner.DataRefs[1].NumberOfChilds));
        Assert.Equal(3, scanner.DataRefs[2].NumberOfChilds);
        var command = Assert.Single(scanner.CommandRefs);
        Assert.Equal(("lua/cmd", "Do it now"), (command.CommandName, command.CommandDescription));
    }

    [Fact]
    public void ScannerReadsListsAndAcfWithItsMD5()
    {
        // The two header lines are skipped. The two-index array, int[21] and int[x] are dropped,
        // and int[20] is kept. The "n" column gives ReadOnly true, and the unit comes out as
        // NUMBER.
        var datarefs = DatarefScanner.ReadDatarefsFile(Write("DataRefs.txt", "A\n1\nsim/a\tfloat\tn\tkg\tAn a\nsim/m\tfloat[2][3]\ty\nsim/big\tint[21]\ty\nsim/twenty\tint[20]\ty\nsim/bad\tint[x]\ty\n\t\n"));
        Assert.Equal(new[] { "sim/a", "sim/twenty" }, datarefs.Select(d => d.Name));
        Assert.Equal((true, "An a", "NUMBER", true), (datarefs[0].ReadOnly, datarefs[0].Description, datarefs[0].DefaultUnit, datarefs[0].Disposable));
        // With other flags the same file yields three entries.
        Assert.Equal(3, DatarefScanner.ReadDatarefsFile(Path.Combine(folder, "DataRefs.txt"), false, true, false).Count);
        Assert.Empty(DatarefScanner.ReadDatarefsFile(Path.Combine(folder, "none.txt")));

        var commands = DatarefScanner.ReadCommandsFile(Write("Commands.txt", "sim/a\tDo a\nsim/b\n\n"), false);
        Assert.Equal(new[] { ("sim/a", "Do a", false), ("sim/b", "", false) }, commands.Select(c => (c.CommandName, c.CommandDescription, c.Disposable)));
        // A missing commands file returns null, while a missing dataref file returns an empty
        // list.
        Assert.Null(DatarefScanner.ReadCommandsFile(Path.Combine(folder, "none.txt")));

        var acf = Write("Aircraft/Jet/Jet.acf", "I\n1100 Version\nACF\nP acf/_name Jet\nP acf/_author Someone\nP acf/_is_seaplane 1\n");
        var entry = new DatarefScanner(folder).ReadAircraftAcf(acf);
        // Through the scanner, the file name is relative to the root and lowercased, the category
        // is the aircraft's folder name, and the MD5 is the lowercase hex of the file's bytes.
        Assert.Equal(("Jet", "Someone", "Seaplane", "aircraft/jet/jet.acf", "Jet"), (entry.Name, entry.CreatedBy, entry.AircraftTypeRole, entry.Filename, entry.DatarefCategory));
        Assert.Equal(Convert.ToHexString(MD5.HashData(File.ReadAllBytes(acf))).ToLowerInvariant(), entry.MD5);
        Assert.Null(new DatarefScanner(folder).ReadAircraftAcf(Write("Aircraft/Bin.acf", "binary")));
    }

    [Fact]
    public void PreferencesRoundTripThroughDataLoader()
    {
        var file = Path.Combine(folder, "prefs.sdm");
        DataLoader.SaveToFile(file, new ServiceWorkerPrefs { LocalConnection = false, ServerHost = "localhost", ServerPort = 9000, LogLevel = "Warn", NoShoutout = true });
        var read = DataLoader.ReadFromFile<ServiceWorkerPrefs>(file);
        Assert.Equal((false, "localhost", 9000, "Warn", true), (read.LocalConnection, read.ServerHost, read.ServerPort, read.LogLevel, read.NoShoutout));
        File.WriteAllText(file, "{ not json");
        var broken = DataLoader.ReadFromFile<ServiceWorkerPrefs>(file);
        Assert.Equal((true, "127.0.0.1", 8181), (broken.LocalConnection, broken.ServerHost, broken.ServerPort));
        Assert.Equal(8181, DataLoader.ReadFromFile<ServiceWorkerPrefs>(Path.Combine(folder, "missing.sdm")).ServerPort);
        // Saving into a folder that does not exist throws instead of creating it.
        Assert.Throws<DirectoryNotFoundException>(() => DataLoader.SaveToFile(Path.Combine(folder, "missing/prefs.sdm"), read));
    }

    [Fact]
    public void SmartLockReturnsSwallowsAndTimesOut()
    {
        var smartLock = new SmartLock("test");
        Assert.Equal(5, smartLock.Lock(() => 5));
        // An exception inside Lock is swallowed and gives the type's default value. The lock is
        // not left held afterwards.
        Assert.Null(smartLock.Lock<string>(() => throw new InvalidOperationException()));
        Assert.False(smartLock.IsLocked);
        Assert.True(smartLock.Request());
        bool? other = null;
        // A request from another thread without waiting returns false while this thread holds the
        // lock.
        var thread = new Thread(() => other = smartLock.Request(waitForLock: false));
        thread.Start();
        thread.Join();
        Assert.False(other);
        smartLock.Release();
        Assert.Equal(0, smartLock.NumLocks);
    }

    [Fact]
    public void ManagedQueueHandlesItemsInOrderOffTheCallerAndDropsTheOldest()
    {
        var handled = new ConcurrentQueue<(int, int)>();
        var gate = new ManualResetEventSlim();
        var done = new ManualResetEventSlim();
        // Item 0 blocks the handler until the gate opens, so the later items pile up in the queue.
        var queue = new ManagedQueue<int>("test", "arg", (sender, item) =>
        {
            handled.Enqueue((item, Environment.CurrentManagedThreadId));
            if (item == 0) gate.Wait(5000);
            if (item == 9) done.Set();
            return 0;
        });
        queue.MaxQueueSize = 3;
        // Waits until item 0 is being handled, so it is no longer counted in the queue.
        queue.Push(0);
        SpinWait.SpinUntil(() => !handled.IsEmpty, 5000);
        // With a limit of 3, pushing 1 to 9 drops the oldest items and keeps 7, 8 and 9.
        for (int i = 1; i <= 9; i++) queue.Push(i);
        Assert.Equal(3, queue.Size);
        gate.Set();
        Assert.True(done.Wait(5000));
        Assert.Equal(new[] { 0, 7, 8, 9 }, handled.Select(h => h.Item1));
        // Items are handled on a thread other than the one that pushed them.
        Assert.DoesNotContain(handled, h => h.Item2 == Environment.CurrentManagedThreadId);
        queue.Stop();
    }

    [Fact]
    public void ContractCopyKeepsTypedEventDataAndValueTypes()
    {
        var stream = new MemoryStream();
        // Three event writes and three model writes go one after another into one stream and are
        // read back in the same order.
        new NetworkEvent("k", "n", "t").WithData("S", "text").WithData("D", 2.5).WithData("I", 7).Serialize(stream);
        new XDataRefModel { Name = "s", ValueType = GamePluginTypeID.String, CurrentValue = "abc" }.Serialize(stream);
        new XDataRefModel { Name = "d", ValueType = GamePluginTypeID.Bool, CurrentValue = true }.Serialize(stream);
        new XDataRefModel { Name = "n", ValueType = GamePluginTypeID.String }.Serialize(stream);
        stream.Position = 0;
        var e = new NetworkEvent();
        e.Deserialize(stream);
        // Looking up "s" finds the value stored under "S". The int 7 comes back as the double 7.0,
        // and GetData<int> converts it back to 7.
        Assert.Equal(new object[] { "text", 2.5, 7.0 }, new[] { e["s"], e["D"], e["I"] });
        Assert.Equal(7, e.GetData<int>("I"));
        var models = Enumerable.Range(0, 3).Select(_ => { var m = new XDataRefModel(); m.Deserialize(stream); return m; }).ToList();
        // The bool comes back as 1.0 and a string with no value as "". The stream is read to its
        // end.
        Assert.Equal(new object[] { "abc", 1.0, "" }, models.Select(m => m.CurrentValue));
        Assert.Equal(stream.Length, stream.Position);

        // Deserializing into an existing update replaces its data with the empty array that was
        // read.
        var update = new vFIPUpdate("FIP-1", 1, new[] { new vFIPUpdate_Data() });
        stream = new MemoryStream();
        new vFIPUpdate("FIP-1", 2, new vFIPUpdate_Data[0]).Serialize(stream);
        stream.Position = 0;
        update.Deserialize(stream);
        Assert.Empty(update.Data);

        var culture = CultureInfo.CurrentCulture;
        // Under de-DE, 12.5 still comes back as 12.5. The previous culture is restored in finally.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try { Assert.Equal(12.5, new NetworkConnect().WithData("SIMVERSION", 12.5).GetData<double>("SIMVERSION")); }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}
