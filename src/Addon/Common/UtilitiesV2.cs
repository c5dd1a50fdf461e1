/*
 * Version 2 helpers over IReaverAdapterV1. One builds the add-on's local folder path from the
 * reaver's reported version; the others flatten device and property trees into lists. The path
 * builder passes the version lookup to the shared helper as a small function object, so the lookup
 * runs inside the helper. Each flattener is a single static function value that passes itself to
 * Seq.collect, so it recurses through any depth of nesting.
 */
using System;
using System.Diagnostics;
using IReaverAdapter.V1;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static class UtilitiesV2
  {
    [CompilationArgumentCounts(new int[] { 1, 1 })]
    public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV2(IReaverAdapterV1 reaver, string suffix)
    {
      // The reaver is asked for its version only when the helper invokes the wrapper, and the
      // wrapper is built anew on every call.
      return Utilities.BuildLocalDestinationPathHelper(new ReaverVersionV2(reaver), suffix);
    }

    /// <summary>
    /// Pre-order: the device, then each child's flattened list in order.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<DeviceV1, FSharpList<DeviceV1>> FlattenDeviceTreeV2
    {
      get
      {
        return flattenDeviceTreeV2;
      }
    }

    /// <summary>
    /// Pre-order: the property, then its nested properties depth first.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>> FlattenPropertyTreeV2
    {
      get
      {
        return flattenPropertyTreeV2;
      }
    }

    internal static readonly FSharpFunc<DeviceV1, FSharpList<DeviceV1>> flattenDeviceTreeV2 = new FlattenDeviceV2();
    internal static readonly FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>> flattenPropertyTreeV2 = new FlattenPropertyV2();

    [Serializable]
    internal sealed class ReaverVersionV2 : FSharpFunc<Unit, FSharpOption<Version>>
    {
      public IReaverAdapterV1 reaver;

      [DebuggerNonUserCode]
      internal ReaverVersionV2(IReaverAdapterV1 reaver)
      {
        this.reaver = reaver;
      }

      public override FSharpOption<Version> Invoke(Unit unitVar)
      {
        return this.reaver.GetReaverVersion();
      }
    }

    [Serializable]
    internal sealed class FlattenDeviceV2 : FSharpFunc<DeviceV1, FSharpList<DeviceV1>>
    {
      public override FSharpList<DeviceV1> Invoke(DeviceV1 device)
      {
        // Example: A with children B and D, where B has a child C, gives [A; B; C; D]. children
        // must not be null, because Seq.collect throws on a null sequence.
        return FSharpList<DeviceV1>.Cons(device, SeqModule.ToList<DeviceV1>(SeqModule.Collect<DeviceV1, FSharpList<DeviceV1>, DeviceV1>(this, device.children)));
      }
    }

    [Serializable]
    internal sealed class FlattenPropertyV2 : FSharpFunc<DevicePropertyV1, FSharpList<DevicePropertyV1>>
    {
      public override FSharpList<DevicePropertyV1> Invoke(DevicePropertyV1 property)
      {
        // Same walk over nested properties. properties must not be null either.
        return FSharpList<DevicePropertyV1>.Cons(property, SeqModule.ToList<DevicePropertyV1>(SeqModule.Collect<DevicePropertyV1, FSharpList<DevicePropertyV1>, DevicePropertyV1>(this, property.properties)));
      }
    }
  }
}
