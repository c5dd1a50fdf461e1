/*
 * Tests the add-on class n in two ways. Directly, it uses a recorder for telemetry and logs, an
 * in-memory app state and a test reaver whose tree and version each test changes. End to end, it
 * goes through Host.Program.Main with a JSON tree file and a JSON app-state file. xUnit makes a
 * new instance for each test, so the recorder, state and reaver start fresh. Folder and the
 * NVVARIABLEDELETE_EXIT_CODE variable are process-wide instead, and each test that sets the
 * variable clears it again in a finally block.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Core;
using Xunit;
using static Addon.Common.Utilities;
using static BIOSConnect.Variable.Delete.BIOSConnectVariableDelete;

namespace BIOSConnect.Variable.Delete.Tests
{
  public class AddonTests
  {
    private readonly Recorder recorder = new Recorder();
    private readonly MemoryAppState state = new MemoryAppState();
    private readonly TestReaver reaver = new TestReaver();
    private readonly n addon = new n();
    private static readonly string Folder = Path.Combine(Path.GetTempPath(), "MelvaTo", "9.8.7.6", suffix);

    public AddonTests()
    {
      // The default system id 0x0A1B sits in OEMTYPE208SystemId, nested under OemInfo on the
      // root's second child, so finding it takes a search through children and nested properties.
      reaver.Tree = FSharpOption<DeviceV1>.Some(Tree(Property("OemInfo", new string[0], Property("OEMTYPE208SystemId", "0x0A1B"))));
    }

    private static DevicePropertyV1 Property(string key, params string[] values)
    {
      return new DevicePropertyV1(key, values, new DevicePropertyV1[0]);
    }

    private static DevicePropertyV1 Property(string key, string[] values, params DevicePropertyV1[] nested)
    {
      return new DevicePropertyV1(key, values, nested);
    }

    private static DeviceV1 Tree(params DevicePropertyV1[] oemProperties)
    {
      DeviceV1 leaf = new DeviceV1(new[] { Property("Name", "Display") }, new DeviceV1[0]);
      return new DeviceV1(new[] { Property("Name", "System") }, new[] { leaf, new DeviceV1(oemProperties, new DeviceV1[0]) });
    }

    private LoadParametersV2 Parameters(bool withAppState = true)
    {
      // Null is F# None, which stands for a host that gives no app-state store.
      return new LoadParametersV2(recorder, recorder, withAppState ? FSharpOption<IAppStateDataStoreAdapterV1>.Some(state) : null, reaver);
    }

    /// <summary>
    /// Requires exit status 0. The finally block restores the console and deletes the variable (a
    /// null value removes it) even when that assertion fails.
    /// </summary>
    private static string Host(string tree, string appState, string exitCode = null)
    {
      TextWriter console = Console.Out;
      StringWriter output = new StringWriter();
      Environment.SetEnvironmentVariable("NVVARIABLEDELETE_EXIT_CODE", exitCode);
      try
      {
        Console.SetOut(output);
        Assert.Equal(0, global::Host.Program.Main(new[] { tree, appState }));
      }
      finally
      {
        Console.SetOut(console);
        Environment.SetEnvironmentVariable("NVVARIABLEDELETE_EXIT_CODE", null);
      }
      return output.ToString();
    }

    private static string SampleTree()
    {
      return Path.Combine(AppContext.BaseDirectory, "sample-tree.json");
    }

    [Fact]
    public void HostTriggersAndRunsTheToolOnceThenAnswersStop()
    {
      // GetTempFileName creates the file, and deleting it leaves an unused path, so the host's app
      // state starts from an empty dictionary.
      string appState = Path.GetTempFileName();
      File.Delete(appState);
      string first = Host(SampleTree(), appState);
      Assert.Contains("checkTriggering: trigger 0x0A1B", first);
      Assert.Contains("ProcessComplete 0 sysid=0x0A1B", first);
      Assert.Contains("handleAction: done", first);
      // A tool exit of 0 is expected to store the stop flag in the file. The second run reads it
      // and answers DoNotTrigger stop, skipping handleAction.
      Assert.Contains("\"" + stopKey + "\":\"true\"", File.ReadAllText(appState));
      string second = Host(SampleTree(), appState);
      Assert.Contains("checkTriggering: DoNotTrigger stop", second);
      Assert.DoesNotContain("handleAction", second);
    }

    [Fact]
    public void HostRunsAFailingToolFourTimesThenStopsTrying()
    {
      string appState = Path.GetTempFileName();
      File.Delete(appState);
      // With exit code 3, the first four runs reach the tool and the fourth records attempt_4. The
      // fifth is refused, because a stored count of 4 stops triggering while 3 still triggers, as
      // CheckTriggeringStopsAtStopFlagAndAttemptLimit shows.
      string[] runs = Enumerable.Range(0, 5).Select(_ => Host(SampleTree(), appState, "3")).ToArray();
      Assert.Equal(4, runs.Count(run => run.Contains("ProcessComplete 3")));
      Assert.Contains("SetAppstateValue attempt_4", runs[3]);
      Assert.Contains("checkTriggering: DoNotTrigger max_attempts_reached", runs[4]);
    }

    [Fact]
    public void HostRejectsAMissingOrUnreadableFile()
    {
      // A missing second argument throws IndexOutOfRangeException and a missing tree file throws
      // an IOException; Main catches both and returns 2.
      Assert.Equal(2, global::Host.Program.Main(new[] { SampleTree() }));
      Assert.Equal(2, global::Host.Program.Main(new[] { "/nonexistent/tree.json", Path.GetTempFileName() }));
    }

    private string NoTrigger()
    {
      return Assert.IsType<ChoiceMessage.DoNotTrigger>(Check.Fail(addon.checkTriggering(Parameters(), new TestAddon()))).Item.Item1;
    }

    [Fact]
    public void CheckTriggeringStopsAtStopFlagAndAttemptLimit()
    {
      Directory.CreateDirectory(Folder);
      state.Entries[stopKey] = "true";
      Assert.Equal("stop", NoTrigger());
      Assert.False(Directory.Exists(Folder));
      state.Entries.Remove(stopKey);
      state.Entries[attemptKey] = "4";
      Assert.Equal("max_attempts_reached", NoTrigger());
      state.Entries[attemptKey] = "3";
      Assert.Equal("0x0A1B", Check.Ok(addon.checkTriggering(Parameters(), new TestAddon())));
    }

    [Fact]
    public void CheckTriggeringNeedsAppStateVersionAndSystemId()
    {
      // Each step mends the previous failure and breaks the next piece, so the checks are expected
      // in this order: store, host version, tree, OemInfo, system id key, then its value. The last
      // key is lowercase and has no values, so keys match regardless of case and an empty value
      // list counts as a missing value.
      ChoiceMessage.Action missing = Assert.IsType<ChoiceMessage.Action>(Check.Fail(addon.checkTriggering(Parameters(false), new TestAddon())));
      Assert.Equal(AddonActionStrings.FailureAppstate, missing.Item.Item1);
      Assert.Equal("appstate_datastore_missing", missing.Item.Item2.Value);
      reaver.Version = null;
      Assert.Equal("reaver_version_missing", NoTrigger());
      reaver.Version = FSharpOption<Version>.Some(new Version(9, 8, 7, 6));
      reaver.Tree = null;
      Assert.Equal("device_tree_missing", NoTrigger());
      reaver.Tree = FSharpOption<DeviceV1>.Some(Tree(Property("Name", "Board")));
      Assert.Equal("oem_info_missing", NoTrigger());
      reaver.Tree = FSharpOption<DeviceV1>.Some(Tree(Property("OemType1", "x")));
      Assert.Equal("sysid_missing", NoTrigger());
      reaver.Tree = FSharpOption<DeviceV1>.Some(Tree(Property("oemtype208systemid")));
      Assert.Equal("sysid_value_missing", NoTrigger());
    }

    [Fact]
    public void CheckTriggeringCachesTheSystemId()
    {
      // The id is expected to be cached under sysidKey. With the tree then removed, the call still
      // succeeds, so the cache is read before the tree.
      Assert.Equal("0x0A1B", Check.Ok(addon.checkTriggering(Parameters(), new TestAddon())));
      Assert.Equal("0x0A1B", state.Entries[sysidKey]);
      reaver.Tree = null;
      Assert.Equal("0x0A1B", Check.Ok(addon.checkTriggering(Parameters(), new TestAddon())));
    }

    [Fact]
    public void HandleActionNeedsTheCachedSystemId()
    {
      // With no id cached yet, handleAction fails here, so checkTriggering must have stored the id
      // before it runs.
      MetaChoice.MetaAction missing = Assert.IsType<MetaChoice.MetaAction>(Check.Fail(addon.handleAction(Parameters(), new TestAddon())));
      Assert.Equal(AddonActionStrings.FailureAppstate, missing.Item.Item1);
      Assert.Equal("cached_sysid_missing", missing.Item.Item2.Value);
      missing = Assert.IsType<MetaChoice.MetaAction>(Check.Fail(addon.handleAction(Parameters(false), new TestAddon())));
      Assert.Equal("appstate_datastore_missing", missing.Item.Item2.Value);
    }

    [Fact]
    public void HandleActionClearsTheFolderAndCountsFailedRuns()
    {
      state.Entries[sysidKey] = "0x0A1B";
      Directory.CreateDirectory(Folder);
      File.WriteAllText(Path.Combine(Folder, "stale.txt"), "old");
      Environment.SetEnvironmentVariable("NVVARIABLEDELETE_EXIT_CODE", "3");
      // Another run opens the global mutex while this one holds it, and must find it free after.
      Mutex other = null;
      // Once telemetry reports mutex_acquired, this opens a second handle to the same named global
      // mutex without taking it.
      recorder.OnTrack = line => { if (other == null && line.EndsWith("mutex_acquired")) other = new Mutex(false, "Global\\MELDANIX_BIOSConnect_Variable_Delete"); };
      try
      {
        Check.Ok(addon.handleAction(Parameters(), new TestAddon()));
        bool free = false;
        // The probe needs its own thread because a mutex is owned per thread. The test thread ran
        // handleAction and could re-enter a mutex it still held, so only another thread's
        // zero-timeout WaitOne shows the release.
        Thread run = new Thread(() => { free = other.WaitOne(0); if (free) other.ReleaseMutex(); other.Dispose(); });
        run.Start();
        run.Join();
        Assert.True(free);
        Assert.Equal("1", state.Entries[attemptKey]);
        Assert.False(File.Exists(Path.Combine(Folder, "stale.txt")));
        Assert.True(File.Exists(Path.Combine(Folder, "Extract", "NvVariableDelete.exe")));
        // Starting from "2", the count becomes "3", and a failing exit code is not expected to set
        // the stop flag.
        state.Entries[attemptKey] = "2";
        Check.Ok(addon.handleAction(Parameters(), new TestAddon()));
        Assert.Equal("3", state.Entries[attemptKey]);
        Assert.False(state.Entries.ContainsKey(stopKey));
      }
      finally
      {
        Environment.SetEnvironmentVariable("NVVARIABLEDELETE_EXIT_CODE", null);
      }
      // The verification event names the count read before the run, attempt_2, not the stored "3".
      Assert.Contains("track test.addon 7 Verification attempt_2", recorder.Lines);
      Assert.All(recorder.Metadata, metadata => Assert.Equal("0x0A1B", metadata.Value["sysid"]));
    }
  }
}
