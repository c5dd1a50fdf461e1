/*
 * Builds the F# closures behind add-on telemetry, logging and manifest download.
 * TrackActionClosure and LogMessageClosure each ask ParameterStateV3 for the stored
 * LoadParametersV3 with a GetAdapters message. They act only when parameters come back, picking
 * the adapters they need before running TrackEventWithAdapters or LogToAdapter. Downloading runs
 * DownloadManifestClosure, then DownloadFromUriClosure, then OnDownloadedClosure, chained with the
 * either builder so a failed step skips the rest. The trackAction flag, addon, manifest url and
 * the telemetry and log functions are copied from each closure to the next. At both start and
 * completion the flag chooses telemetry over an Info log line.
 */
using AddOn.Interfaces.V1;
using Addon.Interfaces.V3;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using System;

namespace Addon.Common
{
	public static partial class UtilitiesV3
	{
		internal sealed partial class TrackEventWithAdapters<T> : FSharpFunc<global::System.Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>, Unit>
		{
			/// <summary>
			/// Sends the action to telemetry, then logs it at Info as "Action: details", or as the
			/// action name alone when there are no details.
			/// </summary>
			public override Unit Invoke(global::System.Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1> tupledArg)
			{
				// The tuple comes from SelectTelemetryAdaptersClosure, so Item1 is always the
				// telemetry adapter and Item2 the logger; swapping the order there would break
				// these typed reads.
				ITelemetryAdapterV1 telemetry = tupledArg.Item1;
				ILoggerAdapterV1 logger = tupledArg.Item2;
				// The addon is generic: its Id and Version are read at run time.
				dynamic target = addon;
				// Both reads are bound at run time, so an addon type without a readable Id or
				// Version, or a Version that cannot convert to int, throws here before anything is
				// tracked or logged.
				string id = target.Id;
				int version = target.Version;
				// The details option is passed through unchanged, so telemetry receives None when
				// there are no details, while the log line below drops them.
				telemetry.TrackAddonAction(id, version, action.ToString(), details, null);
				// The "%s: %s" format becomes a curried function that takes the action name and
				// then the details and returns the joined string.
				FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, global::System.Tuple<string, string>>("%s: %s"));
				// An F# None option is represented as null, so this test separates Some details
				// from None. For example, DownloadStart with Some url logs "DownloadStart: "
				// followed by the url.
				string text = details != null ? FSharpFunc<string, string>.InvokeFast<string>(new ApplyFirstArgument(format), action.ToString(), details.Value) : action.ToString();
				logger.Info(id, version, text);
				// Unit is represented as null, which is why each Invoke in this file returns null.
				return null;
			}
		}

		/// <summary>
		/// Projects the stored load parameters onto the pair of adapters that
		/// TrackEventWithAdapters consumes. Its tuple order, telemetry first and logger second,
		/// must match that closure's input type.
		/// </summary>
		[Serializable]
		internal sealed class SelectTelemetryAdaptersClosure : FSharpFunc<LoadParametersV3, global::System.Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>>
		{
			internal SelectTelemetryAdaptersClosure()
			{
			}

			public override global::System.Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1> Invoke(LoadParametersV3 p)
			{
				// Copies the two adapter references out of the parameters record without checking
				// them for null.
				return new global::System.Tuple<AddOn.Interfaces.V1.ITelemetryAdapterV1, AddOn.Interfaces.V1.ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
			}
		}

		/// <summary>
		/// Turns the reply channel that ParameterStateV3.PostAndReply supplies into a GetAdapters
		/// request, so the reply is the current LoadParametersV3 option.
		/// </summary>
		[Serializable]
		internal sealed class RequestTelemetryAdaptersClosure : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3>
		{
			internal RequestTelemetryAdaptersClosure()
			{
			}

			public override global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
			{
				return global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3.NewGetAdapters(rc);
			}
		}

		/// <summary>
		/// Curried entry point for tracking an action: it takes the action, optional details and
		/// the addon, and reports nothing unless load parameters are present.
		/// </summary>
		[Serializable]
		internal sealed class TrackActionClosure<T> : OptimizedClosures.FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>, T, Unit>
		{
			internal TrackActionClosure()
			{
			}

			public override Unit Invoke(Utilities.AddonActionStrings action, FSharpOption<string> details, T addon)
			{
				// Runs right to left: PostAndReply sends GetAdapters and waits for the option (the
				// null argument is F# None), Map turns Some parameters into the adapter pair, and
				// Iterate runs TrackEventWithAdapters only on Some. When no parameters are stored
				// the action is neither sent to telemetry nor logged.
				OptionModule.Iterate(new TrackEventWithAdapters<T>(action, details, addon), OptionModule.Map(new SelectTelemetryAdaptersClosure(), ParameterStateV3.PostAndReply(new RequestTelemetryAdaptersClosure(), null)));
				return null;
			}
		}

