// Stand-in for the host program's interface assembly AddOn.Interfaces.V1: only the members the
// add-on calls. The real host supplies these types; this copy lets the add-on build and run here.
using System;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace AddOn.Interfaces.V1
{
  public interface ITelemetryAdapterV1
  {
    void TrackAddonAction(string addonId, int addonVersion, string action, FSharpOption<string> details, FSharpOption<FSharpMap<string, string>> metadata);
  }

  public interface ILoggerAdapterV1
  {
    void Error(string addonId, int addonVersion, string msg);
    void Warn(string addonId, int addonVersion, string msg);
    void Info(string addonId, int addonVersion, string msg);
    void Debug(string addonId, int addonVersion, string msg);
  }

  public interface IAppStateDataStoreAdapterV1
  {
    FSharpOption<string> RequestEntry(string key);
    void AddEntry(string key, string value);
  }

  public interface IDownloaderV1
  {
    FSharpOption<byte[]> DownloadByteArray(Uri uri);
  }

  public sealed class LoadParametersV1
  {
    public LoadParametersV1(ITelemetryAdapterV1 telemetryAdapter, ILoggerAdapterV1 loggerAdapter)
    {
      this.telemetryAdapter = telemetryAdapter;
      this.loggerAdapter = loggerAdapter;
    }

    public ITelemetryAdapterV1 telemetryAdapter { get; }
    public ILoggerAdapterV1 loggerAdapter { get; }
  }
}
