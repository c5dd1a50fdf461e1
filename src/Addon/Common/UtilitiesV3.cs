/*
 * Gathers V3 add-on helpers around one shared mailbox, ParameterStateV3, which holds the loaded
 * parameters and answers requests for them. Logging and telemetry helpers ask that mailbox for the
 * current LoadParametersV3, pick adapters out of the reply and do nothing when the reply is empty.
 * Device and property helpers walk trees of DeviceV3 and DevicePropertyV3, and the service tag
 * lookup is built on the tree search. The download, CSV and translation helpers each hand a body
 * object to Utilities.RunEither, so each step returns a Choice and the first message ends the run.
 * LoadParameterMsgsV3 is the two-case message type (Load and GetAdapters) with its own structural
 * equality and hashing.
 */
namespace Addon.Common {
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Reflection;
    using System.Net;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    using IReaverAdapter.V3;
    using Addon.Interfaces.V3;
    using AddOn.Interfaces.V1;
    using FSharp.Data.Runtime.BaseTypes;
    using FSharp.Data;
    using System.Security.Cryptography;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Collections;

    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class UtilitiesV3 {
        /// <summary>
        /// Shared mailbox behind every helper here that reads parameters; callers block on
        /// PostAndReply, so the mailbox must be running and able to reply or those helpers wait.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpMailboxProcessor<LoadParameterMsgsV3> ParameterStateV3 {
            get {           
                return parameterStateV3;
            }
        }

