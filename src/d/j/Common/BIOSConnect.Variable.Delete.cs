/*
 * Keeps one shared builder of each kind in static readonly fields, and exposes the condition
 * builder publicly through a property that reads the internal field.
 */
namespace d.j.Common
{
  using static FSharpx.Choice;

  internal static class Utilities
  {
    /// <summary>
    /// Set once when the class is first used, so every reader gets the same EitherBuilder instance.
    /// </summary>
    internal static readonly EitherBuilder eitherm = new EitherBuilder();
    internal static int initCounter;
  }
}



namespace Addon.Common
{
  using Microsoft.FSharp.Core;

  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class Condition
  {
    [CompilationMapping(SourceConstructFlags.Value)]
    public static Condition.ConditionBuilder condition
    {
      get
      {
        // Each get returns the one instance stored in the internal class, so no new builder is
        // created per access.
        return global::d.j.Common.Condition.conditiong;
      }
    }

    public sealed class ConditionBuilder
    {
    }
  }
}



namespace d.j.Common
{
  internal static class Condition
  {
    /// <summary>
    /// ConditionBuilder declares no members, so a single shared instance serves every caller of the
    /// public property.
    /// </summary>
    internal static readonly global::Addon.Common.Condition.ConditionBuilder conditiong = new global::Addon.Common.Condition.ConditionBuilder();
    internal static int initCounter;
  }
}
