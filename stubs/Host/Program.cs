// Stand-in for the host program that loads the add-on. It is not the real host: it hands the
// add-on a device tree read from a JSON file, an app-state store kept in a JSON file, and
// telemetry and a logger that print to standard output, then asks the add-on whether to trigger
// and, when it does, has it handle its action.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V2;
using BIOSConnect.Variable.Delete;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;

namespace Host
{
  public static class Program
  {
    public static int Main(string[] args)
    {
      DeviceV1 tree;
      FileAppState appState;
      try
      {
        tree = ReadDevice(JsonDocument.Parse(File.ReadAllText(args[0])).RootElement);
        appState = new FileAppState(args[1]);
      }
      catch (Exception ex) when (ex is IndexOutOfRangeException || ex is IOException || ex is UnauthorizedAccessException || ex is JsonException || ex is InvalidOperationException || ex is KeyNotFoundException)
      {
        Console.Error.WriteLine("usage: Host <device-tree.json> <appstate.json> (" + ex.Message + ")");
        return 2;
      }
      ConsoleAdapters console = new ConsoleAdapters();
      LoadParametersV2 loadParameters = new LoadParametersV2(console, console, FSharpOption<IAppStateDataStoreAdapterV1>.Some(appState), new FileReaver(tree));
      Addon addon = new Addon();
      HiddenAddonBase.bc hiddenAddon = new BIOSConnectVariableDelete.n();
      FSharpChoice<string, ChoiceMessage> trigger = hiddenAddon.checkTriggering(loadParameters, addon);
      Console.WriteLine("checkTriggering: " + (trigger.IsChoice1Of2 ? "trigger " + ((FSharpChoice<string, ChoiceMessage>.Choice1Of2)trigger).Item : Describe(((FSharpChoice<string, ChoiceMessage>.Choice2Of2)trigger).Item)));
      if (trigger.IsChoice1Of2)
      {
        FSharpChoice<Unit, MetaChoice> action = hiddenAddon.handleAction(loadParameters, addon);
        Console.WriteLine("handleAction: " + (action.IsChoice1Of2 ? "done" : Describe(((FSharpChoice<Unit, MetaChoice>.Choice2Of2)action).Item)));
      }
      return 0;
    }

    private static string Describe(object message)
    {
      switch (message)
      {
        case ChoiceMessage.Action a: return "Action " + a.Item.Item1 + " " + Text(a.Item.Item2);
        case ChoiceMessage.Except e: return "Except " + e.Item.Item2 + ": " + e.Item.Item1.Message;
        case ChoiceMessage.DoNotTrigger d: return "DoNotTrigger " + d.Item.Item1 + " " + Text(d.Item.Item2);
        case MetaChoice.MetaAction a: return "Action " + a.Item.Item1 + " " + Text(a.Item.Item2);
        case MetaChoice.MetaExcept e: return "Except " + e.Item.Item2 + ": " + e.Item.Item1.Message;
        default: return "DoNotTrigger " + ((MetaChoice.MetaDoNotTrigger)message).Item.Item1;
      }
    }

    private static string Text(FSharpOption<string> option)
    {
      return option == null ? "" : option.Value;
    }

    /// <summary>{"properties": [{"key", "values", "properties"}], "children": [...]}</summary>
    private static DeviceV1 ReadDevice(JsonElement device)
    {
      return new DeviceV1(List(device, "properties").Select(ReadProperty).ToArray(), List(device, "children").Select(ReadDevice).ToArray());
    }

    private static DevicePropertyV1 ReadProperty(JsonElement property)
    {
      return new DevicePropertyV1(property.GetProperty("key").GetString(), List(property, "values").Select(value => value.GetString()).ToArray(), List(property, "properties").Select(ReadProperty).ToArray());
    }

    private static IEnumerable<JsonElement> List(JsonElement element, string name)
    {
      return element.TryGetProperty(name, out JsonElement list) ? list.EnumerateArray() : Enumerable.Empty<JsonElement>();
    }
  }

  public sealed class Addon : IAddonV2
  {
    public string Id
    {
      get { return "BIOSConnect.Variable.Delete"; }
    }

    public int Version
    {
      get { return 1; }
    }
  }

  /// <summary>The device tree from the file; the host's version is this program's.</summary>
  public sealed class FileReaver : IReaverAdapterV1
  {
    private readonly DeviceV1 tree;

    public FileReaver(DeviceV1 tree)
    {
      this.tree = tree;
    }

    public Tuple<FSharpOption<DeviceV1>, FSharpOption<string>> GetDeviceTree()
    {
      return new Tuple<FSharpOption<DeviceV1>, FSharpOption<string>>(FSharpOption<DeviceV1>.Some(this.tree), null);
    }

    public FSharpOption<Version> GetReaverVersion()
    {
      return FSharpOption<Version>.Some(typeof(FileReaver).Assembly.GetName().Version);
    }
  }

  /// <summary>String pairs kept in a JSON file, created when absent and written on each AddEntry.</summary>
  public sealed class FileAppState : IAppStateDataStoreAdapterV1
  {
    private readonly string path;
    private readonly Dictionary<string, string> entries;

    public FileAppState(string path)
    {
      this.path = path;
      this.entries = File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();
      this.Save();
    }

    public FSharpOption<string> RequestEntry(string key)
    {
      return this.entries.TryGetValue(key, out string value) ? FSharpOption<string>.Some(value) : null;
    }

    public void AddEntry(string key, string value)
    {
      this.entries[key] = value;
      this.Save();
    }

    private void Save()
    {
      File.WriteAllText(this.path, JsonSerializer.Serialize(this.entries));
    }
  }

  /// <summary>Telemetry and a logger that print one line a call.</summary>
  public sealed class ConsoleAdapters : ITelemetryAdapterV1, ILoggerAdapterV1
  {
    public void TrackAddonAction(string addonId, int addonVersion, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metadata)
    {
      string meta = metadata == null ? "" : " " + string.Join(",", metadata.Value.Select(pair => pair.Key + "=" + pair.Value));
      Console.WriteLine("telemetry " + addonId + " " + addonVersion + ": " + action + (details == null ? "" : " " + details.Value) + meta);
    }

    public void Error(string addonId, int addonVersion, string msg)
    {
      Console.WriteLine("error " + addonId + " " + addonVersion + ": " + msg);
    }

    public void Warn(string addonId, int addonVersion, string msg)
    {
      Console.WriteLine("warn " + addonId + " " + addonVersion + ": " + msg);
    }

    public void Info(string addonId, int addonVersion, string msg)
    {
      Console.WriteLine("info " + addonId + " " + addonVersion + ": " + msg);
    }

    public void Debug(string addonId, int addonVersion, string msg)
    {
      Console.WriteLine("debug " + addonId + " " + addonVersion + ": " + msg);
    }
  }
}
