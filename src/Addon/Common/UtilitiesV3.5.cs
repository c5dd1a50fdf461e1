/*
 * Builds the download-and-report steps for an add-on as F# function objects, so they can be passed
 * around and run later by F# code. DownloadAllowedCheck first asks UtilitiesV1.DownloadAllowedV1
 * whether downloading is allowed, then binds that result to the manifest download step.
 * DownloadCompleted takes the downloaded bytes and records the completion, either as telemetry or
 * as an Info log line, before passing the bytes on unchanged. LogV1 and LogFunction send a
 * GetAdapters request to UtilitiesV1.ParameterStateV1 and use the telemetry or logger adapter from
 * the reply, and do nothing when the reply holds no parameters. The small format classes wrap a
 * two-string printf formatter so it can be applied one argument at a time.
 */
using System;
using AddOn.Interfaces.V1;
using static Addon.Common.Utilities;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Control;

namespace Addon.Common {
	public static partial class UtilitiesV3 {
		/// <summary>
		/// A deferred step that takes F# unit and gives either the downloaded manifest bytes or a
		/// ChoiceMessage. Nothing is checked or downloaded until Invoke runs, so building one has
		/// no side effects.
		/// </summary>
		[global::System.Serializable]
		internal sealed class DownloadAllowedCheck<T> : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit,global::Microsoft.FSharp.Core.FSharpChoice<byte[],ChoiceMessage>> {
			/// <summary>
			/// Passed on to the download step, where it picks between a telemetry event and a log
			/// line.
			/// </summary>
			public bool trackAction;
			public T addon;
			public IDownloaderV1 downloader;
			/// <summary>
			/// Used only for the allowed check in Invoke. It is not handed to the download step.
			/// </summary>
			public IAppStateDataStoreAdapterV1 appstate;
			public string manifestUrl;
			/// <summary>
			/// Curried as action, then optional details, then add-on. Its shape matches LogV1, so
			/// that class can fill this field.
			/// </summary>
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<AddonActionStrings,global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>,global::Microsoft.FSharp.Core.FSharpFunc<T,global::Microsoft.FSharp.Core.Unit>>> telemetryFunction;
			/// <summary>
			/// Curried as add-on, then level, then message. Its shape matches LogFunction.
			/// </summary>
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<T,global::Microsoft.FSharp.Core.FSharpFunc<LogLevel,global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.Unit>>> logFunction;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal DownloadAllowedCheck(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl, global::Microsoft.FSharp.Core.FSharpFunc<AddonActionStrings,global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>,global::Microsoft.FSharp.Core.FSharpFunc<T,global::Microsoft.FSharp.Core.Unit>>> telemetryFunction, global::Microsoft.FSharp.Core.FSharpFunc<T,global::Microsoft.FSharp.Core.FSharpFunc<LogLevel,global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.Unit>>> logFunction)  {
				this.trackAction = trackAction;
				this.addon = addon;
				this.downloader = downloader;
				this.appstate = appstate;
				this.manifestUrl = manifestUrl;
				this.telemetryFunction = telemetryFunction;
				this.logFunction = logFunction;
			}
			
			/// <summary>
			/// The allowed check runs first, and its unit result is bound through either.Bind to a
			/// new DownloadManifestClosure that carries every field except appstate. The check and
			/// the download therefore run in that order, each time Invoke is called, and the result
			/// of the bind is returned as it comes.
			/// </summary>
			public override global::Microsoft.FSharp.Core.FSharpChoice<byte[],ChoiceMessage> Invoke(global::Microsoft.FSharp.Core.Unit unitVar) {
				return Utilities.either.Bind<global::Microsoft.FSharp.Core.Unit,ChoiceMessage,byte[]>(UtilitiesV1.DownloadAllowedV1(appstate), (global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.Unit,global::Microsoft.FSharp.Core.FSharpChoice<byte[],ChoiceMessage>>)new UtilitiesV3.DownloadManifestClosure<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
			}
		}

		/// <summary>
		/// The second stage of TwoArgFormat. It holds a formatter that already has its first string
		/// and gives the finished text once the second string arrives.
		/// </summary>
		[global::System.Serializable]
		internal sealed class TwoArgFormatLast : global::Microsoft.FSharp.Core.FSharpFunc<string,string> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<string,string> clo2;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal TwoArgFormatLast(global::Microsoft.FSharp.Core.FSharpFunc<string,string> clo2)  {
				this.clo2 = clo2;
			}
			
