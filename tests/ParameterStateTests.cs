/*
 * Tests the static parameter mailboxes that route telemetry and log calls from the V3 and V4
 * utilities to adapters. The first test loads two recorders in turn and checks that only the later
 * one receives calls, in the expected line format. The second loads a separate copy of the
 * assembly, whose mailboxes were never loaded, and checks that the calls return within a time
 * limit.
 */
using System;
using System.Reflection;
using System.Runtime.Loader;
using System.Threading.Tasks;
using Addon.Common;
using Addon.Interfaces.V3;
using Addon.Interfaces.V4;
using Microsoft.FSharp.Core;
using Xunit;
using static Addon.Common.Utilities;

namespace BIOSConnect.Variable.Delete.Tests
{
  public class ParameterStateTests
  {
    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void TelemetryAndLogsReachTheLatestLoadedAdapters(int version)
    {
      Recorder earlier = new Recorder();
      Recorder latest = new Recorder();
      // Each Load replaces the adapters from the one before, so earlier should receive nothing.
      foreach (Recorder recorder in new[] { earlier, latest })
      {
        if (version == 3)
          UtilitiesV3.ParameterStateV3.Post(UtilitiesV3.LoadParameterMsgsV3.NewLoad(new LoadParametersV3(recorder, recorder)));
        else
          UtilitiesV4.ParameterStateV4.Post(UtilitiesV4.LoadParameterMsgsV4.NewLoad(new LoadParametersV4(recorder, recorder)));
      }
      Action<AddonActionStrings, FSharpOption<string>> track = (action, details) =>
      {
        if (version == 3) UtilitiesV3.TelemetryAddonActionV3(action, details, new TestAddon());
        else UtilitiesV4.TelemetryAddonActionV4(action, details, new TestAddon());
      };
      // Telemetry with details records a track line and also an info line "Action: details".
      // Without details, the info line is just the action name.
      track(AddonActionStrings.FileWrite, FSharpOption<string>.Some("zip_success"));
      track(AddonActionStrings.ProcessStart, null);
      // Each LogLevel reaches the matching logger method, in this order.
      foreach (LogLevel level in new[] { LogLevel.Error, LogLevel.Warn, LogLevel.Info, LogLevel.Debug })
      {
        if (version == 3) UtilitiesV3.LogAddonV3(new TestAddon(), level, "message");
        else UtilitiesV4.LogAddonV4(new TestAddon(), level, "message");
      }
      Assert.Empty(earlier.Lines);
      Assert.Equal(new[]
      {
        "track test.addon 7 FileWrite zip_success", "info test.addon 7 FileWrite: zip_success",
        "track test.addon 7 ProcessStart", "info test.addon 7 ProcessStart",
        "error test.addon 7 message", "warn test.addon 7 message", "info test.addon 7 message", "debug test.addon 7 message"
      }, latest.Lines);
      // These telemetry calls pass no metadata, so every recorded entry is None.
      Assert.All(latest.Metadata, Assert.Null);
    }

    [Fact]
    public void BeforeAnyLoadTelemetryAndLogsAreDropped()
    {
      // A fresh copy of the module, whose mailboxes have never been loaded.
      AssemblyLoadContext fresh = new AssemblyLoadContext("fresh", true);
      // A collectible context gives this copy of the assembly its own static state, separate from
      // the one the other tests load.
      Assembly module = fresh.LoadFromAssemblyPath(typeof(UtilitiesV3).Assembly.Location);
      // The enum values must come from the fresh copy because its types differ from the test's
      // own, and nested types are named with "+".
      object action = Enum.Parse(module.GetType("Addon.Common.Utilities+AddonActionStrings"), "FileWrite");
      object level = module.GetType("Addon.Common.Utilities+LogLevel").GetProperty("Info").GetValue(null);
      // Running on a task lets a blocked call be bounded by the Wait timeout below.
      Task calls = Task.Run(() =>
      {
        foreach (string version in new[] { "V3", "V4" })
        {
          Type utilities = module.GetType("Addon.Common.Utilities" + version);
          // Both methods are generic over the add-on type and are instantiated with TestAddon.
          utilities.GetMethod("TelemetryAddonAction" + version).MakeGenericMethod(typeof(TestAddon)).Invoke(null, new object[] { action, FSharpOption<string>.Some("x"), new TestAddon() });
          utilities.GetMethod("LogAddon" + version).MakeGenericMethod(typeof(TestAddon)).Invoke(null, new object[] { new TestAddon(), level, "x" });
        }
      });
      // Wait returns false if the calls are still running after 20 seconds, which fails the test.
      Assert.True(calls.Wait(TimeSpan.FromSeconds(20)));
    }
  }
}
