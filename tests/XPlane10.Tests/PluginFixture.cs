/*
 * Sets up one plugin environment shared by all the ordered plugin tests. It copies the sample
 * simulator folder to a new temp folder and adds test datarefs to its list. It then starts the
 * host, starts a test server whose printed lines are collected, writes preferences pointing the
 * plugin at that server, and starts the plugin. Tests check two streams: server lines through
 * ExpectServer, which moves a cursor past each match, and host output through ExpectOutput, which
 * uses up its buffer up to each match. Reflection helpers read private statics of XPLMInterface
 * and the worker's private fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using NetworkingDataContracts;
using NetworkingDataContracts.GamePlugin;
using Xunit;
using Xunit.Abstractions;
using Xunit.Sdk;
using XPlane10;
using XPlaneHost;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Runs a class's tests in the order of their names: the plugin is one per process, as in X-Plane.
/// </summary>
public class ByNameOrderer : ITestCaseOrderer
{
    /// <summary>
    /// Ordinal order on the method name makes the zero-padded prefixes sort as numbers, so Step00_
    /// tests run before Step01_ and Step09_ before Step10_. Every step depends on the state the
    /// earlier ones left behind.
    /// </summary>
    public IEnumerable<TTestCase> OrderTestCases<TTestCase>(IEnumerable<TTestCase> testCases) where TTestCase : ITestCase
        => testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
}

/// <summary>
/// A copy of the sample X-Plane folder with the plugin started and enabled in it, its preferences
/// pointing at an IXROREN.neXt stand-in in this process.
/// </summary>
public class PluginFixture : IDisposable
{
    /// <summary>
    /// Tab-separated list row. It is in the list while the plugin starts and is removed right
    /// after, so that Step14 can append it again and check that a reload picks it up.
    /// </summary>
    public const string ReloadLine = "sim/test/reload\tfloat\ty\tnumber\tadded before a reload";
    /// <summary>
    /// The "N" GUID format gives 32 hex digits with no hyphens, so each fixture gets a folder name
    /// no other run uses.
    /// </summary>
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "xplane-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// Tests read index 0, 1 and 2 as the plugin's name, signature and description.
    /// </summary>
    public readonly string[] Started;
    public readonly string StartOutput;
    public readonly IXRORENServer.IXRORENServer Server;
    public readonly string PreferencesFile;
    /// <summary>
    /// The server callback adds lines from its own thread, so every read and write of this list
    /// happens under a lock on it.
    /// </summary>
    private readonly List<string> serverLines = new List<string>();
    /// <summary>
    /// Index of the first server line not yet matched by ExpectServer. Lines before it are never
    /// searched again.
    /// </summary>
    private int serverCursor;
    /// <summary>
    /// Host output read but not yet consumed by ExpectOutput. Text after a match stays here for the
    /// next call.
    /// </summary>
    private readonly StringBuilder output = new StringBuilder();

    public PluginFixture()
    {
        // Walks five directories up from the test binary folder to reach the repository's sample
        // folder.
        CopyFolder(Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/XPlane/sample"), Folder);
        var simDataRefs = Path.Combine(Folder, "Resources/Plugins/DataRefs.txt");
        // Adds a two-index array, a 300-element array, a 250-element int array and a double. The
        // Step00_ list-loading tests rely on these to check which arrays are skipped and which are
        // kept.
        File.AppendAllText(simDataRefs, "sim/test/matrix\tfloat[4][8]\ty\tnumber\ttwo indexes\nsim/test/big\tfloat[300]\ty\tnumber\ttoo many\nsim/test/edge\tint[250]\ty\tnumber\tjust enough\nsim/test/double\tdouble\ty\tnumber\ta double\n" + ReloadLine + "\n");
        XPLMHost.XPLMHost_Init(Folder, 12004);

        // Port 0 lets the OS choose a free port. The chosen port is then read from EndPoint and
        // written into the preferences.
        Server = new IXRORENServer.IXRORENServer(0, RemoteServiceResult.CONNECTION_OK, line => { lock (serverLines) serverLines.Add(line); });
        // The preferences path is a non-public static property. It must be written before Start,
        // because Step01 expects Start to have taken the Debug log level and this port from it.
        PreferencesFile = (string)typeof(XPLMInterface).GetProperty("PreferencesFile", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        File.WriteAllText(PreferencesFile, $"{{\"LocalConnection\":false,\"ServerHost\":\"127.0.0.1\",\"ServerPort\":{Server.EndPoint.Port},\"LogLevel\":\"Debug\",\"NoShoutout\":false}}");
        Started = XPLMHost.Start(Folder, 12004);
        StartOutput = XPLMHost.ReadOutput();
        // Removes only the reload row with its newline and leaves the other appended rows in
        // place.
        File.WriteAllText(simDataRefs, File.ReadAllText(simDataRefs).Replace(ReloadLine + "\n", ""));
    }

    /// <summary>
    /// Only files are enumerated, so empty directories in the source are not created. Each file's
    /// parent directory is created before the copy.
    /// </summary>
    private static void CopyFolder(string from, string to)
    {
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target));
            File.Copy(file, target);
        }
    }

    /// <summary>
    /// Pass a Type to read a static field (the target then becomes null), or an object to read an
    /// instance field. The binding flags cover both cases and private members.
    /// </summary>
    public static T Field<T>(object instance, string name)
    {
        var type = instance as Type ?? instance.GetType();
        return (T)type.GetField(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).GetValue(instance is Type ? null : instance);
    }

    /// <summary>
    /// Read again on every access, so after a disable and re-enable it returns whatever worker the
    /// plugin holds at that moment.
    /// </summary>
    public ServiceWorker Worker => Field<ServiceWorker>(typeof(XPLMInterface), "m_ServiceWorker");

    public XCommandRefModel Command(string name) => Command(Worker, name);

    /// <summary>
    /// GetValueOrDefault returns null for an unknown command name. Tests use this to check that a
    /// command was dropped.
    /// </summary>
    public static XCommandRefModel Command(ServiceWorker worker, string name)
        => Field<Dictionary<string, XCommandRefModel>>(worker, "CommandRefs").GetValueOrDefault(name);

    /// <summary>
    /// The next line the server printed that contains text, after the last one found.
    /// </summary>
    public string ExpectServer(string text, int timeoutMs = 8000)
    {
        // Searches forward from the cursor and skips any unmatched lines before the match. For
        // example, with lines [a, b, c] and cursor 0, looking for "c" returns c and sets the
        // cursor to 3, so a and b can no longer match. Because this is a do-while loop, a timeout
        // of 0 still scans once, which Step19 relies on.
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        do
        {
            lock (serverLines)
            {
                for (int i = serverCursor; i < serverLines.Count; i++)
                    if (serverLines[i].Contains(text))
                    {
                        serverCursor = i + 1;
                        return serverLines[i];
                    }
            }
            // Sleeps outside the lock so the server callback can add lines in the meantime.
            Thread.Sleep(20);
        } while (DateTime.Now < until);
        // Takes the lock while building the message, so the listed lines are a consistent
        // snapshot.
        lock (serverLines) throw new XunitException($"server printed no '{text}' after line {serverCursor}:\n{string.Join("\n", serverLines)}");
    }

    public bool ServerPrinted(string text)
    {
        // Searches the whole history and ignores the cursor, so it also finds lines that
        // ExpectServer has already passed.
        lock (serverLines) return serverLines.Any(l => l.Contains(text));
    }

    public void SkipServerLines()
    {
        // Moves the cursor past every line so far, so later expectations only match new lines.
        lock (serverLines) serverCursor = serverLines.Count;
    }

    /// <summary>
    /// Waits for the XPLM stand-in to print text, running the flight loops a frame at a time when asked.
    /// Returns what it printed up to there and forgets it.
    /// </summary>
    public string ExpectOutput(string text, bool runFlightLoops = false, int timeoutMs = 5000)
    {
        // With runFlightLoops set, each try advances the host by one 0.05 s frame before reading
        // output. For example, with buffer "A\nB\nC\n" and text "B\n", it returns "A\nB\n" and
        // leaves "C\n" buffered.
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        do
        {
            if (runFlightLoops) XPLMHost.XPLMHost_Run(0.05f, 0);
            output.Append(XPLMHost.ReadOutput());
            var all = output.ToString();
            int at = all.IndexOf(text, StringComparison.Ordinal);
            if (at >= 0)
            {
                output.Remove(0, at + text.Length);
                return all.Substring(0, at + text.Length);
            }
            Thread.Sleep(20);
        } while (DateTime.Now < until);
        // The message includes the unconsumed output so a failure shows what the host actually
        // printed.
        throw new XunitException($"X-Plane printed no '{text}':\n{output}");
    }

    /// <summary>
    /// Returns 0 when the host knows no dataref by that name. Several steps check for 0 after an
    /// unregister.
    /// </summary>
    public static long Ref(string name) => NativeMethods.XPLMFindDataRef(name);

    /// <summary>
    /// Checks the condition before the deadline, so a condition that is already true returns at
    /// once. It throws only once the deadline has passed with the condition still false.
    /// </summary>
    public static void Wait(Func<bool> condition, int timeoutMs = 5000)
    {
        var until = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!condition())
        {
            if (DateTime.Now > until) throw new XunitException("condition not met in time");
            Thread.Sleep(20);
        }
    }

    public void Dispose()
    {
        // Only IOException is swallowed, so a file still held open does not fail teardown. Other
        // exception types still propagate.
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }
}