		/// <summary>
		/// Holds one logger and forwards three arguments to its Error method in the same order.
		/// TrackEventWithAdapters calls the logger in this same shape, with addon id, version and
		/// text.
		/// </summary>
		[Serializable]
		internal sealed class LogErrorClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
		{
			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public ILoggerAdapterV1 logger;

			internal LogErrorClosure(ILoggerAdapterV1 logger)
			{
				this.logger = logger;
			}

			public override Unit Invoke(string message, int code, string details)
			{
				// No formatting or filtering is done here. Level selection is left to the adapter.
				logger.Error(message, code, details);
				return null;
			}
		}

		/// <summary>
		/// Same shape as LogErrorClosure, but forwards to Warn.
		/// </summary>
		[Serializable]
		internal sealed class LogWarnClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
		{
			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public ILoggerAdapterV1 logger;

			internal LogWarnClosure(ILoggerAdapterV1 logger)
			{
				this.logger = logger;
			}

			public override Unit Invoke(string message, int code, string details)
			{
				logger.Warn(message, code, details);
				return null;
			}
		}

		/// <summary>
		/// Same shape as LogErrorClosure, but forwards to Info.
		/// </summary>
		[Serializable]
		internal sealed class LogInfoClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
		{
			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public ILoggerAdapterV1 logger;

			internal LogInfoClosure(ILoggerAdapterV1 logger)
			{
				this.logger = logger;
			}

			public override Unit Invoke(string message, int code, string details)
			{
				logger.Info(message, code, details);
				return null;
			}
		}

		/// <summary>
		/// Same shape as LogErrorClosure, but forwards to Debug.
		/// </summary>
		[Serializable]
		internal sealed class LogDebugClosure : OptimizedClosures.FSharpFunc<string, int, string, Unit>
		{
			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public ILoggerAdapterV1 logger;

			internal LogDebugClosure(ILoggerAdapterV1 logger)
			{
				this.logger = logger;
			}

			public override Unit Invoke(string message, int code, string details)
			{
				logger.Debug(message, code, details);
				return null;
			}
		}

		/// <summary>
		/// Used by LogMessageClosure to reduce the stored parameters to the logger alone. The
		/// telemetry adapter is ignored on this path.
		/// </summary>
		[Serializable]
		internal sealed class SelectLoggerAdapterClosure : FSharpFunc<LoadParametersV3, ILoggerAdapterV1>
		{
			internal SelectLoggerAdapterClosure()
			{
			}

			public override ILoggerAdapterV1 Invoke(LoadParametersV3 p)
			{
				return p.loggerAdapter;
			}
		}

		/// <summary>
		/// Builds the same GetAdapters message as RequestTelemetryAdaptersClosure. What is taken
		/// from the reply is decided afterwards by SelectLoggerAdapterClosure.
		/// </summary>
		[Serializable]
		internal sealed class RequestLoggerAdapterClosure : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>, global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3>
		{
			internal RequestLoggerAdapterClosure()
			{
			}

