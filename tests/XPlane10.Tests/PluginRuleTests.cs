/*
 * Tests list loading and XDataRef behaviour that need the host's dataref table but not a loaded
 * aircraft. The Step00_ prefix sorts them before every numbered step. Most of them work on a new
 * ServiceWorker of their own instead of the plugin's worker, while sharing the fixture's folder
 * and host.
 */
using System;
using System.IO;
using System.Linq;
using NetworkingDataContracts;
using Xunit;
using XPlane10;
using XPlane10.DataRefs;
using XPlane10.Datarefs;
using static PluginFixture;

/// <summary>
/// The rules that need X-Plane's datarefs; they run first, before the aircraft is loaded.
/// </summary>
public partial class PluginTests
{
    /// <summary>
    /// The host lookup runs twice, once for the id and once for the type flags.
    /// </summary>
    private XDataRef NewDataRef(string name) => new XDataRef { Name = name, RefId = Ref(name), AllDataTypes = NativeMethods.XPLMGetDataRefTypes(Ref(name)) };

    [Fact]
    public void Step00_LoadDatarefsSkipsFamiliesIndexesAndBigArraysAndDefers()
    {
        // The first two lines are header lines. The rows include a blank line and a tab-only line
        // to check that those are ignored.
        var list = Path.Combine(x.Folder, "rules-datarefs.txt");
        File.WriteAllText(list, "header\nversion\n" + string.Join("\n",
            "sim/test/matrix\tfloat[4][8]\ty", "sim/test/big\tfloat[300]\ty", "sim/test/edge\tint[250]\tn\tcount\tedge values",
            "sim/graphics/view/view_type\tint\ty", "\t\t", "", "sim/cockpit/misc/vacuum\tfloat\ty", "test/rules/late\tfloat\tn\tpsi\tlate value") + "\n");
        var svc = new ServiceWorker();
        // Shows that the two-index array, the 300-element array and view_type are left out while
        // the 250-element array is kept. It also shows that test/rules/late, which the host does
        // not know yet, is not added at once.
        Assert.False(DatarefReader.LoadDatarefs(list, svc, true, true));
        Assert.Null(svc.FindDataRef("sim/test/matrix"));
        Assert.Null(svc.FindDataRef("sim/test/big"));
        Assert.Null(svc.FindDataRef("sim/graphics/view/view_type"));
        var edge = svc.FindDataRef("sim/test/edge");
        // The "n" in the third column still gives ReadOnly true here. The unit and description
        // come from the fourth and fifth columns.
        Assert.Equal((250, XPLMDataTypeID.IntArray, true, "count", "edge values", true), (edge.NumberOfChilds, edge.DataType, edge.ReadOnly, edge.DefaultUnit, edge.Description, edge.IsDisposable));
        // Children are named "name:index", so index 249 is the last of 250, and each child links
        // back to the array entry.
        Assert.Same(edge, svc.FindDataRef("sim/test/edge:249").Parent);
        Assert.NotNull(svc.FindDataRef("sim/cockpit/misc/vacuum"));
        Assert.Null(svc.FindDataRef("test/rules/late"));

        // Deferred loading returns false while the held-back name is still unregistered, and true
        // after the same call once RegisterDataRef has made it known.
        Assert.False(DatarefReader.LoadDeferredDataRefs(svc));
        DataRefCallbacks.RegisterDataRef(new Units_of_Measure("test/rules/late"));
        Assert.True(DatarefReader.LoadDeferredDataRefs(svc));
        var late = svc.FindDataRef("test/rules/late");
        Assert.Equal((XPLMDataTypeID.Float, true, "psi", "late value", true), (late.DataType, late.ReadOnly, late.DefaultUnit, late.Description, late.IsDisposable));
        Assert.True(DatarefReader.LoadDatarefs(Path.Combine(x.Folder, "missing.txt"), svc));
    }

    [Fact]
    public void Step00_LoadCommandRefsSplitsNameFromDescription()
    {
        var list = Path.Combine(x.Folder, "rules-commands.txt");
        // Covers a tab separator, a space separator whose double space is kept in the description,
        // a name with no description, which is dropped, and a line that starts with a space, which
        // is also dropped.
        File.WriteAllText(list, "rules/a\tFirst command\nrules/b Second  one\nrules/alone\n leading/space text\n\n");
        var svc = new ServiceWorker();
        DatarefReader.LoadCommandRefs(list, svc);
        Assert.Equal(("First command", true), (Command(svc, "rules/a").CommandDescription, Command(svc, "rules/a").Disposable));
        Assert.Equal("Second  one", Command(svc, "rules/b").CommandDescription);
        Assert.Null(Command(svc, "rules/alone"));
        Assert.Null(Command(svc, "leading/space"));
    }

