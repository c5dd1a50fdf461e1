/*
 * Wraps the steps of an add-on workflow as F# function objects (FSharpFunc subclasses), so that F#
 * code can pass them around, curry them and invoke them later. DownloadIfAllowed holds every
 * argument of a download; when invoked with unit, it runs the app-state permission check and binds
 * its Choice result into the RequestETag step. The RequestAdapters classes turn a reply channel
 * into a GetAdapters message whose reply is an optional LoadParametersV1. LoadParametersV1 is the
 * input of the SelectLogger and SelectTelemetryAndLogger classes, whose outputs match the argument
 * types of the LogMessage and Send classes. The FormatStrings classes apply a curried two-argument
 * formatter one argument at a time.
 */
using System;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;

namespace Addon.Common
{
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// Defers the whole download: constructing it runs nothing, and the permission check and
        /// ETag request happen only on Invoke. One instance can be invoked again, and each call
        /// evaluates DownloadAllowedV1 anew.
        /// </summary>
        internal sealed class DownloadIfAllowed<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
        {
            /// <summary>
            /// Typed only as an unconstrained T, so this class never reads it; it goes to
            /// RequestETag, and the telemetry and log functions take a T.
            /// </summary>
            public T addon;

            /// <summary>
            /// downloadUrl, basePath, filepath and etagKey are neither checked nor changed here;
            /// they reach RequestETag exactly as given, null included.
            /// </summary>
            public string downloadUrl;

            public string basePath;

            public string filepath;

            public string etagKey;

            /// <summary>
            /// The same store is read by the permission check and handed to the RequestETag step, so both
            /// see one app state.
            /// </summary>
            public IAppStateDataStoreAdapterV1 appstate;

            /// <summary>
            /// Passed on unchanged to the RequestETag step.
            /// </summary>
            public bool trackAction;
            /// <summary>
            /// Curried as action, then optional details, then addon, matching the shape the RequestETag step
            /// is constructed with.
            /// </summary>
            public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
            /// <summary>
            /// Curried as addon, then level, then message; forwarded to RequestETag alongside
            /// telemetryFunction.
            /// </summary>
            public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;

            /// <summary>
            /// Only stores its arguments and validates nothing, so a null argument is not detected
            /// at construction.
            /// </summary>
            internal DownloadIfAllowed(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
            /// The new RequestETag is handed to Bind as the continuation for the check's Choice
            /// result, and a fresh one is built on every call. Whether a ChoiceMessage from the
            /// check stops it is decided by Utilities.either, not here.
            /// </summary>
            public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unit)
            {
                // The permission check runs first, and the RequestETag object only receives the fields
                // captured here, so every captured value must already be set. The result is
                // whatever the bind produces, typed as a Choice of Unit or ChoiceMessage.
                return Utilities.either.Bind(UtilitiesV1.DownloadAllowedV1(appstate), new UtilitiesV3.RequestETag<T>(addon, downloadUrl, basePath, filepath, etagKey, appstate, trackAction, telemetryFunction, logFunction));
            }
        }

        /// <summary>
        /// Second stage of FormatStringsA: holds the formatter already given its first string, and
        /// returns unchanged whatever it yields for the second.
        /// </summary>
        internal sealed class FormatStringsAApplied : FSharpFunc<string, string>
        {
            /// <summary>
            /// Hidden from the debugger's variable windows; the attribute has no effect at run
            /// time.
            /// </summary>
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            /// <summary>
            /// Marks the constructor as non-user code, so the debugger steps over it under Just My
            /// Code.
            /// </summary>
            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringsAApplied(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            /// <summary>
            /// No null check: a null format throws NullReferenceException here, while a null second
            /// is passed through to the formatter.
            /// </summary>
            public override string Invoke(string second)
            {
                return this.format.Invoke(second);
            }
        }

        /// <summary>
        /// Applies a curried two-string formatter one argument at a time. Example: with format as a
        /// -&gt; b -&gt; a + "/" + b, Invoke("dir") returns a FormatStringsAApplied whose
        /// Invoke("file") gives "dir/file".
        /// </summary>
        internal sealed class FormatStringsA : FSharpFunc<string, FSharpFunc<string, string>>
        {

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;


            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringsA(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            /// <summary>
            /// format runs once per call, when the first string arrives, and its partial result is
            /// wrapped. The returned object takes the second string later and can be reused for
            /// several second values.
            /// </summary>
            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> applied = this.format.Invoke(first);
                return new UtilitiesV1.FormatStringsAApplied(applied);
            }
        }

        /// <summary>
        /// Captures an addon, an executable path, an action and optional details; its input is the
        /// telemetry/logger pair that the SelectTelemetryAndLogger classes build.
        /// </summary>
        internal sealed class SendTelemetryForExecutable<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            public T addon;
            public string executablePath;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;

