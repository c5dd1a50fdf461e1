/*
 * Shared building blocks for add-on steps that return F# Choice values, where Choice1Of2 carries a
 * step's result and Choice2Of2 carries a ChoiceMessage saying why the step stopped. RunEither,
 * OptionToChoice and agi fit functions, options and disposable resources into the either builder
 * exposed here, and the versioned utility modules chain their steps with that builder's Bind.
 * AddonActionStrings, LogLevel and the two message unions give telemetry and logging a fixed set
 * of values, and MetaChoice mirrors ChoiceMessage but adds metadata to actions. The path helper
 * and the zip extractor are the file-system steps. Each turns a missing version or a thrown
 * exception into a Choice2Of2 instead of letting it escape.
 */
using System;
using System.IO;
using System.IO.Compression;
using FSharpx;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Core;

namespace Addon.Common
{
  [CompilationMapping(SourceConstructFlags.Module)]
  public static partial class Utilities
  {
    /// <summary>
    /// Under this builder, Bind passes a Choice1Of2 value on to the next step and returns a
    /// Choice2Of2 unchanged, so the first failing step's ChoiceMessage becomes the result of the
    /// whole chain.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.Value)]
    public static Choice.EitherBuilder either
    {
      get
      {
        return global::d.j.Common.Utilities.eitherm;
      }
    }

    /// <summary>
    /// The steps an add-on reports to telemetry; ToString gives the case name that is sent.
    /// </summary>
    public enum AddonActionStrings
    {
      DownloadStart,
      DownloadComplete,
      FailureAppstate,
      FailureServiceTagCsv,
      FileDelete,
      FileWrite,
      Parsing,
      PathRetrieved,
      ProcessStart,
      ProcessComplete,
      ProcessTimeout,
      SetAppstateValue,
      Verification
    }

    /// <summary>
    /// There are four severities, each a single shared instance built once. Tag runs from 0 for
    /// Error to 3 for Debug, so a lower tag means a more severe message. The constructor is
    /// internal, so code outside the assembly can only use these four values.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.SumType)]
    public sealed class LogLevel
    {
      internal LogLevel(int tag)
      {
        this.Tag = tag;
      }

      public int Tag { get; }

      public static LogLevel Error { get; } = new LogLevel(0);
      public static LogLevel Warn { get; } = new LogLevel(1);
      public static LogLevel Info { get; } = new LogLevel(2);
      public static LogLevel Debug { get; } = new LogLevel(3);
    }