			public override global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> rc)
			{
				return global::Addon.Common.UtilitiesV3.LoadParameterMsgsV3.NewGetAdapters(rc);
			}
		}

		/// <summary>
		/// Curried logging entry point taking addon, level and message. Like TrackActionClosure, it
		/// does nothing when ParameterStateV3 returns no parameters.
		/// </summary>
		[Serializable]
		internal sealed class LogMessageClosure<T> : OptimizedClosures.FSharpFunc<T, Utilities.LogLevel, string, Unit>
		{
			internal LogMessageClosure()
			{
			}

			public override Unit Invoke(T addon, Utilities.LogLevel level, string msg)
			{
				// The same request, map and iterate chain as in TrackActionClosure. Here
				// LogToAdapter receives only the logger adapter, and only when parameters exist.
				OptionModule.Iterate(new LogToAdapter<T>(addon, level, msg), OptionModule.Map(new SelectLoggerAdapterClosure(), ParameterStateV3.PostAndReply(new RequestLoggerAdapterClosure(), null)));
				return null;
			}
		}

		/// <summary>
		/// Second stage of the curried start message: it holds the format already applied to the
		/// first string and returns the finished text when given the second.
		/// </summary>
		[Serializable]
		internal sealed class StartMessageRestClosure : FSharpFunc<string, string>
		{
			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<string, string> formatRest;

			internal StartMessageRestClosure(FSharpFunc<string, string> formatRest)
			{
				this.formatRest = formatRest;
			}

			public override string Invoke(string second)
			{
				return formatRest.Invoke(second);
			}
		}

		/// <summary>
		/// Wraps the "%s: %s" format so that OnDownloaded and DownloadFromUri can apply it as two
		/// separate curried calls. Giving it "DownloadStart" and then the url yields
		/// "DownloadStart: " followed by the url.
		/// </summary>
		[Serializable]
		internal sealed class StartMessageClosure : FSharpFunc<string, FSharpFunc<string, string>>
		{
			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<string, FSharpFunc<string, string>> format;

			internal StartMessageClosure(FSharpFunc<string, FSharpFunc<string, string>> format)
			{
				this.format = format;
			}

			public override FSharpFunc<string, string> Invoke(string first)
			{
				// Applying the first string here fixes the text before the colon. The returned
				// closure fills in the text after it.
				FSharpFunc<string, string> formatRest = format.Invoke(first);
				return new StartMessageRestClosure(formatRest);
			}
		}

		/// <summary>
		/// Second stage of the completion message, with the same behaviour as
		/// StartMessageRestClosure.
		/// </summary>
		[Serializable]
		internal sealed class CompleteMessageRestClosure : FSharpFunc<string, string>
		{
			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<string, string> formatRest;

			internal CompleteMessageRestClosure(FSharpFunc<string, string> formatRest)
			{
				this.formatRest = formatRest;
			}

			public override string Invoke(string second)
			{
				return formatRest.Invoke(second);
			}
		}

		/// <summary>
		/// Same two-step wrapper as StartMessageClosure, used for the "DownloadComplete: " line
		/// after a download.
		/// </summary>
		[Serializable]
		internal sealed class CompleteMessageClosure : FSharpFunc<string, FSharpFunc<string, string>>
		{
			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<string, FSharpFunc<string, string>> format;

			internal CompleteMessageClosure(FSharpFunc<string, FSharpFunc<string, string>> format)
			{
				this.format = format;
			}

			public override FSharpFunc<string, string> Invoke(string first)
			{
				FSharpFunc<string, string> formatRest = format.Invoke(first);
				return new CompleteMessageRestClosure(formatRest);
			}
		}

		/// <summary>
		/// Success continuation of the download: it reports completion and passes the downloaded
		/// bytes on unchanged.
		/// </summary>
		[Serializable]
		internal sealed class OnDownloadedClosure<T> : FSharpFunc<byte[], FSharpChoice<byte[], Utilities.ChoiceMessage>>
		{
			/// <summary>
			/// When true, progress goes through telemetryFunction; when false, it becomes an Info
			/// line through logFunction. It never goes to both.
			/// </summary>
			public bool trackAction;

			public T addon;

			public string manifestUrl;

			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;

			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

			internal OnDownloadedClosure(bool trackAction, T addon, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
			{
				this.trackAction = trackAction;
				this.addon = addon;
				this.manifestUrl = manifestUrl;
				this.telemetryFunction = telemetryFunction;
				this.logFunction = logFunction;
			}

			public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(byte[] bytes)
			{
				if (trackAction)
				{
					// Sends DownloadComplete with the manifest url as Some details, so the
					// telemetry call gets the url as its detail text.
					FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<T, Unit>(telemetryFunction, Utilities.AddonActionStrings.DownloadComplete, FSharpOption<string>.Some(manifestUrl), addon);
				}
				else
				{
					FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = logFunction;
					T target = addon;
					Utilities.LogLevel level = Utilities.LogLevel.Info;
					FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, global::System.Tuple<string, string>>("%s: %s"));
					// Builds "DownloadComplete: " followed by the manifest url through
					// CompleteMessageClosure and logs it at Info for this addon.
					FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(log, target, level, FSharpFunc<string, string>.InvokeFast<string>(new CompleteMessageClosure(format), Utilities.AddonActionStrings.DownloadComplete.ToString(), manifestUrl));
				}
				// Return wraps the bytes as a Choice1Of2 success, so a caller's Bind continues
				// with the same array that was downloaded.
				return Utilities.either.Return<byte[], Utilities.ChoiceMessage>(bytes);
			}
		}

		/// <summary>
		/// Second step of the download chain. It reports that the download started, fetches the
		/// bytes for an already parsed Uri, and passes success on to OnDownloadedClosure.
		/// </summary>
		[Serializable]
		internal sealed class DownloadFromUriClosure<T> : FSharpFunc<global::System.Uri, FSharpChoice<byte[], Utilities.ChoiceMessage>>
		{
			public bool trackAction;

			public T addon;

			public AddOn.Interfaces.V1.IDownloaderV1 downloader;

			public string manifestUrl;

			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;

			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

			internal DownloadFromUriClosure(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
			{
				this.trackAction = trackAction;
				this.addon = addon;
				this.downloader = downloader;
				this.manifestUrl = manifestUrl;
				this.telemetryFunction = telemetryFunction;
				this.logFunction = logFunction;
			}

			public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(global::System.Uri uri)
			{
				FSharpx.Choice.EitherBuilder either = Utilities.either;
				// The start report happens before the download is tried, so a started event is
				// recorded even when the download then fails.
				if (trackAction)
				{
					FSharpFunc<Utilities.AddonActionStrings, FSharpOption<string>>.InvokeFast<T, Unit>(telemetryFunction, Utilities.AddonActionStrings.DownloadStart, FSharpOption<string>.Some(manifestUrl), addon);
				}
				else
				{
					FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = logFunction;
					T target = addon;
					Utilities.LogLevel level = Utilities.LogLevel.Info;
					FSharpFunc<string, FSharpFunc<string, string>> format = ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<string, FSharpFunc<string, string>>>(new PrintfFormat<FSharpFunc<string, FSharpFunc<string, string>>, Unit, string, string, global::System.Tuple<string, string>>("%s: %s"));
					FSharpFunc<T, Utilities.LogLevel>.InvokeFast<string, Unit>(log, target, level, FSharpFunc<string, string>.InvokeFast<string>(new StartMessageClosure(format), Utilities.AddonActionStrings.DownloadStart.ToString(), manifestUrl));
				}
				// OptionToChoice gets the failure message (FailureServiceTagCsv with
				// "downloading") and the downloader's result. Bind runs OnDownloadedClosure only
				// on the success case. On failure that message is returned and no completion is
				// reported.
				return either.Bind<byte[], Utilities.ChoiceMessage, byte[]>(Utilities.OptionToChoice<Utilities.ChoiceMessage, byte[]>(Utilities.ChoiceMessage.NewAction(new global::System.Tuple<Utilities.AddonActionStrings, FSharpOption<string>>(Utilities.AddonActionStrings.FailureServiceTagCsv, FSharpOption<string>.Some("downloading"))), downloader.DownloadByteArray(uri)), new OnDownloadedClosure<T>(trackAction, addon, manifestUrl, telemetryFunction, logFunction));
			}
		}

		/// <summary>
		/// First step of the download chain, run with unit. It parses the stored manifest url and,
		/// only if that works, starts DownloadFromUriClosure with the same captured values.
		/// </summary>
		[Serializable]
		internal sealed class DownloadManifestClosure<T> : FSharpFunc<Unit, FSharpChoice<byte[], Utilities.ChoiceMessage>>
		{
			public bool trackAction;

			public T addon;

			public AddOn.Interfaces.V1.IDownloaderV1 downloader;

			public string manifestUrl;

			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;

			[global::System.Diagnostics.DebuggerBrowsableAttribute(global::System.Diagnostics.DebuggerBrowsableState.Never)]
			public FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction;

			internal DownloadManifestClosure(bool trackAction, T addon, AddOn.Interfaces.V1.IDownloaderV1 downloader, string manifestUrl, FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> logFunction)
			{
				this.trackAction = trackAction;
				this.addon = addon;
				this.downloader = downloader;
				this.manifestUrl = manifestUrl;
				this.telemetryFunction = telemetryFunction;
				this.logFunction = logFunction;
			}

			public override FSharpChoice<byte[], Utilities.ChoiceMessage> Invoke(Unit unitArg)
			{
				FSharpx.Choice.EitherBuilder either = Utilities.either;
				global::System.Uri uri;
				FSharpChoice<global::System.Uri, Utilities.ChoiceMessage> parsed;
				// UriKind.Absolute rejects relative text, so a value like "manifest.json" fails
				// here, and so does a null url, since TryCreate returns false for it.
				if (global::System.Uri.TryCreate(manifestUrl, global::System.UriKind.Absolute, out uri))
				{
					parsed = FSharpChoice<global::System.Uri, Utilities.ChoiceMessage>.NewChoice1Of2(uri);
				}
				else
				{
					// A parse failure becomes a Parsing action carrying "Failed to parse url".
					// Nothing is logged, tracked or downloaded for it.
					parsed = FSharpChoice<global::System.Uri, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewAction(new global::System.Tuple<Utilities.AddonActionStrings, FSharpOption<string>>(Utilities.AddonActionStrings.Parsing, FSharpOption<string>.Some("Failed to parse url"))));
				}
				// Bind passes a parsed Uri on to the download step. A Choice2Of2 parse failure is
				// returned as it is, and the download step is never built.
				return either.Bind<global::System.Uri, Utilities.ChoiceMessage, byte[]>(parsed, new DownloadFromUriClosure<T>(trackAction, addon, downloader, manifestUrl, telemetryFunction, logFunction));
			}
		}
	}
}