            [System.Diagnostics.DebuggerNonUserCode]
            internal SendTelemetryForExecutable(T addon, string executablePath, Utilities.AddonActionStrings action, FSharpOption<string> details)
            {
                this.addon = addon;
                this.executablePath = executablePath;
                this.action = action;
                this.details = details;
            }

            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
            {
                ITelemetryAdapterV1 telemetry = adapters.Item1;
                ILoggerAdapterV1 logger = adapters.Item2;

                throw new NotSupportedException("Dynamic invocation of get_Id is not supported");
            }
        }

        /// <summary>
        /// Puts telemetry first and the logger second, the Item1/Item2 order that the Send classes
        /// unpack. Either adapter may be null and is stored in the tuple as is, while a null p
        /// throws NullReferenceException.
        /// </summary>
        internal sealed class SelectTelemetryAndLoggerA : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectTelemetryAndLoggerA()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Wraps the reply channel in a GetAdapters message. The channel replies with an option, so
        /// whoever handles the message can answer None instead of a LoadParametersV1.
        /// </summary>
        internal sealed class RequestAdaptersA : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal RequestAdaptersA()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Second stage of FormatStringsB, forwarding the second string to the partly applied
        /// formatter.
        /// </summary>
        internal sealed class FormatStringsBApplied : FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringsBApplied(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string second)
            {
                return this.format.Invoke(second);
            }
        }

        /// <summary>
        /// Same two-step application as FormatStringsA, returning a FormatStringsBApplied for the
        /// second argument.
        /// </summary>
        internal sealed class FormatStringsB : FSharpFunc<string, FSharpFunc<string, string>>
        {

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;


            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringsB(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> applied = this.format.Invoke(first);
                return new UtilitiesV1.FormatStringsBApplied(applied);
            }
        }

        /// <summary>
        /// Captures an addon and a message string; its input, an ILoggerAdapterV1, is the type the
        /// SelectLogger classes produce.
        /// </summary>
        internal sealed class LogMessageA<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string msg;

            [System.Diagnostics.DebuggerNonUserCode]
            internal LogMessageA(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                throw new NotSupportedException("Dynamic invocation of get_Id is not supported");
            }
        }

        /// <summary>
        /// Projects only the logger from the load parameters and ignores the telemetry adapter; a
        /// null p throws NullReferenceException.
        /// </summary>
        internal sealed class SelectLoggerA : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectLoggerA()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Same GetAdapters wrapping as RequestAdaptersA.
        /// </summary>
        internal sealed class RequestAdaptersB : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal RequestAdaptersB()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Second stage of FormatStringsC, returning the formatter's result for the second string.
        /// </summary>
        internal sealed class FormatStringsCApplied : FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringsCApplied(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string second)
            {
                return this.format.Invoke(second);
            }
        }

        /// <summary>
        /// Same two-step application as FormatStringsA, returning a FormatStringsCApplied.
        /// </summary>
        internal sealed class FormatStringsC : FSharpFunc<string, FSharpFunc<string, string>>
        {

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;


            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringsC(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> applied = this.format.Invoke(first);
                return new UtilitiesV1.FormatStringsCApplied(applied);
            }
        }

        /// <summary>
        /// Carries the details twice, as plain text in detailsText and as an option in details. The
        /// constructor stores each independently, so nothing here keeps the two consistent.
        /// </summary>
        internal sealed class SendTelemetryWithDetails<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            public T addon;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string detailsText;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;

            [System.Diagnostics.DebuggerNonUserCode]
            internal SendTelemetryWithDetails(T addon, Utilities.AddonActionStrings action, string detailsText, FSharpOption<string> details)
            {
                this.addon = addon;
                this.action = action;
                this.detailsText = detailsText;
                this.details = details;
            }

            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
            {
                ITelemetryAdapterV1 telemetry = adapters.Item1;
                ILoggerAdapterV1 logger = adapters.Item2;

                throw new NotSupportedException("Dynamic invocation of get_Id is not supported");
            }
        }

        /// <summary>
        /// Same projection as SelectTelemetryAndLoggerA: telemetry as Item1, logger as Item2.
        /// </summary>
        internal sealed class SelectTelemetryAndLoggerB : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectTelemetryAndLoggerB()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Same GetAdapters wrapping as RequestAdaptersA.
        /// </summary>
        internal sealed class RequestAdaptersC : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal RequestAdaptersC()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Second stage for a formatter whose second argument is an int; returns the formatter's
        /// string for that number.
        /// </summary>
        internal sealed class FormatStringAndNumberApplied : FSharpFunc<int, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<int, string> format;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringAndNumberApplied(FSharpFunc<int, string> format)
            {
                this.format = format;
            }

            public override string Invoke(int second)
            {
                return this.format.Invoke(second);
            }
        }

        /// <summary>
        /// Example: with format as s -&gt; n -&gt; s + n.ToString(), Invoke("retries: ") returns a
        /// FormatStringAndNumberApplied whose Invoke(3) gives "retries: 3". An int cannot be null,
        /// so only the first argument and format can be.
        /// </summary>
        internal sealed class FormatStringAndNumber : FSharpFunc<string, FSharpFunc<int, string>>
        {

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<int, string>> format;


            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringAndNumber(FSharpFunc<string, FSharpFunc<int, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<int, string> Invoke(string first)
            {
                FSharpFunc<int, string> applied = this.format.Invoke(first);
                return new UtilitiesV1.FormatStringAndNumberApplied(applied);
            }
        }

        /// <summary>
        /// Captures the same addon and message pair as LogMessageA, and takes an ILoggerAdapterV1
        /// when invoked.
        /// </summary>
        internal sealed class LogMessageB<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string msg;

            [System.Diagnostics.DebuggerNonUserCode]
            internal LogMessageB(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                throw new NotSupportedException("Dynamic invocation of get_Id is not supported");
            }
        }

        /// <summary>
        /// Same logger-only projection as SelectLoggerA.
        /// </summary>
        internal sealed class SelectLoggerB : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectLoggerB()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Same GetAdapters wrapping as RequestAdaptersA.
        /// </summary>
        internal sealed class RequestAdaptersD : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal RequestAdaptersD()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Captures an addon, an action and optional details, with no extra text or executable
        /// path, unlike the other two Send classes.
        /// </summary>
        internal sealed class SendActionTelemetry<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit>
        {
            public T addon;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public Utilities.AddonActionStrings action;

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpOption<string> details;

            [System.Diagnostics.DebuggerNonUserCode]
            internal SendActionTelemetry(T addon, Utilities.AddonActionStrings action, FSharpOption<string> details)
            {
                this.addon = addon;
                this.action = action;
                this.details = details;
            }

            public override Unit Invoke(Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> adapters)
            {
                ITelemetryAdapterV1 telemetry = adapters.Item1;
                ILoggerAdapterV1 logger = adapters.Item2;

                throw new NotSupportedException("Dynamic invocation of get_Id is not supported");
            }
        }

        /// <summary>
        /// Same telemetry-then-logger projection as SelectTelemetryAndLoggerA.
        /// </summary>
        internal sealed class SelectTelemetryAndLoggerC : FSharpFunc<LoadParametersV1, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectTelemetryAndLoggerC()
            {
            }

            public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV1 p)
            {
                return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
            }
        }

        /// <summary>
        /// Same GetAdapters wrapping as RequestAdaptersA.
        /// </summary>
        internal sealed class RequestAdaptersE : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal RequestAdaptersE()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Captures the same addon and message pair as LogMessageA, and takes an ILoggerAdapterV1
        /// when invoked.
        /// </summary>
        internal sealed class LogMessageC<T> : FSharpFunc<ILoggerAdapterV1, Unit>
        {
            public T addon;
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public string msg;

            [System.Diagnostics.DebuggerNonUserCode]
            internal LogMessageC(T addon, string msg)
            {
                this.addon = addon;
                this.msg = msg;
            }

            public override Unit Invoke(ILoggerAdapterV1 logger)
            {
                throw new NotSupportedException("Dynamic invocation of get_Id is not supported");
            }
        }

        /// <summary>
        /// Same logger-only projection as SelectLoggerA.
        /// </summary>
        internal sealed class SelectLoggerC : FSharpFunc<LoadParametersV1, ILoggerAdapterV1>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal SelectLoggerC()
            {
            }

            public override ILoggerAdapterV1 Invoke(LoadParametersV1 p)
            {
                return p.loggerAdapter;
            }
        }

        /// <summary>
        /// Same GetAdapters wrapping as RequestAdaptersA.
        /// </summary>
        internal sealed class RequestAdaptersF : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>>, LoadParameterMsgs>
        {
            [System.Diagnostics.DebuggerNonUserCode]
            internal RequestAdaptersF()
            {
            }

            public override LoadParameterMsgs Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> rc)
            {
                return LoadParameterMsgs.NewGetAdapters(rc);
            }
        }

        /// <summary>
        /// Second stage of FormatStringsD, returning the formatter's result for the second string.
        /// </summary>
        internal sealed class FormatStringsDApplied : FSharpFunc<string, string>
        {
            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, string> format;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringsDApplied(FSharpFunc<string, string> format)
            {
                this.format = format;
            }

            public override string Invoke(string second)
            {
                return this.format.Invoke(second);
            }
        }

        /// <summary>
        /// Same two-step application as FormatStringsA, returning a FormatStringsDApplied.
        /// </summary>
        internal sealed class FormatStringsD : FSharpFunc<string, FSharpFunc<string, string>>
        {

            [System.Diagnostics.DebuggerBrowsable(System.Diagnostics.DebuggerBrowsableState.Never)]
            public FSharpFunc<string, FSharpFunc<string, string>> format;

            [System.Diagnostics.DebuggerNonUserCode]
            internal FormatStringsD(FSharpFunc<string, FSharpFunc<string, string>> format)
            {
                this.format = format;
            }

            public override FSharpFunc<string, string> Invoke(string first)
            {
                FSharpFunc<string, string> applied = this.format.Invoke(first);
                return new UtilitiesV1.FormatStringsDApplied(applied);
            }
        }
    }
}
