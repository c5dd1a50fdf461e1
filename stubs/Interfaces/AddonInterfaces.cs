// Stand-in for the host program's interface assemblies Addon.Interfaces.V2, V3 and V4: only the
// members the add-on calls. The real host supplies these types.
using System.Collections;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using Microsoft.FSharp.Core;

namespace Addon.Interfaces.V2
{
  public interface IAddonV2
  {
    string Id { get; }
    int Version { get; }
  }

  public sealed class LoadParametersV2
  {
    public LoadParametersV2(ITelemetryAdapterV1 telemetryAdapter, ILoggerAdapterV1 loggerAdapter, FSharpOption<IAppStateDataStoreAdapterV1> appStateDataStoreAdapter, IReaverAdapterV1 reaverAdapter)
    {
      this.telemetryAdapter = telemetryAdapter;
      this.loggerAdapter = loggerAdapter;
      this.appStateDataStoreAdapter = appStateDataStoreAdapter;
      this.reaverAdapter = reaverAdapter;
    }

    public ITelemetryAdapterV1 telemetryAdapter { get; }
    public ILoggerAdapterV1 loggerAdapter { get; }
    public FSharpOption<IAppStateDataStoreAdapterV1> appStateDataStoreAdapter { get; }
    public IReaverAdapterV1 reaverAdapter { get; }
  }
}

namespace Addon.Interfaces.V3
{
  public sealed class LoadParametersV3 : IStructuralEquatable
  {
    public LoadParametersV3(ITelemetryAdapterV1 telemetryAdapter, ILoggerAdapterV1 loggerAdapter)
    {
      this.telemetryAdapter = telemetryAdapter;
      this.loggerAdapter = loggerAdapter;
    }

    public ITelemetryAdapterV1 telemetryAdapter { get; }
    public ILoggerAdapterV1 loggerAdapter { get; }

    public bool Equals(object obj, IEqualityComparer comp)
    {
      return obj is LoadParametersV3 other && comp.Equals(telemetryAdapter, other.telemetryAdapter) && comp.Equals(loggerAdapter, other.loggerAdapter);
    }

    public int GetHashCode(IEqualityComparer comp)
    {
      return comp.GetHashCode(telemetryAdapter) * 31 + comp.GetHashCode(loggerAdapter);
    }
  }
}

namespace Addon.Interfaces.V4
{
  public sealed class LoadParametersV4 : IStructuralEquatable
  {
    public LoadParametersV4(ITelemetryAdapterV1 telemetryAdapter, ILoggerAdapterV1 loggerAdapter)
    {
      this.telemetryAdapter = telemetryAdapter;
      this.loggerAdapter = loggerAdapter;
    }

    public ITelemetryAdapterV1 telemetryAdapter { get; }
    public ILoggerAdapterV1 loggerAdapter { get; }

    public bool Equals(object obj, IEqualityComparer comp)
    {
      return obj is LoadParametersV4 other && comp.Equals(telemetryAdapter, other.telemetryAdapter) && comp.Equals(loggerAdapter, other.loggerAdapter);
    }

    public int GetHashCode(IEqualityComparer comp)
    {
      return comp.GetHashCode(telemetryAdapter) * 31 + comp.GetHashCode(loggerAdapter);
    }
  }
}