			/// <summary>
			/// Forwards the last argument without change, so the output is exactly what the wrapped
			/// formatter produces.
			/// </summary>
			public override string Invoke(string arg20) {
				return this.clo2.Invoke(arg20);
			}
		}

		/// <summary>
		/// Wraps a curried two-string formatter. After the first string is applied, the partly
		/// applied function is wrapped in TwoArgFormatLast, which keeps the second stage a separate
		/// object.
		/// </summary>
		[global::System.Serializable]
		internal sealed class TwoArgFormat : global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> clo1;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal TwoArgFormat(global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> clo1)  {
				this.clo1 = clo1;
			}
			
			/// <summary>
			/// Example: if clo1 comes from "%s: %s", then Invoke("a") returns a TwoArgFormatLast,
			/// and calling that with "b" gives "a: b".
			/// </summary>
			public override global::Microsoft.FSharp.Core.FSharpFunc<string,string> Invoke(string arg10) {
				global::Microsoft.FSharp.Core.FSharpFunc<string,string> applied = this.clo1.Invoke(arg10);
				return new UtilitiesV3.TwoArgFormatLast(applied);
			}
		}

		/// <summary>
		/// Reduces the loaded parameters to just the telemetry adapter and the logger adapter, in
		/// that order, for TrackEventWithAdapters.
		/// </summary>
		[global::System.Serializable]
		internal sealed class SelectAdapters : global::Microsoft.FSharp.Core.FSharpFunc<LoadParametersV1,global::System.Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>> {
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal SelectAdapters()  {
			}
			
			/// <summary>
			/// Copies the two adapter references into a new tuple and leaves the other parameters
			/// out.
			/// </summary>
			public override global::System.Tuple<ITelemetryAdapterV1,ILoggerAdapterV1> Invoke(LoadParametersV1 p) {
				return new global::System.Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
			}
		}

		/// <summary>
		/// Builds the request that is posted to ParameterStateV1. It wraps the reply channel in a
		/// GetAdapters message so the reply can carry an optional LoadParametersV1.
		/// </summary>
		[global::System.Serializable]
		internal sealed class RequestAdapters : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.FSharpAsyncReplyChannel<global::Microsoft.FSharp.Core.FSharpOption<LoadParametersV1>>,UtilitiesV1.LoadParameterMsgs> {
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal RequestAdapters()  {
			}
			
			public override UtilitiesV1.LoadParameterMsgs Invoke(global::Microsoft.FSharp.Control.FSharpAsyncReplyChannel<global::Microsoft.FSharp.Core.FSharpOption<LoadParametersV1>> rc) {
				return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
			}
		}

		/// <summary>
		/// A three-argument telemetry function (action, optional details, add-on). It looks up the
		/// current adapters on every call instead of holding them.
		/// </summary>
		[global::System.Serializable]
		internal sealed class LogV1<T> : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<AddonActionStrings,global::Microsoft.FSharp.Core.FSharpOption<string>,T,global::Microsoft.FSharp.Core.Unit> {
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal LogV1()  {
			}
			
			/// <summary>
			/// The steps run from the inside out. PostAndReply sends GetAdapters and waits for the
			/// reply; its timeout argument is F# None, so no timeout value is supplied. Option.map
			/// then keeps only the two adapters, and Option.iter passes them to
			/// TrackEventWithAdapters along with the three arguments. When the reply is None, for
			/// example before parameters exist, the event is dropped without an error.
			/// </summary>
			public override global::Microsoft.FSharp.Core.Unit Invoke(AddonActionStrings action, global::Microsoft.FSharp.Core.FSharpOption<string> details, T addon) {
				global::Microsoft.FSharp.Core.OptionModule.Iterate<global::System.Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>((global::Microsoft.FSharp.Core.FSharpFunc<global::System.Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>,global::Microsoft.FSharp.Core.Unit>)new UtilitiesV3.TrackEventWithAdapters<T>(action, details, addon), global::Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV1,global::System.Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>((global::Microsoft.FSharp.Core.FSharpFunc<LoadParametersV1,global::System.Tuple<ITelemetryAdapterV1,ILoggerAdapterV1>>)new UtilitiesV3.SelectAdapters(), UtilitiesV1.ParameterStateV1.PostAndReply<global::Microsoft.FSharp.Core.FSharpOption<LoadParametersV1>>((global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.FSharpAsyncReplyChannel<global::Microsoft.FSharp.Core.FSharpOption<LoadParametersV1>>,UtilitiesV1.LoadParameterMsgs>)new UtilitiesV3.RequestAdapters(), (global::Microsoft.FSharp.Core.FSharpOption<int>)null)));
				// null is how F# unit is written from C#.
				return null;
			}
		}

