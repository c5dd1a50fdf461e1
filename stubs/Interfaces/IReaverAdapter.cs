// Stand-in for the host program's interface assemblies IReaverAdapter.V1, V3 and V4 (the device
// tree and the host's version): only the members the add-on calls. The real host supplies these.
using System;
using Microsoft.FSharp.Core;

namespace IReaverAdapter.V1
{
  public sealed class DevicePropertyV1
  {
    public DevicePropertyV1(string key, string[] values, DevicePropertyV1[] properties)
    {
      this.key = key;
      this.values = values;
      this.properties = properties;
    }

    public string key { get; }
    public string[] values { get; }
    public DevicePropertyV1[] properties { get; }
  }

  public sealed class DeviceV1
  {
    public DeviceV1(DevicePropertyV1[] properties, DeviceV1[] children)
    {
      this.properties = properties;
      this.children = children;
    }

    public DevicePropertyV1[] properties { get; }
    public DeviceV1[] children { get; }
  }

  public interface IReaverAdapterV1
  {
    /// <summary>The root device when the tree could be read, and the reason when it could not.</summary>
    Tuple<FSharpOption<DeviceV1>, FSharpOption<string>> GetDeviceTree();
    FSharpOption<Version> GetReaverVersion();
  }
}

namespace IReaverAdapter.V3
{
  /// <summary>One typed value of a device property (text, number, flag, ...).</summary>
  public sealed class DevicePropertyValueV3
  {
    public DevicePropertyValueV3(object value)
    {
      this.value = value;
    }

    public object value { get; }
  }

  public sealed class DevicePropertyV3
  {
    public DevicePropertyV3(string key, DevicePropertyValueV3[] values, DevicePropertyV3[] properties)
    {
      this.key = key;
      this.values = values;
      this.properties = properties;
    }

    public string key { get; }
    public DevicePropertyValueV3[] values { get; }
    public DevicePropertyV3[] properties { get; }
  }

  public sealed class DeviceV3
  {
    public DeviceV3(DevicePropertyV3[] properties, DeviceV3[] children)
    {
      this.properties = properties;
      this.children = children;
    }

    public DevicePropertyV3[] properties { get; }
    public DeviceV3[] children { get; }
  }

  public interface IReaverAdapterV3
  {
    FSharpOption<Version> GetReaverVersion();
  }
}

namespace IReaverAdapter.V4
{
  public interface IReaverAdapterV4
  {
    FSharpOption<Version> GetReaverVersion();
  }
}
