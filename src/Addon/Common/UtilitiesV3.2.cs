/*
 * Routes an addon's log lines and telemetry events to adapters held in shared load-parameter
 * state, and downloads a file over HTTP, resuming it when possible. Every logging or telemetry
 * call first asks ParameterStateV3, through PostAndReply with a GetAdapters message, for the
 * stored LoadParametersV3. It then picks the needed adapter and calls it; when no parameters are
 * stored, the call does nothing. DownloadFileWithProxy reports its start and finish either as
 * telemetry or as an Info log line, chosen by trackAction. It turns any exception during the
 * transfer into a Choice2Of2 result instead of throwing. ReplaceCachedDownload captures the
 * download settings plus an app-state store and key.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Security.AccessControl;
using FSharp.Data;
using System.Net;
using System.Security.Cryptography;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Collections;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V3;
using Addon.Common;

namespace Addon.Common
{
    public static partial class UtilitiesV3
    {
        internal sealed partial class im : FSharpFunc<LoadParametersV3, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            /// <summary>
            /// Puts the telemetry adapter first and the logger adapter second, the order in which
            /// TrackTelemetry passes the pair to TrackEventWithAdapters.
            /// </summary>
            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV3 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }
        [Serializable]
        internal sealed class GetTelemetryAdaptersMessage : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, LoadParameterMsgsV3>
        {
            [DebuggerNonUserCode]
            internal GetTelemetryAdaptersMessage()
            {
            }

            /// <summary>
            /// Wraps the reply channel that PostAndReply supplies in a GetAdapters message, so
            /// whatever handles ParameterStateV3 can answer with its current load parameters or
            /// with None.
            /// </summary>
            public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
            {
                return LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }
        [Serializable]
        internal sealed class TrackTelemetry<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, T, Unit>
        {
            [DebuggerNonUserCode]
            internal TrackTelemetry()
            {
            }

            /// <summary>
            /// The three curried arguments (action, details, addon) let callers such as
            /// DownloadFileWithProxy.Report supply them in one InvokeFast call.
            /// </summary>
            public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, T addon)
            {
                // The null timeout option is None, so the call waits for the reply with no time
                // limit. A None reply makes Map yield None and Iterate run nothing, so the event
                // is dropped without an error. Otherwise the adapter pair goes to
                // TrackEventWithAdapters together with the action, details and addon.
                OptionModule.Iterate(new TrackEventWithAdapters<T>(action, details, addon), OptionModule.Map(new im(), ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetTelemetryAdaptersMessage(), (FSharpOption<int>)null)));
                // Compiled F# functions represent unit as null, so null is the ordinary return
                // value here and in the other Invoke overrides.
                return null;
            }
        }
        [Serializable]
        internal sealed class LogErrorCall : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogErrorCall(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            /// <summary>
            /// Gives ILoggerAdapterV1.Error the three-argument shape (id, version, message) that
            /// LogToAdapter calls through InvokeFast. The Warn, Info and Debug classes below differ
            /// only in the adapter method they call.
            /// </summary>
            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                this.logger.Error(arg00, arg10, arg20);
                return null;
            }
        }
        [Serializable]
        internal sealed class LogWarnCall : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogWarnCall(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                this.logger.Warn(arg00, arg10, arg20);
                return null;
            }
        }
        [Serializable]
        internal sealed class LogInfoCall : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogInfoCall(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                this.logger.Info(arg00, arg10, arg20);
                return null;
            }
        }
        [Serializable]
        internal sealed class LogDebugCall : OptimizedClosures.FSharpFunc<string, int, string, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public ILoggerAdapterV1 logger;

            [DebuggerNonUserCode]
            internal LogDebugCall(ILoggerAdapterV1 logger)
            {
                this.logger = logger;
            }

            public override Unit Invoke(string arg00, int arg10, string arg20)
            {
                this.logger.Debug(arg00, arg10, arg20);
                return null;
            }
        }
        [Serializable]
        internal sealed class LogToAdapter<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public T addon;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public Utilities.LogLevel level;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string msg;

            [DebuggerNonUserCode]
            internal LogToAdapter(T addon, Utilities.LogLevel level, string msg)
            {
                this.addon = addon;
                this.level = level;
                this.msg = msg;
            }

            /// <summary>
            /// Called by LogWithAdapter only after a logger adapter was found. It turns the stored
            /// level into one logger method and sends it the addon's identity with the message.
            /// </summary>
            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                FSharpFunc<string, FSharpFunc<int, FSharpFunc<string, Unit>>> log;
                // Tag 1 is Warn, 2 Info and 3 Debug; every other tag, 0 included, is Error.
                switch (this.level.Tag)
                {
                    case 1:
                        log = new LogWarnCall(logger);
                        break;
                    case 2:
                        log = new LogInfoCall(logger);
                        break;
                    case 3:
                        log = new LogDebugCall(logger);
                        break;
                    default:
                        log = new LogErrorCall(logger);
                        break;
                }
                // The addon is generic: its Id and Version are read at run time.
                dynamic target = this.addon;
                // With dynamic binding, the runtime type of addon must expose an Id usable as a
                // string and a Version usable as an int, or the binder throws when these lines
                // run.
                string id = target.Id;
                int version = target.Version;
                // InvokeFast passes all three arguments at once. Because the Log*Call classes
                // derive from OptimizedClosures, it reaches their three-argument Invoke directly,
                // without building a closure for each partial step.
                FSharpFunc<string, int>.InvokeFast<string, Unit>(log, id, version, this.msg);
                return null;
            }
        }
        [Serializable]
        internal sealed class SelectLoggerAdapter : FSharpFunc<LoadParametersV3, ILoggerAdapterV1>
        {
            [DebuggerNonUserCode]
            internal SelectLoggerAdapter()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV3 p)
            {
                // Keeps only the logger adapter; LogWithAdapter needs nothing else from the load
                // parameters.
                return p.loggerAdapter;
            }
        }
        [Serializable]
        internal sealed class GetLoggerAdaptersMessage : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, LoadParameterMsgsV3>
        {
            [DebuggerNonUserCode]
            internal GetLoggerAdaptersMessage()
            {
            }

            public override LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
            {
                // Builds the same GetAdapters request as GetTelemetryAdaptersMessage. The logging
                // path picks the logger out of the reply instead of the pair.
                return LoadParameterMsgsV3.NewGetAdapters(rc);
            }
        }
        [Serializable]
        internal sealed class LogWithAdapter<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
        {
            [DebuggerNonUserCode]
            internal LogWithAdapter()
            {
            }

            public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
            {
                // Follows the same lookup as TrackTelemetry: when no parameters are stored, no log
                // line is written and no error is raised. Otherwise LogToAdapter receives the
                // logger adapter.
                OptionModule.Iterate(new LogToAdapter<T>(addon, level, msg), OptionModule.Map(new SelectLoggerAdapter(), ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetLoggerAdaptersMessage(), (FSharpOption<int>)null)));
                return null;
            }
        }
        [Serializable]
        internal sealed class ApplyFormatSecond : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal ApplyFormatSecond(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                // Finishes the formatting once the second argument arrives. For "%s: %s" with
                // "DownloadStart" and "a.zip", it returns "DownloadStart: a.zip".
                return this.clo2.Invoke(arg20);
            }
        }
        [Serializable]
        internal sealed class ApplyFormatFirst : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal ApplyFormatFirst(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                // Applies the first string to the printf-built function and wraps the resulting
                // one-argument function. Report can then pass both strings through InvokeFast.
                FSharpFunc<string, string> clo2 = this.clo1.Invoke(arg10);
                return new ApplyFormatSecond(clo2);
            }
        }
        [Serializable]
        internal sealed class SetRequestProxy : FSharpFunc<WebProxy, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpWebRequest request;

            [DebuggerNonUserCode]
            internal SetRequestProxy(HttpWebRequest request)
            {
                this.request = request;
            }

            public override Unit Invoke(WebProxy validProxy)
            {
                // Replaces the request's proxy only when a WebProxy is present. Iterate never
                // calls this for None, so the request keeps its default proxy.
                this.request.Proxy = validProxy;
                return null;
            }
        }
        [Serializable]
        internal sealed class SetContentRequestProxy : FSharpFunc<WebProxy, Unit>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public HttpWebRequest contentRequest;

            [DebuggerNonUserCode]
            internal SetContentRequestProxy(HttpWebRequest contentRequest)
            {
                this.contentRequest = contentRequest;
            }

            public override Unit Invoke(WebProxy validProxy)
            {
                // Used by DownloadFileWithProxy with Iterate, so a None webProxy leaves
                // contentRequest on its default proxy.
                this.contentRequest.Proxy = validProxy;
                return null;
            }
        }
        [Serializable]
        internal sealed class ApplyContentFormatSecond : FSharpFunc<string, string>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> clo2;

            [DebuggerNonUserCode]
            internal ApplyContentFormatSecond(FSharpFunc<string, string> clo2)
            {
                this.clo2 = clo2;
            }

            public override string Invoke(string arg20)
            {
                // Same second step as ApplyFormatSecond; this one builds the completion message of
                // the download.
                return this.clo2.Invoke(arg20);
            }
        }
        [Serializable]
        internal sealed class ApplyContentFormatFirst : FSharpFunc<string, FSharpFunc<string, string>>
        {
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> clo1;

            [DebuggerNonUserCode]
            internal ApplyContentFormatFirst(FSharpFunc<string, FSharpFunc<string, string>> clo1)
            {
                this.clo1 = clo1;
            }

            public override FSharpFunc<string, string> Invoke(string arg10)
            {
                // Same first step as ApplyFormatFirst, used for the completion report.
                FSharpFunc<string, string> clo2 = this.clo1.Invoke(arg10);
                return new ApplyContentFormatSecond(clo2);
            }
        }

        [Serializable]
        internal sealed class DownloadFileWithProxy<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            public T addon;
            /// <summary>
            /// Used as the request address and as the details or second format argument of both
            /// reports.
            /// </summary>
            public string downloadUrl;
            /// <summary>
            /// Opened for appending on a 206 reply and created or truncated otherwise.
            /// </summary>
            public string filepath;
            /// <summary>
            /// Picks the reporting channel in Report: telemetry when true, an Info log line when
            /// false.
            /// </summary>
            public bool trackAction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpOption<WebProxy> webProxy;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public long fileSize;

            [DebuggerNonUserCode]
            internal DownloadFileWithProxy(T addon, string downloadUrl, string filepath, bool trackAction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, FSharpOption<WebProxy> webProxy, long fileSize)
            {
                this.addon = addon;
                this.downloadUrl = downloadUrl;
                this.filepath = filepath;
                this.trackAction = trackAction;
                this.telemetryFunction = telemetryFunction;
                this.logFunction = logFunction;
                this.webProxy = webProxy;
                this.fileSize = fileSize;
            }

            /// <summary>
            /// Fetches the file from byte fileSize on and appends it; a server that ignores the
            /// range and answers 200 sends the whole file, which then replaces what is on disk.
            /// </summary>
            public override FSharpChoice<Unit, Utilities.ChoiceMessage> Invoke(Unit unitVar)
            {
                // Start is reported before the try block, so an exception thrown while reporting
                // reaches the caller instead of becoming a Choice2Of2.
                this.Report(Utilities.AddonActionStrings.DownloadStart, new ApplyFormatFirst(ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))));
                try
                {
                    HttpWebRequest contentRequest = (HttpWebRequest)WebRequest.Create(this.downloadUrl);
                    // Every content request carries this fixed user agent string.
                    contentRequest.UserAgent = "MelvaTo Addon";
                    OptionModule.Iterate<WebProxy>(new SetContentRequestProxy(contentRequest), this.webProxy);
                    if (this.fileSize > 0L)
                    {
                        // AddRange(long) asks for bytes from that offset to the end. For example,
                        // fileSize 4096 requests everything from byte 4096 on.
                        contentRequest.AddRange(this.fileSize);
                    }
                    // The using blocks dispose in reverse order: the file first, then the body
                    // stream, then the response.
                    using (HttpWebResponse response = (HttpWebResponse)contentRequest.GetResponse())
                    using (System.IO.Stream body = response.GetResponseStream())
                    using (System.IO.FileStream file = new System.IO.FileStream(this.filepath, response.StatusCode == HttpStatusCode.PartialContent ? System.IO.FileMode.Append : System.IO.FileMode.Create))
                    {
                        // Copies the whole body to the file before the completion report runs.
                        body.CopyTo(file);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from creating the request through copying the body becomes an
                    // Except message with this fixed key. Bytes already written to the file are
                    // not removed by this method.
                    return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_download_resume_helper")));
                }
                // Completion is reported only after the using blocks have closed the file, so the
                // data is on disk by then.
                this.Report(Utilities.AddonActionStrings.DownloadComplete, new ApplyContentFormatFirst(ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, Tuple<string, string>>("%s: %s"))));
                // Choice1Of2 carrying unit (null) signals success to the caller.
                return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice1Of2(null);
            }

            /// <summary>
            /// One step goes to telemetry when trackAction is set, else to an Info log line.
            /// </summary>
            private void Report(Utilities.AddonActionStrings action, FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                // The format function matters only on the logging branch; telemetry receives the
                // raw action and URL instead.
                if (this.trackAction)
                {
                    // Sends the action with the download URL as its details, along with the addon,
                    // to the curried telemetry function.
                    FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<T, Unit>(this.telemetryFunction, action, FSharpOption<string>.Some(this.downloadUrl), this.addon);
                }
                else
                {
                    // Formats the action name and the URL into one Info line, for example
                    // "DownloadComplete: a.zip". The line is logged under the addon's identity.
                    FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(this.logFunction, this.addon, Utilities.LogLevel.Info, FSharpFunc<string, string>.InvokeFast<string>(format, action.ToString(), this.downloadUrl));
                }
            }
        }

        [Serializable]
        internal sealed partial class ReplaceCachedDownload<T> : FSharpFunc<Unit, FSharpChoice<Unit, Utilities.ChoiceMessage>>
        {
            /// <summary>
            /// The addon passes unchanged to the telemetry and log functions.
            /// </summary>
            public T addon;
            public string downloadUrl;
            public string basePath;
            public string filepath;
            /// <summary>
            /// Key under which data for this download is kept in the app-state store below.
            /// </summary>
            public string etagKey;
            /// <summary>
            /// The app-state store that etagKey refers to.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;
            /// <summary>
            /// Selects between the telemetry and log functions, like the same flag in
            /// DownloadFileWithProxy.
            /// </summary>
            public bool trackAction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public string _arg2;

            /// <summary>
            /// Only stores its arguments in the matching fields, _arg2 included; nothing is checked
            /// or transformed.
            /// </summary>
            [DebuggerNonUserCode]
            internal ReplaceCachedDownload(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction, string _arg2)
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
            }
        }
    }
}