		/// <summary>
		/// Sends a string, an int and a string to the logger's Error method, in the same order they
		/// are received.
		/// </summary>
		[global::System.Serializable]
		internal sealed class LogError : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string,int,string,global::Microsoft.FSharp.Core.Unit> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public ILoggerAdapterV1 logger;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal LogError(ILoggerAdapterV1 logger)  {
				this.logger = logger;
			}
			
			/// <summary>
			/// No value is returned beyond unit, and the logger call is not checked.
			/// </summary>
			public override global::Microsoft.FSharp.Core.Unit Invoke(string arg00, int arg10, string arg20) {
				this.logger.Error(arg00, arg10, arg20);
				return null;
			}
		}

		/// <summary>
		/// Same shape as LogError, but it calls Warn.
		/// </summary>
		[global::System.Serializable]
		internal sealed class LogWarn : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string,int,string,global::Microsoft.FSharp.Core.Unit> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public ILoggerAdapterV1 logger;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal LogWarn(ILoggerAdapterV1 logger)  {
				this.logger = logger;
			}
			
			public override global::Microsoft.FSharp.Core.Unit Invoke(string arg00, int arg10, string arg20) {
				this.logger.Warn(arg00, arg10, arg20);
				return null;
			}
		}

		/// <summary>
		/// Same shape as LogError, but it calls Info.
		/// </summary>
		[global::System.Serializable]
		internal sealed class LogInfo : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string,int,string,global::Microsoft.FSharp.Core.Unit> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public ILoggerAdapterV1 logger;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal LogInfo(ILoggerAdapterV1 logger)  {
				this.logger = logger;
			}
			
			public override global::Microsoft.FSharp.Core.Unit Invoke(string arg00, int arg10, string arg20) {
				this.logger.Info(arg00, arg10, arg20);
				return null;
			}
		}

		/// <summary>
		/// Same shape as LogError, but it calls Debug.
		/// </summary>
		[global::System.Serializable]
		internal sealed class LogDebug : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<string,int,string,global::Microsoft.FSharp.Core.Unit> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public ILoggerAdapterV1 logger;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal LogDebug(ILoggerAdapterV1 logger)  {
				this.logger = logger;
			}
			
			public override global::Microsoft.FSharp.Core.Unit Invoke(string arg00, int arg10, string arg20) {
				this.logger.Debug(arg00, arg10, arg20);
				return null;
			}
		}

		/// <summary>
		/// Takes only the logger adapter from the loaded parameters, for LogToAdapter.
		/// </summary>
		[global::System.Serializable]
		internal sealed class SelectLogger : global::Microsoft.FSharp.Core.FSharpFunc<LoadParametersV1,ILoggerAdapterV1> {
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal SelectLogger()  {
			}
			
			public override ILoggerAdapterV1 Invoke(LoadParametersV1 p) {
				return p.loggerAdapter;
			}
		}

		/// <summary>
		/// Builds the same GetAdapters message as RequestAdapters. It differs only in being a
		/// separate object for the logging path.
		/// </summary>
		[global::System.Serializable]
		internal sealed class RequestLoggerAdapters : global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.FSharpAsyncReplyChannel<global::Microsoft.FSharp.Core.FSharpOption<LoadParametersV1>>,UtilitiesV1.LoadParameterMsgs> {
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal RequestLoggerAdapters()  {
			}
			
			public override UtilitiesV1.LoadParameterMsgs Invoke(global::Microsoft.FSharp.Control.FSharpAsyncReplyChannel<global::Microsoft.FSharp.Core.FSharpOption<LoadParametersV1>> rc) {
				return UtilitiesV1.LoadParameterMsgs.NewGetAdapters(rc);
			}
		}

		/// <summary>
		/// A three-argument log function (add-on, level, message). Like LogV1, it looks up the
		/// adapters on every call.
		/// </summary>
		[global::System.Serializable]
		internal sealed class LogFunction<T> : global::Microsoft.FSharp.Core.OptimizedClosures.FSharpFunc<T,LogLevel,string,global::Microsoft.FSharp.Core.Unit> {
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal LogFunction()  {
			}
			
			/// <summary>
			/// The LogToAdapter is built before the lookup, but it only runs if the reply from
			/// ParameterStateV1 is Some. Otherwise the message is discarded without any notice.
			/// Each call posts its own message and waits for the reply.
			/// </summary>
			public override global::Microsoft.FSharp.Core.Unit Invoke(T addon, LogLevel level, string msg) {
				global::Microsoft.FSharp.Core.FSharpFunc<ILoggerAdapterV1,global::Microsoft.FSharp.Core.Unit> logWithLogger = new UtilitiesV3.LogToAdapter<T>(addon, level, msg);
				global::Microsoft.FSharp.Core.OptionModule.Iterate<ILoggerAdapterV1>((global::Microsoft.FSharp.Core.FSharpFunc<ILoggerAdapterV1,global::Microsoft.FSharp.Core.Unit>)logWithLogger, global::Microsoft.FSharp.Core.OptionModule.Map<LoadParametersV1,ILoggerAdapterV1>((global::Microsoft.FSharp.Core.FSharpFunc<LoadParametersV1,ILoggerAdapterV1>)new UtilitiesV3.SelectLogger(), UtilitiesV1.ParameterStateV1.PostAndReply<global::Microsoft.FSharp.Core.FSharpOption<LoadParametersV1>>((global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Control.FSharpAsyncReplyChannel<global::Microsoft.FSharp.Core.FSharpOption<LoadParametersV1>>,UtilitiesV1.LoadParameterMsgs>)new UtilitiesV3.RequestLoggerAdapters(), (global::Microsoft.FSharp.Core.FSharpOption<int>)null)));
				return null;
			}
		}

		/// <summary>
		/// The second stage of MessageFormat. It works the same way as TwoArgFormatLast.
		/// </summary>
		[global::System.Serializable]
		internal sealed class MessageFormatLast : global::Microsoft.FSharp.Core.FSharpFunc<string,string> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<string,string> clo2;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal MessageFormatLast(global::Microsoft.FSharp.Core.FSharpFunc<string,string> clo2)  {
				this.clo2 = clo2;
			}
			
			public override string Invoke(string arg20) {
				return this.clo2.Invoke(arg20);
			}
		}

		/// <summary>
		/// A curried two-string formatter wrapper that works the same way as TwoArgFormat. After
		/// the first string is applied, it returns a MessageFormatLast.
		/// </summary>
		[global::System.Serializable]
		internal sealed class MessageFormat : global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> clo1;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal MessageFormat(global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> clo1)  {
				this.clo1 = clo1;
			}
			
			public override global::Microsoft.FSharp.Core.FSharpFunc<string,string> Invoke(string arg10) {
				global::Microsoft.FSharp.Core.FSharpFunc<string,string> applied = this.clo1.Invoke(arg10);
				return new UtilitiesV3.MessageFormatLast(applied);
			}
		}

		/// <summary>
		/// The second stage of DownloadMessageFormat. It passes the final string to the partly
		/// applied formatter.
		/// </summary>
		[global::System.Serializable]
		internal sealed class DownloadMessageFormatLast : global::Microsoft.FSharp.Core.FSharpFunc<string,string> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<string,string> clo2;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal DownloadMessageFormatLast(global::Microsoft.FSharp.Core.FSharpFunc<string,string> clo2)  {
				this.clo2 = clo2;
			}
			
			public override string Invoke(string arg20) {
				return this.clo2.Invoke(arg20);
			}
		}

		/// <summary>
		/// Wraps the "%s: %s" formatter that DownloadCompleted uses, so the two parts of the
		/// message are applied in order.
		/// </summary>
		[global::System.Serializable]
		internal sealed class DownloadMessageFormat : global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> {
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> clo1;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal DownloadMessageFormat(global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> clo1)  {
				this.clo1 = clo1;
			}
			
			public override global::Microsoft.FSharp.Core.FSharpFunc<string,string> Invoke(string arg10) {
				global::Microsoft.FSharp.Core.FSharpFunc<string,string> applied = this.clo1.Invoke(arg10);
				return new UtilitiesV3.DownloadMessageFormatLast(applied);
			}
		}

		/// <summary>
		/// The step that runs after a successful download. It reports completion once and then
		/// passes the same byte array back out as a success.
		/// </summary>
		[global::System.Serializable]
		internal sealed class DownloadCompleted<T> : global::Microsoft.FSharp.Core.FSharpFunc<byte[],global::Microsoft.FSharp.Core.FSharpChoice<byte[],ChoiceMessage>> {
			/// <summary>
			/// When true, completion is reported through telemetryFunction. When false, it is
			/// written through logFunction at Info level instead, so only one of the two is used on
			/// any call.
			/// </summary>
			public bool trackAction;
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public T addon;
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public string manifestUrl;
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<AddonActionStrings,global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>,global::Microsoft.FSharp.Core.FSharpFunc<T,global::Microsoft.FSharp.Core.Unit>>> telemetryFunction;
			[global::System.Diagnostics.DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public global::Microsoft.FSharp.Core.FSharpFunc<T,global::Microsoft.FSharp.Core.FSharpFunc<LogLevel,global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.Unit>>> logFunction;
			
			[global::System.Diagnostics.DebuggerNonUserCodeAttribute]
			internal DownloadCompleted(bool trackAction, T addon, string manifestUrl, global::Microsoft.FSharp.Core.FSharpFunc<AddonActionStrings,global::Microsoft.FSharp.Core.FSharpFunc<global::Microsoft.FSharp.Core.FSharpOption<string>,global::Microsoft.FSharp.Core.FSharpFunc<T,global::Microsoft.FSharp.Core.Unit>>> telemetryFunction, global::Microsoft.FSharp.Core.FSharpFunc<T,global::Microsoft.FSharp.Core.FSharpFunc<LogLevel,global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.Unit>>> logFunction)  {
				this.trackAction = trackAction;
				this.addon = addon;
				this.manifestUrl = manifestUrl;
				this.telemetryFunction = telemetryFunction;
				this.logFunction = logFunction;
			}
			
			/// <summary>
			/// _arg4 holds the downloaded bytes. They are not inspected, so an empty array is still
			/// reported as a completed download.
			/// </summary>
			public override global::Microsoft.FSharp.Core.FSharpChoice<byte[],ChoiceMessage> Invoke(byte[] _arg4) {
				bool trackAction = this.trackAction;
				if (trackAction) {
					// InvokeFast applies all three curried arguments at once. The details are
					// Some(manifestUrl), so the telemetry event names the manifest that was
					// fetched.
					global::Microsoft.FSharp.Core.FSharpFunc<AddonActionStrings,global::Microsoft.FSharp.Core.FSharpOption<string>>.InvokeFast<T,global::Microsoft.FSharp.Core.Unit>(this.telemetryFunction, AddonActionStrings.DownloadComplete, global::Microsoft.FSharp.Core.FSharpOption<string>.Some(this.manifestUrl), this.addon);
				} else {
					global::Microsoft.FSharp.Core.FSharpFunc<T,global::Microsoft.FSharp.Core.FSharpFunc<LogLevel,global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.Unit>>> logFunction = this.logFunction;
					T addon = this.addon;
					LogLevel logLevel = LogLevel.Info;
					// Builds a printf formatter for two strings joined by a colon and a space. The
					// formatter is curried and is applied below through DownloadMessageFormat.
					global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>> clo = global::Microsoft.FSharp.Core.ExtraTopLevelOperators.PrintFormatToString<global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>>>(new global::Microsoft.FSharp.Core.PrintfFormat<global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>>,global::Microsoft.FSharp.Core.Unit,string,string,global::System.Tuple<string,string>>("%s: %s"));
					// Example: if DownloadComplete.ToString() gives A and manifestUrl is m.json,
					// the message is "A: m.json". A null manifestUrl is formatted by printf, not
					// dereferenced here.
					string arg00 = global::Microsoft.FSharp.Core.FSharpFunc<string,string>.InvokeFast<string>((global::Microsoft.FSharp.Core.FSharpFunc<string,global::Microsoft.FSharp.Core.FSharpFunc<string,string>>)new UtilitiesV3.DownloadMessageFormat(clo), AddonActionStrings.DownloadComplete.ToString(), this.manifestUrl);
					global::Microsoft.FSharp.Core.FSharpFunc<T,LogLevel>.InvokeFast<string,global::Microsoft.FSharp.Core.Unit>(logFunction, addon, logLevel, arg00);
				}
				// Both branches end here, so the result is always the success case holding the
				// same bytes. Any failure inside the telemetry or log call is not turned into a
				// ChoiceMessage.
				return Utilities.either.Return<byte[],ChoiceMessage>(_arg4);
			}
		}

	}
}