    /// <summary>
    /// Why a step did not succeed: an action to report, an exception with its context, or a reason
    /// not to trigger.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class ChoiceMessage
    {
      internal ChoiceMessage()
      {
      }

      /// <summary>
      /// The case factories wrap their tuple unchanged. The option parts follow F# rules, where
      /// null stands for None, so null as the second item means there is no detail text.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static ChoiceMessage NewAction(Tuple<AddonActionStrings, FSharpOption<string>> item)
      {
        return new ChoiceMessage.Action(item);
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static ChoiceMessage NewExcept(Tuple<Exception, string> item)
      {
        return new ChoiceMessage.Except(item);
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      public static ChoiceMessage NewDoNotTrigger(Tuple<string, FSharpOption<string>> item)
      {
        return new ChoiceMessage.DoNotTrigger(item);
      }

      public bool IsAction
      {
        get
        {
          return this is ChoiceMessage.Action;
        }
      }

      public bool IsDoNotTrigger
      {
        get
        {
          return this is ChoiceMessage.DoNotTrigger;
        }
      }

      /// <summary>
      /// Item pairs the reported step with optional detail text, such as a short reason code like
      /// etag_missing.
      /// </summary>
      public class Action : ChoiceMessage
      {
        internal readonly Tuple<AddonActionStrings, FSharpOption<string>> item;

        internal Action(Tuple<AddonActionStrings, FSharpOption<string>> item)
        {
          this.item = item;
        }

        public Tuple<AddonActionStrings, FSharpOption<string>> Item
        {
          get
          {
            return this.item;
          }
        }
      }

      /// <summary>
      /// Item holds the caught exception and a short label naming where it was caught, such as
      /// failure_extract_contents.
      /// </summary>
      public class Except : ChoiceMessage
      {
        internal readonly Tuple<Exception, string> item;

        internal Except(Tuple<Exception, string> item)
        {
          this.item = item;
        }

        public Tuple<Exception, string> Item
        {
          get
          {
            return this.item;
          }
        }
      }

      /// <summary>
      /// Item holds a reason code, such as reaver_version_missing, and an optional detail.
      /// </summary>
      public class DoNotTrigger : ChoiceMessage
      {
        internal readonly Tuple<string, FSharpOption<string>> item;

        internal DoNotTrigger(Tuple<string, FSharpOption<string>> item)
        {
          this.item = item;
        }

        public Tuple<string, FSharpOption<string>> Item
        {
          get
          {
            return this.item;
          }
        }
      }
    }

    /// <summary>
    /// ChoiceMessage as an action result: an Action also carries the metadata sent with it.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.SumType)]
    public abstract class MetaChoice
    {
      internal MetaChoice()
      {
      }

      /// <summary>
      /// The case order and tag numbers are the same as in ChoiceMessage. Only the action case
      /// differs: it adds an optional string-to-string map, and a null map means no metadata.
      /// </summary>
      [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
      public static MetaChoice NewMetaAction(Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item)
      {
        return new MetaChoice.MetaAction(item);
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
      public static MetaChoice NewMetaExcept(Tuple<Exception, string> item)
      {
        return new MetaChoice.MetaExcept(item);
      }

      [CompilationMapping(SourceConstructFlags.UnionCase, 2)]
      public static MetaChoice NewMetaDoNotTrigger(Tuple<string, FSharpOption<string>> item)
      {
        return new MetaChoice.MetaDoNotTrigger(item);
      }

      public class MetaAction : MetaChoice
      {
        internal readonly Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item;

        internal MetaAction(Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> item)
        {
          this.item = item;
        }

        public Tuple<AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string, string>>> Item
        {
          get
          {
            return this.item;
          }
        }
      }

      public class MetaExcept : MetaChoice
      {
        internal readonly Tuple<Exception, string> item;

        internal MetaExcept(Tuple<Exception, string> item)
        {
          this.item = item;
        }

        public Tuple<Exception, string> Item
        {
          get
          {
            return this.item;
          }
        }
      }

      public class MetaDoNotTrigger : MetaChoice
      {
        internal readonly Tuple<string, FSharpOption<string>> item;

        internal MetaDoNotTrigger(Tuple<string, FSharpOption<string>> item)
        {
          this.item = item;
        }

        public Tuple<string, FSharpOption<string>> Item
        {
          get
          {
            return this.item;
          }
        }
      }
    }

    /// <summary>
    /// The three values are optional independently of each other, and null in any field means that
    /// app-state entry was absent. The record does not check that a user name comes with a
    /// password.
    /// </summary>
    [CompilationMapping(SourceConstructFlags.RecordType)]
    public sealed class ProxySettings
    {
      public ProxySettings(FSharpOption<string> address, FSharpOption<string> username, FSharpOption<string> password)
      {
        this.address = address;
        this.username = username;
        this.password = password;
      }

      public FSharpOption<string> address { get; }
      public FSharpOption<string> username { get; }
      public FSharpOption<string> password { get; }
    }

    /// <summary>
    /// Hands f to the builder's Delay and then to Run, the same calls a computation expression
    /// makes. So f runs inside the builder, and its Choice is returned as it is.
    /// </summary>
    public static FSharpChoice<T, E> RunEither<T, E>(Choice.EitherBuilder builder, FSharpFunc<Unit, FSharpChoice<T, E>> f)
    {
      return builder.Run<FSharpChoice<T, E>>(builder.Delay<FSharpFunc<Unit, FSharpChoice<T, E>>>(f));
    }

    /// <summary>
    /// Turns an option into a Choice: a value becomes Choice1Of2, and None becomes Choice2Of2
    /// carrying error.
    /// </summary>
    public static FSharpChoice<T, E> OptionToChoice<E, T>(E error, FSharpOption<T> option)
    {
      return Choice.ofOption<E, T>(error, option);
    }

    /// <summary>
    /// Runs body with resource through the builder's Using, so resource is disposed when body
    /// finishes, whether body returns or throws.
    /// </summary>
    internal static TResult agi<TResource, TResult>(Choice.EitherBuilder builder, TResource resource, FSharpFunc<TResource, TResult> body) where TResource : IDisposable
    {
      return builder.Using<TResource, TResult>(resource, body);
    }

    /// <summary>
    /// The add-on's own folder for the running host version: &lt;temp&gt;/MelvaTo/&lt;version&gt;/&lt;suffix&gt;.
    /// Without a host version there is no folder, and the add-on does not trigger.
    /// </summary>
    public static FSharpChoice<string, ChoiceMessage> BuildLocalDestinationPathHelper(FSharpFunc<Unit, FSharpOption<Version>> reaverVersion, string suffix)
    {
      // The version is read once per call and not cached, so the folder follows whatever version
      // the host reports at that moment.
      FSharpOption<Version> version = reaverVersion.Invoke(null);
      if (version == null)
      {
        return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("reaver_version_missing", null)));
      }
      // Example: version 2.1.0 with suffix downloads gives <temp>/<fixed folder>/2.1.0/downloads.
      // Version.ToString prints only the parts the version was created with.
      return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(Path.Combine(Path.GetTempPath(), "MelvaTo", version.Value.ToString(), suffix));
    }

    /// <summary>
    /// Unpacks the zip at zipPath into extractDir, replacing files already there. A failure comes
    /// back as an Except result.
    /// </summary>
    public static FSharpChoice<Unit, ChoiceMessage> ExtractContents(string destinationPath, string zipPath, string extractDir)
    {
      try
      {
        // The third argument lets existing files be overwritten, so extracting the same archive a
        // second time does not fail on files already there. Any exception, such as one from a
        // missing or damaged archive, is caught below.
        ZipFile.ExtractToDirectory(zipPath, extractDir, true);
        return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
      }
      catch (Exception ex)
      {
        return FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_extract_contents")));
      }
    }
  }
}
