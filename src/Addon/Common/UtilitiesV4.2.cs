/*
 * Runs the download pipeline for one addon file and supplies the telemetry and logging callbacks
 * that the pipeline uses. The chain runs en, then em, then el, then either FirstDownload or ek,
 * and each step receives the same addon, URL, paths, tag key, app state and callbacks. Steps are
 * joined with the Choice monad's Bind, so the first Choice2Of2 ends the chain and is returned as
 * the result. When the stored tag matches the server's tag, ek resumes the download from the local
 * file's length. Any other tag sends it to ReplaceCachedDownload. The telemetry function (et) and
 * the log function (fb) ask ParameterStateV4 for the loaded parameters on every call and do
 * nothing when none are loaded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using AddOn.Interfaces.V1;
using FSharpx;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;

namespace Addon.Common
{
  using static Utilities;

  public static partial class UtilitiesV4
  {
    /// <summary>
    /// Runs when a tag is stored under etagKey: matchValue is that stored tag, _arg2 the server's.
    /// </summary>
    [Serializable]
    internal sealed partial class ek<T>
    {
      /// <summary>
      /// All fields come from el's constructor call, so this step, the resume path and
      /// ReplaceCachedDownload all work on the same file, key and callbacks.
      /// </summary>
      public T addon;
      public string downloadUrl;
      public string basePath;
      public string filepath;
      public string etagKey;
      public IAppStateDataStoreAdapterV1 appstate;
      public bool trackAction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string _arg2;
      /// <summary>
      /// Never None here, because el builds ek only after RequestEntry returned a non-null option.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> matchValue;

      internal ek(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction, string _arg2, FSharpOption<string> matchValue)
      {
        this.addon = addon;
        this.downloadUrl = downloadUrl;
        this.basePath = basePath;
        this.filepath = filepath;
        this.etagKey = etagKey;
        this.appstate = appstate;
        this.trackAction = trackAction;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
        this._arg2 = _arg2;
        this.matchValue = matchValue;
      }
    }

    internal sealed partial class ek<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
    {
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
      {
        FSharpOption<string> storedETag = this.matchValue;
        // Value cannot throw, because el creates ek only for a Some result from RequestEntry.
        string index = storedETag.Value;
        // Ordinal, null-tolerant comparison of the stored version tag with the one the server just
        // returned. Only a match takes the resume path; any mismatch goes to ReplaceCachedDownload with the server's
        // tag.
        if (string.Equals(index, this._arg2))
        {
          Choice.EitherBuilder either = Utilities.either;
          FSharpChoice<Unit, ChoiceMessage> fsharpChoice;
          try
          {
            // This request is used only to read the remote ContentLength. DownloadFileWithProxy
            // gets the URL and the proxy option separately and does the actual transfer.
            HttpWebRequest httpWebRequest = (HttpWebRequest) WebRequest.Create(this.downloadUrl);
            httpWebRequest.UserAgent = "MelvaTo Addon";
            // Iterate applies SetRequestProxy only when a proxy is configured. With None the
            // request keeps the default proxy settings.
            FSharpOption<WebProxy> webProxy = UtilitiesV1.CreateWebProxyV1(this.appstate);
            OptionModule.Iterate<WebProxy>((FSharpFunc<WebProxy, Unit>) new UtilitiesV3.SetRequestProxy(httpWebRequest), webProxy);

            // CreateDirectory does nothing when the folder already exists. Calling it first
            // ensures the folder for filepath exists before the download writes there.
            DirectoryInfo directoryInfo = Directory.CreateDirectory(this.basePath);

            FSharpChoice<long, ChoiceMessage> fsharpChoice1;
            // A missing file counts as zero bytes already on disk. A partial file's length becomes
            // the offset handed to DownloadFileWithProxy.
            if (File.Exists(this.filepath))
            {
              try
              {
                // If reading the length throws, the result is Choice2Of2 with the same failure key
                // as the outer handler. The HTTP request below is still sent before this failure
                // is checked.
                fsharpChoice1 = FSharpChoice<long, ChoiceMessage>.NewChoice1Of2(new FileInfo(this.filepath).Length);
              }
              catch (Exception ex)
              {
                fsharpChoice1 = FSharpChoice<long, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_download_resume_helper")));
              }
            }
            else
              fsharpChoice1 = FSharpChoice<long, ChoiceMessage>.NewChoice1Of2(0L);
            long contentLength;
            // The response is disposed right after its length is read, so no body is consumed
            // here. The request is made even when the file length step above already failed.
            using (WebResponse response = httpWebRequest.GetResponse())
              contentLength = response.ContentLength;
            // Only a successful length read is compared with the remote size. A failed read is
            // returned unchanged in the else branch.
            if (fsharpChoice1 is FSharpChoice<long, ChoiceMessage>.Choice1Of2)
            {
              long num = ((FSharpChoice<long, ChoiceMessage>.Choice1Of2) fsharpChoice1).Item;
              // Equal sizes mean the file is complete and nothing is downloaded. For example,
              // 1048576 local and 1048576 remote returns success. Any difference, including a
              // remote length of -1 when the server sends none, calls DownloadFileWithProxy with the local length.
              fsharpChoice = num != contentLength ? new UtilitiesV3.DownloadFileWithProxy<T>(this.addon, this.downloadUrl, this.filepath, this.trackAction, this.telemetryFunction, this.logFunction, webProxy, num).Invoke(null) : FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2((Unit) null);
            }
            else
              fsharpChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(((FSharpChoice<long, ChoiceMessage>.Choice2Of2) fsharpChoice1).Item);
          }
          catch (Exception ex)
          {
            // Any exception from building the request, creating the folder, fetching the response
            // or starting the download becomes one Except message tagged
            // "failure_download_resume_helper".
            fsharpChoice = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_download_resume_helper")));
          }
          // ReturnFrom returns the computed choice unchanged through the builder.
          return either.ReturnFrom<FSharpChoice<Unit, ChoiceMessage>>(fsharpChoice);
        }

        // A stored tag that differs from the server's tag means the cached file is treated as
        // stale. ReplaceCachedDownload receives the server's tag so it can store the new one under
        // etagKey.
        return new UtilitiesV3.ReplaceCachedDownload<T>(this.addon, this.downloadUrl, this.basePath, this.filepath, this.etagKey, this.appstate, this.trackAction, this.telemetryFunction, this.logFunction, this._arg2).Invoke(null);
      }
    }

    /// <summary>
    /// Continuation run after the server's version tag is known. It chooses between FirstDownload, when
    /// nothing is stored under etagKey, and ek, when a stored tag exists.
    /// </summary>
    [Serializable]
    internal sealed class el<T> : FSharpFunc<string, FSharpChoice<Unit, ChoiceMessage>>
    {
      public T addon;
      public string downloadUrl;
      public string basePath;
      public string filepath;
      public string etagKey;
      public IAppStateDataStoreAdapterV1 appstate;
      public bool trackAction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;

      internal el(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.addon = addon;
        this.downloadUrl = downloadUrl;
        this.basePath = basePath;
        this.filepath = filepath;
        this.etagKey = etagKey;
        this.appstate = appstate;
        this.trackAction = trackAction;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      /// <summary>
      /// _arg2 is the tag string that ETagRequestV1 returned in em, and it is passed on to
      /// whichever step is chosen.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(string _arg2)
      {
        FSharpOption<string> fsharpOption = this.appstate.RequestEntry(this.etagKey);
        FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> fsharpFunc;
        // An F# option of None is represented as null, so a null here means no tag has been stored
        // yet.
        if (fsharpOption == null)
        {
          fsharpFunc = new UtilitiesV3.FirstDownload<T>(this.addon, this.downloadUrl, this.basePath, this.filepath, this.etagKey, this.appstate, this.trackAction, this.telemetryFunction, this.logFunction, _arg2);
        }
        else
        {
          fsharpFunc = new UtilitiesV4.ek<T>(this.addon, this.downloadUrl, this.basePath, this.filepath, this.etagKey, this.appstate, this.trackAction, this.telemetryFunction, this.logFunction, _arg2, fsharpOption);
        }
        // Invoke(null) passes F#'s unit value and starts the chosen step at once, so its result
        // becomes this method's result.
        return fsharpFunc.Invoke(null);
      }
    }

    /// <summary>
    /// Gets the server's version tag for downloadUrl and passes it to el.
    /// </summary>
    [Serializable]
    internal sealed class em<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
    {
      public T addon;
      public string downloadUrl;
      public string basePath;
      public string filepath;
      public string etagKey;
      public IAppStateDataStoreAdapterV1 appstate;
      public bool trackAction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;

      internal em(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.addon = addon;
        this.downloadUrl = downloadUrl;
        this.basePath = basePath;
        this.filepath = filepath;
        this.etagKey = etagKey;
        this.appstate = appstate;
        this.trackAction = trackAction;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit _arg1)
      {
        // Bind calls el only when ETagRequestV1 returns Choice1Of2 with a tag. A Choice2Of2 from
        // the tag request is returned as it is, and no download step runs.
        return Utilities.either.Bind<string, ChoiceMessage, Unit>(UtilitiesV1.ETagRequestV1(this.downloadUrl, this.appstate), (FSharpFunc<string, FSharpChoice<Unit, ChoiceMessage>>) new UtilitiesV4.el<T>(this.addon, this.downloadUrl, this.basePath, this.filepath, this.etagKey, this.appstate, this.trackAction, this.telemetryFunction, this.logFunction));
      }
    }

    /// <summary>
    /// Entry point of the download chain. Nothing else happens unless the app state allows
    /// downloads.
    /// </summary>
    [Serializable]
    internal sealed class en<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
    {
      public T addon;
      public string downloadUrl;
      public string basePath;
      public string filepath;
      public string etagKey;
      public IAppStateDataStoreAdapterV1 appstate;
      public bool trackAction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;

      internal en(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
      {
        this.addon = addon;
        this.downloadUrl = downloadUrl;
        this.basePath = basePath;
        this.filepath = filepath;
        this.etagKey = etagKey;
        this.appstate = appstate;
        this.trackAction = trackAction;
        this.telemetryFunction = telemetryFunction;
        this.logFunction = logFunction;
      }

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
      {
        // DownloadAllowedV1 is checked before any network request. A Choice2Of2 stops the chain
        // before em makes its tag request.
        return Utilities.either.Bind<Unit, ChoiceMessage, Unit>(UtilitiesV1.DownloadAllowedV1(this.appstate), (FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>) new UtilitiesV4.em<T>(this.addon, this.downloadUrl, this.basePath, this.filepath, this.etagKey, this.appstate, this.trackAction, this.telemetryFunction, this.logFunction));
      }
    }

    /// <summary>
    /// Wraps the second stage of the curried "%s: %s" formatter so it can be called as a plain
    /// string-to-string function.
    /// </summary>
    [Serializable]
    internal sealed class eo : FSharpFunc<string, string>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;

      internal eo(FSharpFunc<string, string> clo2)
      {
        this.clo2 = clo2;
      }

      public override string Invoke(string arg20)
      {
        return this.clo2.Invoke(arg20);
      }
    }

    /// <summary>
    /// Wraps the curried formatter from PrintFormatToString. Each first argument yields an eo that
    /// waits for the second string.
    /// </summary>
    [Serializable]
    internal sealed class ep : FSharpFunc<string, FSharpFunc<string, string>>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;

      internal ep(FSharpFunc<string, FSharpFunc<string, string>> clo1)
      {
        this.clo1 = clo1;
      }

      public override FSharpFunc<string, string> Invoke(string arg10)
      {
        // The formatter is applied to the first string here, for example the action name. The
        // second string is applied later through eo.
        FSharpFunc<string, string> fsharpFunc = this.clo1.Invoke(arg10);
        return new UtilitiesV4.eo(fsharpFunc);
      }
    }

    /// <summary>
    /// Reports one addon action both to telemetry and to the log, using the adapters that et looks
    /// up.
    /// </summary>
    [Serializable]
    internal sealed class eq<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public AddonActionStrings action;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpOption<string> details;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;

      internal eq(AddonActionStrings action, FSharpOption<string> details, T addon)
      {
        this.action = action;
        this.details = details;
        this.addon = addon;
      }

      public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> tupledArg)
      {
        ITelemetryAdapterV1 telemetry = tupledArg.Item1;
        ILoggerAdapterV1 logger = tupledArg.Item2;
        // The addon is generic: its Id and Version are read at run time.
        dynamic target = this.addon;
        // This binding is resolved at run time. If T has no readable Id that converts to string,
        // or no Version that converts to int, it throws here, before anything is tracked or
        // logged.
        string id = target.Id;
        int version = target.Version;
        // The telemetry event is sent before the log line. The last argument is always null in
        // this call.
        telemetry.TrackAddonAction(id, version, this.action.ToString(), this.details, null);
        // "Action: details", or the action name alone without details.
        string text = this.details != null ? FSharpFunc<string, string>.InvokeFast<string>(new UtilitiesV4.ep(ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))), this.action.ToString(), this.details.Value) : this.action.ToString();
        // The log line uses the same id and version as the telemetry event. For example, details
        // Some "404" gives "<action>: 404", and None gives the action name alone.
        logger.Info(id, version, text);
        return null;
      }
    }

    /// <summary>
    /// Picks the telemetry and logger adapters out of the loaded parameters for eq.
    /// </summary>
    [Serializable]
    internal sealed class er : FSharpFunc<Addon.Interfaces.V4.LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
    {
      internal er() { }

      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(Addon.Interfaces.V4.LoadParametersV4 p)
      {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }

    /// <summary>
    /// Builds the GetAdapters request that carries the reply channel on which ParameterStateV4
    /// answers with the loaded parameters, if any.
    /// </summary>
    [Serializable]
    internal sealed class es : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>, LoadParameterMsgsV4>
    {
      internal es() { }

      public override LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>> rc)
      {
        return LoadParameterMsgsV4.NewGetAdapters(rc);
      }
    }

    /// <summary>
    /// The telemetry function handed to the download steps. It derives from the three-argument
    /// optimized closure, so a call with all of action, details and addon reaches Invoke directly.
    /// </summary>
    [Serializable]
    internal sealed class et<T> : OptimizedClosures.FSharpFunc<AddonActionStrings, FSharpOption<string>, T, Unit>
    {
      internal et() { }

      public override Unit Invoke(AddonActionStrings action, FSharpOption<string> details, T addon)
      {
        // Asks ParameterStateV4 for the current parameters and waits for the answer. Map then
        // projects the two adapters, and Iterate runs eq only when parameters exist, so the action
        // is silently skipped when none are loaded.
        OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new eq<T>(action, details, addon), OptionModule.Map<Addon.Interfaces.V4.LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new er(), ParameterStateV4.PostAndReply<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>(new es(), FSharpOption<int>.None)));
        return null;
      }
    }

    /// <summary>
    /// Forwards id, version and message to the logger's Error method. ey uses it for tags outside
    /// 1, 2 and 3.
    /// </summary>
    [Serializable]
    internal sealed class eu : OptimizedClosures.FSharpFunc<string, int, string, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;

      internal eu(ILoggerAdapterV1 logger)
      {
        this.logger = logger;
      }

      public override Unit Invoke(string arg00, int arg10, string arg20)
      {
        this.logger.Error(arg00, arg10, arg20);
        return null;
      }
    }

    /// <summary>
    /// Forwards id, version and message to the logger's Warn method. ey uses it for level tag 1.
    /// </summary>
    [Serializable]
    internal sealed class ev : OptimizedClosures.FSharpFunc<string, int, string, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;

      internal ev(ILoggerAdapterV1 logger)
      {
        this.logger = logger;
      }

      public override Unit Invoke(string arg00, int arg10, string arg20)
      {
        this.logger.Warn(arg00, arg10, arg20);
        return null;
      }
    }

    /// <summary>
    /// Forwards id, version and message to the logger's Info method. ey uses it for level tag 2.
    /// </summary>
    [Serializable]
    internal sealed class ew : OptimizedClosures.FSharpFunc<string, int, string, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;

      internal ew(ILoggerAdapterV1 logger)
      {
        this.logger = logger;
      }

      public override Unit Invoke(string arg00, int arg10, string arg20)
      {
        this.logger.Info(arg00, arg10, arg20);
        return null;
      }
    }

    /// <summary>
    /// Forwards id, version and message to the logger's Debug method. ey uses it for level tag 3.
    /// </summary>
    [Serializable]
    internal sealed class ex : OptimizedClosures.FSharpFunc<string, int, string, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;

      internal ex(ILoggerAdapterV1 logger)
      {
        this.logger = logger;
      }

      public override Unit Invoke(string arg00, int arg10, string arg20)
      {
        this.logger.Debug(arg00, arg10, arg20);
        return null;
      }
    }

    /// <summary>
    /// Sends one message for an addon to the logger method that matches the level.
    /// </summary>
    [Serializable]
    internal sealed class ey<T> : FSharpFunc<ILoggerAdapterV1, Unit>
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public T addon;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public LogLevel level;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string msg;

      internal ey(T addon, LogLevel level, string msg)
      {
        this.addon = addon;
        this.level = level;
        this.msg = msg;
      }

      public override Unit Invoke(ILoggerAdapterV1 logger)
      {
        FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, Unit>>> log;
        // Tag 1 goes to Warn, 2 to Info and 3 to Debug. Tag 0 and any other value fall through to
        // Error.
        switch (this.level.Tag)
        {
          case 1:
            {
              log = new UtilitiesV4.ev(logger);
              break;
            }
          case 2:
            {
              log = new UtilitiesV4.ew(logger);
              break;
            }
          case 3:
            {
              log = new UtilitiesV4.ex(logger);
              break;
            }
          default:
            {
              log = new UtilitiesV4.eu(logger);
              break;
            }
        }
        // As in eq, Id and Version are bound at run time, and a T without them throws before
        // anything is logged.
        dynamic target = this.addon;
        string id = target.Id;
        int version = target.Version;
        // InvokeFast applies all three arguments in one call, because each of eu, ev, ew and ex is
        // a three-argument optimized closure.
        FSharpFunc<string, int>.InvokeFast<string, Unit>(log, id, version, this.msg);
        return null;
      }
    }

    /// <summary>
    /// Picks only the logger adapter out of the loaded parameters, because logging does not need
    /// telemetry.
    /// </summary>
    [Serializable]
    internal sealed class ez : FSharpFunc<Addon.Interfaces.V4.LoadParametersV4, ILoggerAdapterV1>
    {
      internal ez() { }

      public override ILoggerAdapterV1 Invoke(Addon.Interfaces.V4.LoadParametersV4 p)
      {
        return p.loggerAdapter;
      }
    }

    /// <summary>
    /// Builds the same GetAdapters request as es, here for the log path.
    /// </summary>
    [Serializable]
    internal sealed class fa : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>, LoadParameterMsgsV4>
    {
      internal fa() { }

      public override LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>> rc)
      {
        return LoadParameterMsgsV4.NewGetAdapters(rc);
      }
    }

    [Serializable]
    internal sealed partial class fb<T> : OptimizedClosures.FSharpFunc<T, LogLevel, string, Unit>
    {
      internal fb() { }

      /// <summary>
      /// Called as the logFunction of the download steps with addon, level and message. Each call
      /// asks ParameterStateV4 again for the current parameters instead of keeping the adapter.
      /// </summary>
      public override Unit Invoke(T addon, LogLevel level, string msg)
      {
        // Same lookup as LogAddonV4: while no parameters are loaded the message is dropped.
        OptionModule.Iterate<ILoggerAdapterV1>(new ey<T>(addon, level, msg), OptionModule.Map<Addon.Interfaces.V4.LoadParametersV4, ILoggerAdapterV1>(new ez(), ParameterStateV4.PostAndReply<FSharpOption<Addon.Interfaces.V4.LoadParametersV4>>(new fa(), FSharpOption<int>.None)));
        return null;
      }
    }
  }
}
