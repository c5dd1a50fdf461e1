/*
 * Test doubles and helpers shared by the test files. Recorder captures telemetry and log calls as
 * text lines, MemoryAppState keeps key/value entries in a dictionary, and TestAddon supplies a
 * fixed identity. TestReaver holds a settable device tree and host version, and Check unwraps F#
 * choices. Tests read Recorder.Lines and MemoryAppState.Entries directly to see what the code
 * under test emitted or stored. Parallel test runs are off for the assembly because tests post
 * adapters to shared static mailboxes.
 */
using System;
using System.Collections.Generic;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V2;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BIOSConnect.Variable.Delete.Tests
{
  /// <summary>Telemetry and logger that record each call as one line.</summary>
  public sealed class Recorder : ITelemetryAdapterV1, ILoggerAdapterV1
  {
    /// <summary>
    /// Each line starts with the call kind, then the add-on id and version, so tests can compare
    /// whole strings such as "info test.addon 7 message".
    /// </summary>
    public readonly List<string> Lines = new List<string>();
    /// <summary>
    /// Holds one entry per TrackAddonAction call, in the same order as the track lines, because
    /// metadata is not part of the line text.
    /// </summary>
    public readonly List<FSharpOption<FSharpMap<string, string>>> Metadata = new List<FSharpOption<FSharpMap<string, string>>>();
    /// <summary>
    /// Optional hook that receives each track line right after it is recorded.
    /// </summary>
    public Action<string> OnTrack;

    public void TrackAddonAction(string addonId, int addonVersion, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metadata)
    {
      // A null details is F# None and adds nothing, so the line is "track test.addon 7
      // ProcessStart"; with details it is "track test.addon 7 FileWrite zip_success".
      Lines.Add("track " + addonId + " " + addonVersion + " " + action + (details == null ? "" : " " + details.Value));
      Metadata.Add(metadata);
      // Runs after Lines.Add, so the line it passes is the one just written.
      OnTrack?.Invoke(Lines[Lines.Count - 1]);
    }

    /// <summary>
    /// Each log level writes its own lowercase prefix, so tests can tell which logger method was
    /// called.
    /// </summary>
    public void Error(string addonId, int addonVersion, string msg) { Lines.Add("error " + addonId + " " + addonVersion + " " + msg); }
    public void Warn(string addonId, int addonVersion, string msg) { Lines.Add("warn " + addonId + " " + addonVersion + " " + msg); }
    public void Info(string addonId, int addonVersion, string msg) { Lines.Add("info " + addonId + " " + addonVersion + " " + msg); }
    public void Debug(string addonId, int addonVersion, string msg) { Lines.Add("debug " + addonId + " " + addonVersion + " " + msg); }
  }

  public sealed class MemoryAppState : IAppStateDataStoreAdapterV1
  {
    public readonly Dictionary<string, string> Entries = new Dictionary<string, string>();

    public FSharpOption<string> RequestEntry(string key)
    {
      // A missing key returns null, which F# reads as None.
      return Entries.TryGetValue(key, out string value) ? FSharpOption<string>.Some(value) : null;
    }

    /// <summary>
    /// Overwrites any existing value for the key.
    /// </summary>
    public void AddEntry(string key, string value) { Entries[key] = value; }
  }

  public sealed class TestAddon : IAddonV2
  {
    /// <summary>
    /// This id and the version 7 below appear in every recorded line as "test.addon 7".
    /// </summary>
    public string Id { get { return "test.addon"; } }
    public int Version { get { return 7; } }
  }

  /// <summary>A device tree and a host version, for each version of the reaver contract.</summary>
  public sealed class TestReaver : IReaverAdapterV1, IReaverAdapter.V3.IReaverAdapterV3, IReaverAdapter.V4.IReaverAdapterV4
  {
    /// <summary>
    /// Null means no tree, and GetDeviceTree then also reports the error "no tree".
    /// </summary>
    public FSharpOption<DeviceV1> Tree;
    public FSharpOption<Version> Version = FSharpOption<Version>.Some(new Version(9, 8, 7, 6));

    public Tuple<FSharpOption<DeviceV1>, FSharpOption<string>> GetDeviceTree()
    {
      // When Tree is set the error part is None, and when Tree is None the error is "no tree".
      return new Tuple<FSharpOption<DeviceV1>, FSharpOption<string>>(Tree, Tree == null ? FSharpOption<string>.Some("no tree") : null);
    }

    public FSharpOption<Version> GetReaverVersion() { return Version; }
  }

  public static class Check
  {
    /// <summary>
    /// Fails the test unless the choice is the first (success) case, and returns its value.
    /// </summary>
    public static T Ok<T, E>(FSharpChoice<T, E> choice)
    {
      return Assert.IsType<FSharpChoice<T, E>.Choice1Of2>(choice).Item;
    }

    /// <summary>
    /// Fails the test unless the choice is the second (error) case, and returns its value.
    /// </summary>
    public static E Fail<T, E>(FSharpChoice<T, E> choice)
    {
      return Assert.IsType<FSharpChoice<T, E>.Choice2Of2>(choice).Item;
    }
  }
}