    [Fact]
    public void Step00_XDataRefTypesArraysAndDropsSmallChanges()
    {
        // When several scalar type flags are set together with an array flag, Double is the type
        // chosen.
        var both = new XDataRef { AllDataTypes = XPLMDataTypeID.Int | XPLMDataTypeID.Float | XPLMDataTypeID.Double | XPLMDataTypeID.FloatArray };
        both.UpdateDataType();
        Assert.Equal(XPLMDataTypeID.Double, both.DataType);

        // This array reads as FloatArray with 9 children. The parent itself cannot be monitored;
        // only its children can be.
        var array = NewDataRef("sim/aircraft/overflow/acf_tank_rat");
        array.UpdateDataType();
        Assert.Equal((XPLMDataTypeID.FloatArray, 9, false), (array.DataType, array.NumberOfChilds, array.CanMonitor));
        Assert.Equal("sim/aircraft/overflow/acf_tank_rat:8", array.Childs[8].Name);
        // The value is written through the host. Update(1) then reads it into child 8 and marks
        // the array dirty.
        SetAt("sim/aircraft/overflow/acf_tank_rat", 8, 0.75f);
        Assert.True(array.Update(1));
        Assert.Equal(0.75, array.Childs[8].CurrentValue);
        Assert.True(array.IsDirty);

        // The first SetValue is a change. GetUpdateEvent returns the event once and then null
        // until the next change.
        var value = new XDataRef { Name = "v" };
        Assert.True(value.SetValue(1.0, false));
        Assert.Equal("1", value.GetUpdateEvent()["VALUE"].ToString());
        Assert.Null(value.GetUpdateEvent());
        value.ClearDirty();
        // A change of 0.0009 is dropped as too small, a forced set is always taken, and a change
        // of 0.002 is accepted. This puts the threshold between those two values.
        Assert.False(value.SetValue(1.0009, false));
        Assert.False(value.IsDirty);
        Assert.True(value.SetValue(1.0, true));
        Assert.True(value.SetValue(1.002, false));
    }

    [Fact]
    public void Step00_XDataRefReadsDataEvery20Counts()
    {
        // A byte dataref reads as a read-only String value.
        var tail = NewDataRef("sim/aircraft/view/acf_tailnum");
        tail.Update(1);
        Assert.Equal((NetworkingDataContracts.GamePlugin.GamePluginTypeID.String, true), (tail.ValueType, tail.ReadOnly));
        tail.ClearDirty();
        NativeMethods.XPLMSetDatab(Ref("sim/aircraft/view/acf_tailnum"), System.Text.Encoding.ASCII.GetBytes("N123"), 0, 4);
        // The value is read at counts 1 and 21 but not at 20. So a change made between reads shows
        // up only at the next count that reads.
        tail.Update(20);
        Assert.False(tail.IsDirty);
        tail.Update(21);
        Assert.True(tail.IsDirty);
        Assert.StartsWith("N123\0", (string)tail.GetUpdateEvent()["VALUE"]);
        // Consumes the host's echo of the byte write, so later output checks do not see it.
        x.ExpectOutput("XPLM set sim/aircraft/view/acf_tailnum bytes 0..3\n");
    }

    [Fact]
    public void Step00_RemoteSetValueWritesByType()
    {
        // Covers an int, a float, a double, a child of a float array and a child of an int array.
        // The host output shows 2.5 written as 2 to the int datarefs.
        foreach (var name in new[] { "sim/cockpit/radios/com1_freq_hz", "sim/flightmodel/weight/m_fuel2", "sim/test/double", "sim/aircraft/overflow/acf_tank_rat", "sim/test/edge" })
        {
            var dref = NewDataRef(name);
            dref.UpdateDataType();
            // For arrays the write goes to child 3, which the host echoes as name[3].
            var target = dref.NumberOfChilds > 0 ? dref.Childs[3] : dref;
            // A pushed remote value only marks the target as needing a write. RemoteSetValue
            // writes it and clears the flag.
            target.PushRemoteValue(2.5);
            Assert.True(target.NeedSetValue);
            target.RemoteSetValue();
            Assert.False(target.NeedSetValue);
        }
        // Waits for the last write, the int array child, and then checks that the earlier four
        // appear in push order.
        var output = x.ExpectOutput("XPLM set sim/test/edge[3] = 2\n");
        Assert.Contains("XPLM set sim/cockpit/radios/com1_freq_hz = 2\nXPLM set sim/flightmodel/weight/m_fuel2 = 2.5\nXPLM set sim/test/double = 2.5\nXPLM set sim/aircraft/overflow/acf_tank_rat[3] = 2.5\n", output);
    }
}