        /// <summary>
        /// Builds the async loop for the mailbox over the current parameter option; because it goes
        /// through Delay, the body object does not run until the async is started, and each start
        /// gets a fresh run with the given inbox and parameters.
        /// </summary>
        internal static FSharpAsync<TResult> ParameterLoopV3<TResult>(FSharpMailboxProcessor<LoadParameterMsgsV3> inbox, FSharpOption<LoadParametersV3> parameters) {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<TResult>(new ParameterLoopBody<TResult>(inbox, parameters));
        }
        /// <summary>
        /// Asks the mailbox for the parameters, maps them through im to a telemetry and logger
        /// adapter pair, and tracks the event only when that option is Some. PostAndReply gets no
        /// explicit timeout, so the mailbox's default applies. With no parameters loaded, nothing
        /// is tracked and no error is raised.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static void TelemetryAddonActionV3<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, T addon) {
            OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new TrackEventWithAdapters<T>(action, details, addon), OptionModule.Map<LoadParametersV3, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new im(), ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetTelemetryAdaptersMessage(), null)));
        }
        /// <summary>
        /// Same request and reply pattern as TelemetryAddonActionV3, but SelectLoggerAdapter picks
        /// a single logger and LogToAdapter writes the level and message for the given add-on; an
        /// empty reply means the message is dropped without error.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1 })]
        public static void LogAddonV3<T>(T addon, Utilities.LogLevel level, string msg) {
            OptionModule.Iterate<ILoggerAdapterV1>(new LogToAdapter<T>(addon, level, msg), OptionModule.Map<LoadParametersV3, ILoggerAdapterV1>(new SelectLoggerAdapter(), ParameterStateV3.PostAndReply<FSharpOption<LoadParametersV3>>(new GetLoggerAdaptersMessage(), null)));
        }
        /// <summary>
        /// Returns the given device at the head of the list, followed in order by whatever
        /// UtilitiesV4.cr yields for each direct child, concatenated by Collect; a device with no
        /// children gives a one-element list.
        /// </summary>
        public static FSharpList<DeviceV3> FlattenDeviceTreeV3(DeviceV3 device) {
            return FSharpList<DeviceV3>.Cons(device, SeqModule.ToList<DeviceV3>(SeqModule.Collect<DeviceV3, FSharpList<DeviceV3>, DeviceV3>(new UtilitiesV4.cr(), device.children)));
        }
        /// <summary>
        /// Same shape as FlattenDeviceTreeV3 for properties: the property comes first, then the
        /// results of UtilitiesV4.cs over its nested properties, in order.
        /// </summary>
        public static FSharpList<DevicePropertyV3> FlattenPropertyTreeV3(DevicePropertyV3 property) {
            return FSharpList<DevicePropertyV3>.Cons(property, SeqModule.ToList<DevicePropertyV3>(SeqModule.Collect<DevicePropertyV3, FSharpList<DevicePropertyV3>, DevicePropertyV3>(new UtilitiesV4.cs(), property.properties)));
        }
        /// <summary>
        /// Looks for the first property matching key among this device's properties and returns
        /// that property's first value. If none matches here, the search moves to the children. A
        /// device with no properties and no children yields None.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static FSharpOption<DevicePropertyValueV3> FindDeviceTreePropV3(string key, DeviceV3 device) {
            // Searches the sequence produced by collecting UtilitiesV4.cs over the device's own
            // properties; TryFind stops at the first match, so if several properties share a key,
            // the earliest in that order wins.
            FSharpOption<DevicePropertyV3> prop = SeqModule.TryFind<DevicePropertyV3>(new PropertyKeyMatches(key), SeqModule.Collect<DevicePropertyV3, FSharpList<DevicePropertyV3>, DevicePropertyV3>(new UtilitiesV4.cs(), device.properties));
            // Only a miss on this device sends the search to the children: the fold starts from
            // None and FindInChildDevices is applied to each child in turn with the running
            // result.
            if (prop == null) {
                return SeqModule.Fold<DeviceV3, FSharpOption<DevicePropertyValueV3>>(new FindInChildDevices(key), null, device.children);
            }
            // A matching property ends the search even when it has no values; TryHead then returns
            // None and the children are not searched.
            DevicePropertyV3 found = prop.Value;
            return SeqModule.TryHead<DevicePropertyValueV3>(found.values);
        }
        /// <summary>
        /// A None root gives None without searching. Otherwise FindServiceTagProperty looks up the
        /// property value, and PropertyValueToString converts it only when a value was found.
        /// </summary>
        public static FSharpOption<string> GetServiceTagV3(FSharpOption<DeviceV3> root) {
            return OptionModule.Map<DevicePropertyValueV3, string>(new PropertyValueToString(), OptionModule.Bind<DeviceV3, DevicePropertyValueV3>(new FindServiceTagProperty(), root));
        }
        /// <summary>
        /// Wraps the reaver in ReaverDestinationPath and leaves building the path and any failure
        /// message to the shared Utilities helper.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV3(IReaverAdapterV3 reaver, string suffix) {
            return Utilities.BuildLocalDestinationPathHelper(new ReaverDestinationPath(reaver), suffix);
        }
        /// <summary>
        /// Curried check on the app state store; Choice1Of2 unit means the download may go ahead,
        /// and Choice2Of2 carries the message that blocks it.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>> DownloadAllowedV3 {
            get {           
                return downloadAllowedV3;
            }
        }

        /// <summary>
        /// Function that reads proxy settings from the app state store into
        /// Utilities.ProxySettings.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<IAppStateDataStoreAdapterV1, Utilities.ProxySettings> GetProxySettingsV3 {
            get {           
                return getProxySettingsV3;
            }
        }

        /// <summary>
        /// Function from the app state store to an optional WebProxy; None means no proxy object is
        /// produced.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> CreateWebProxyV3 {
            get {           
                return createWebProxyV3;
            }
        }

        /// <summary>
        /// Curried as string first, then app state store, so a caller can fix the string and reuse
        /// the function across stores; it returns a string on success or a ChoiceMessage.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> ETagRequestV3 {
            get {           
                return eTagRequestV3;
            }
        }

        /// <summary>
        /// Builds curried telemetry and logging closures and passes them, along with all arguments,
        /// to CheckDownloadAllowed. RunEither then runs the steps and stops at the first
        /// ChoiceMessage.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1, 1, 1 })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeV3<T>(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction) {
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetry = new TrackTelemetry<T>();
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogWithAdapter<T>();
            // Any exception from the body is turned into an Except message instead of escaping, so
            // callers only need to handle the Choice result.
            try {
                return Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new CheckDownloadAllowed<T>(addon, downloadUrl, basePath, filepath, etagKey, appstate, trackAction, telemetry, log));
            } catch (Exception e) {
                return FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(e, "failure_download_with_resume")));
            }
        }
        /// <summary>
        /// Passes the downloader, app state and manifest URL to DownloadAllowedCheck with fresh
        /// telemetry and log closures and returns the file bytes on success. There is no try/catch
        /// here, so anything RunEither lets through reaches the caller.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
        public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileV3<T>(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl) {
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetry = new TrackActionClosure<T>();
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogMessageClosure<T>();
            return Utilities.RunEither<byte[], Utilities.ChoiceMessage>(Utilities.either, new DownloadAllowedCheck<T>(trackAction, addon, downloader, appstate, manifestUrl, telemetry, log));
        }
        /// <summary>
        /// Checks whether serviceTag appears in the CSV at csvUrl, using etagKey and targetedKey
        /// for state kept in the app state store; success is unit and any failure is a
        /// ChoiceMessage.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1, 1, 1, 1 })]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> ServiceTagInCSVV3<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, bool trackAction) {
            // trackAction is captured in the download closure here instead of being passed to the
            // body, so the body receives a four-argument curried downloader.
            FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> downloadCsv = new DownloadCsvFile<T>(trackAction);
            return Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new ServiceTagInCsvBody<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, downloadCsv));
        }
        /// <summary>
        /// Passes the name, language, fallback language and assembly to DefaultTranslationBody and
        /// returns the translated string or the message that stopped it.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
        public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationV3<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly) {
            return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new DefaultTranslationBody<T>(addon, name, language, defaultLanguage, notificationAssembly));
        }
        /// <summary>
        /// Same contract as GetDefaultTranslationV3, but reads from parsed JSON documents and also
        /// gets a log closure, so lookup problems can be logged through the add-on's logger.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1, 1, 1, 1 })]
        public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationFromJsonV3<T>(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations) {
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> log = new LogWithAdapter<T>();
            return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new DefaultTranslationFromJsonBody<T>(addon, name, language, defaultLanguage, jsonTranslations, log));
        }
        [Serializable]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract partial class LoadParameterMsgsV3 : IEquatable<UtilitiesV3.LoadParameterMsgsV3>, IStructuralEquatable {
            /// <summary>
            /// Internal so that only Load and GetAdapters, both declared here, can derive from it;
            /// code in other assemblies must use NewLoad and NewGetAdapters.
            /// </summary>
            [DebuggerNonUserCode]
            internal LoadParameterMsgsV3() { }

            /// <summary>
            /// Creates the message that carries a LoadParametersV3 value into the mailbox.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static UtilitiesV3.LoadParameterMsgsV3 NewLoad(LoadParametersV3 item) {
                return new UtilitiesV3.LoadParameterMsgsV3.Load(item);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [DebuggerNonUserCode]
            public bool IsLoad {
                [DebuggerNonUserCode]
                get {
                    return this is UtilitiesV3.LoadParameterMsgsV3.Load;
                }
            }

            /// <summary>
            /// Creates a request message; the reply channel it carries is how the mailbox sends the
            /// current parameter option back to the caller waiting in PostAndReply.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static UtilitiesV3.LoadParameterMsgsV3 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> item) {
                return new UtilitiesV3.LoadParameterMsgsV3.GetAdapters(item);
            }

            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [DebuggerNonUserCode]
            public bool IsGetAdapters {
                [DebuggerNonUserCode]
                get {
                    return this is UtilitiesV3.LoadParameterMsgsV3.GetAdapters;
                }
            }

            /// <summary>
            /// Case number used by equality and hashing: Load is 0 and GetAdapters is 1. Only those
            /// two cases exist, so any instance that is not GetAdapters is Load.
            /// </summary>
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            [DebuggerNonUserCode]
            public int Tag {
                [DebuggerNonUserCode]
                get {
                    return this is UtilitiesV3.LoadParameterMsgsV3.GetAdapters ? 1 : 0;
                }
            }

            [SpecialName]
            [DebuggerNonUserCode]
            internal object __DebugDisplay() {
                // Debugger text uses the %+0.8A format, and ToString below uses plain %+A.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<UtilitiesV3.LoadParameterMsgsV3, string>>(new PrintfFormat<FSharpFunc<UtilitiesV3.LoadParameterMsgsV3, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }

            public override string ToString() {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<UtilitiesV3.LoadParameterMsgsV3, string>>(new PrintfFormat<FSharpFunc<UtilitiesV3.LoadParameterMsgsV3, string>, Unit, string, string, UtilitiesV3.LoadParameterMsgsV3>("%+A")).Invoke(this);
            }

            /// <summary>
            /// Combines the case tag with the hash of the case's item through the comparer. For
            /// Load the tag is 0, so the shift term is (0&lt;&lt;6)+(0&gt;&gt;2)=0 and the result
            /// is the constant plus the item hash. For GetAdapters the tag is 1, so the term is
            /// (1&lt;&lt;6)+(1&gt;&gt;2)=64+0=64.
            /// </summary>
            public int GetHashCode(IEqualityComparer comp) {
                if (this != null) {
                    int hash = 0;
                    if (this is UtilitiesV3.LoadParameterMsgsV3.Load) {
                        UtilitiesV3.LoadParameterMsgsV3.Load load = (UtilitiesV3.LoadParameterMsgsV3.Load)(object)this;
                        hash = 0;
                        return -1640531527 + (load.item.GetHashCode(comp) + ((hash << 6) + (hash >> 2)));
                    }
                    UtilitiesV3.LoadParameterMsgsV3.GetAdapters getAdapters = (UtilitiesV3.LoadParameterMsgsV3.GetAdapters)(object)this;
                    hash = 1;
                    return -1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>>(comp, getAdapters.item) + ((hash << 6) + (hash >> 2)));
                } else {
                    return 0;
                }
            }

            /// <summary>
            /// Hashes through the generic equality comparer, so it stays consistent with the Equals
            /// overloads below.
            /// </summary>
            public sealed override int GetHashCode() {
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }

            /// <summary>
            /// Equal only when both values are the same case and their items are equal under comp;
            /// a non-message object or a different case gives false.
            /// </summary>
            public bool Equals(object obj, IEqualityComparer comp) {
                if (this != null) {
                    UtilitiesV3.LoadParameterMsgsV3 vLoadParameterMsgsV3 = obj as UtilitiesV3.LoadParameterMsgsV3;
                    if (vLoadParameterMsgsV3 != null) {
                        // Comparing the GetAdapters flag on both sides works as a tag check
                        // because there are only two cases; after it passes, the casts below
                        // cannot fail.
                        if ((this is UtilitiesV3.LoadParameterMsgsV3.GetAdapters ? 1 : 0) == (vLoadParameterMsgsV3 is UtilitiesV3.LoadParameterMsgsV3.GetAdapters ? 1 : 0)) {
                            if (this is UtilitiesV3.LoadParameterMsgsV3.Load) {
                                return ((UtilitiesV3.LoadParameterMsgsV3.Load)(object)this).item.Equals((object)((UtilitiesV3.LoadParameterMsgsV3.Load)(object)vLoadParameterMsgsV3).item, comp);
                            }
                            UtilitiesV3.LoadParameterMsgsV3.GetAdapters getAdapters = (UtilitiesV3.LoadParameterMsgsV3.GetAdapters)(object)this;
                            UtilitiesV3.LoadParameterMsgsV3.GetAdapters other = (UtilitiesV3.LoadParameterMsgsV3.GetAdapters)(object)vLoadParameterMsgsV3;
                            return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>>(comp, getAdapters.item, other.item);
                        } else {
                            return false;
                        }
                    } else {
                        return false;
                    }
                } else {
                    // Unreachable for an ordinary instance call, since this is never null there;
                    // it keeps the null-equals-null rule.
                    return obj == null;
                }
            }

            /// <summary>
            /// Typed equality: tags must match first, then Load compares its parameters and
            /// GetAdapters compares its reply channels.
            /// </summary>
            public bool Equals(UtilitiesV3.LoadParameterMsgsV3 obj) {
                if (this != null) {
                    if (obj != null) {
                        if ((this is UtilitiesV3.LoadParameterMsgsV3.GetAdapters ? 1 : 0) == (obj is UtilitiesV3.LoadParameterMsgsV3.GetAdapters ? 1 : 0)) {
                            if (this is UtilitiesV3.LoadParameterMsgsV3.Load) {
                                return ((UtilitiesV3.LoadParameterMsgsV3.Load)(object)this).item.Equals(((UtilitiesV3.LoadParameterMsgsV3.Load)(object)obj).item);
                            }
                            UtilitiesV3.LoadParameterMsgsV3.GetAdapters getAdapters = (UtilitiesV3.LoadParameterMsgsV3.GetAdapters)(object)this;
                            UtilitiesV3.LoadParameterMsgsV3.GetAdapters other = (UtilitiesV3.LoadParameterMsgsV3.GetAdapters)(object)obj;
                            // Uses ER equality without a comparer, unlike the comparer overload
                            // above.
                            return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>>>(getAdapters.item, other.item);
                        } else {
                            return false;
                        }
                    } else {
                        return false;
                    }
                } else {
                    return obj == null;
                }
            }

            /// <summary>
            /// Anything that is not a LoadParameterMsgsV3, including null, gives false; everything
            /// else goes to the typed overload.
            /// </summary>
            public sealed override bool Equals(object obj) {
                UtilitiesV3.LoadParameterMsgsV3 vLoadParameterMsgsV3 = obj as UtilitiesV3.LoadParameterMsgsV3;
                if (vLoadParameterMsgsV3 != null) {
                    return this.Equals(vLoadParameterMsgsV3);
                } else {
                    return false;
                }
            }

            /// <summary>
            /// Case 0: carries the parameters to load.
            /// </summary>
            [Serializable]
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class Load : UtilitiesV3.LoadParameterMsgsV3 {
                /// <summary>
                /// Set once in the constructor and never reassigned; Item exposes it for reading.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly LoadParametersV3 item;

                [DebuggerNonUserCode]
                internal Load(LoadParametersV3 item) {
                    this.item = item;
                }

                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                [DebuggerNonUserCode]
                public LoadParametersV3 Item {
                    [DebuggerNonUserCode]
                    get {
                        return this.item;
                    }
                }
            }

            [Serializable]
            [SpecialName]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            public partial class GetAdapters : UtilitiesV3.LoadParameterMsgsV3 {
                /// <summary>
                /// Reply channel for this request; each GetAdapters holds one and is answered
                /// through it.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> item;

                [DebuggerNonUserCode]
                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV3>> item) {
                    this.item = item;
                }
            }
        }
    }
}
