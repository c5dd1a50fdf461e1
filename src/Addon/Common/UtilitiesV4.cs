/*
 * Keeps a shared mailbox that holds optional load parameters, and provides function values and
 * wrapper methods for add-on work. The function values map a device or property to a list of its
 * own kind, look up a property value by string, read proxy settings, and run download-permission
 * and ETag checks. Logging and telemetry make a blocking request to the mailbox for the current
 * parameters and do nothing when it replies with None. The download, CSV and translation wrappers
 * pass their arguments to a body object and run it through Utilities.RunEither with
 * Utilities.either, which returns a choice of result or ChoiceMessage. LoadParameterMsgsV4 is the
 * message type the mailbox accepts: Load carries parameters and GetAdapters carries a reply
 * channel.
 */
namespace Addon.Common {
    using Addon.Interfaces.V4;
    using System;
    using System.Collections;
    using System.Diagnostics;
    using System.Net;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using Microsoft.FSharp.Control;
    using Microsoft.FSharp.Core;
    using Microsoft.FSharp.Collections;
    using AddOn.Interfaces.V1;
    
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class UtilitiesV4 {
        
        /// <summary>
        /// The mailbox starts as soon as the class is initialized, so it is running before any
        /// caller posts to it. The null second argument is the F# None for the cancellation token.
        /// Telemetry and logging in this class reach their adapters through this one shared
        /// instance.
        /// </summary>
        internal static readonly FSharpMailboxProcessor<LoadParameterMsgsV4> parameterStateV4 = FSharpMailboxProcessor<LoadParameterMsgsV4>.Start(new cb(), null);
        /// <summary>
        /// These static function values are each created once, at class initialization. The
        /// matching read-only properties below return them unchanged, so every caller shares the
        /// same instances.
        /// </summary>
        internal static readonly FSharpFunc<IReaverAdapter.V3.DeviceV3, FSharpList<IReaverAdapter.V3.DeviceV3>> flattenDeviceTreeV4 = new cr();
        internal static readonly FSharpFunc<IReaverAdapter.V3.DevicePropertyV3, FSharpList<IReaverAdapter.V3.DevicePropertyV3>> flattenPropertyTreeV4 = new cs();
        /// <summary>
        /// This value is curried: apply the string first, then the device. Partial application with
        /// only the string gives a reusable lookup over many devices.
        /// </summary>
        internal static readonly FSharpFunc<string, FSharpFunc<IReaverAdapter.V3.DeviceV3, FSharpOption<IReaverAdapter.V3.DevicePropertyValueV3>>> findDeviceTreePropV4 = new ct();
        internal static readonly FSharpFunc<FSharpOption<IReaverAdapter.V3.DeviceV3>, FSharpOption<string>> getServiceTagV4 = new cu();
        /// <summary>
        /// The result is Choice1Of2 unit or Choice2Of2 ChoiceMessage. That shape lets it be chained
        /// directly in a RunEither body.
        /// </summary>
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>> downloadAllowedV4 = new cw();
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, Utilities.ProxySettings> getProxySettingsV4 = new cx();
        internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> createWebProxyV4 = new cy();
        /// <summary>
        /// This value is curried with the string first and the app state second. Applying a key
        /// alone yields a function of the app state.
        /// </summary>
        internal static readonly FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> eTagRequestV4 = new cz();
        
        /// <summary>
        /// This is the public handle on the shared mailbox. Other code posts LoadParameterMsgsV4
        /// messages to it, and the logging helpers here call PostAndReply on it to read the
        /// optional LoadParametersV4.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpMailboxProcessor<LoadParameterMsgsV4> ParameterStateV4 {
            get {
                return parameterStateV4;
            }
        }
        
        /// <summary>
        /// Delay wraps the work, so nothing runs until the returned async is started. The inbox and
        /// the current parameters are captured for that run. T is only the async's result type and
        /// is fixed by the caller.
        /// </summary>
        internal static FSharpAsync<T> ParameterLoopV4<T>(FSharpMailboxProcessor<LoadParameterMsgsV4> inbox, FSharpOption<LoadParametersV4> parameters) {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<T>(new cd<T>(inbox, parameters));
        }
        
        /// <summary>
        /// Each parameter forms its own curried group for F# callers, so action, details and addon
        /// can be applied one at a time.
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1,
                1,
                1})]
        public static void TelemetryAddonActionV4<T>(Utilities.AddonActionStrings action, FSharpOption<string> details, T addon) {
            // PostAndReply blocks the caller until the mailbox answers, with no timeout because
            // the last argument is null. The optional reply is mapped to a telemetry and logger
            // adapter pair. Option.Iterate runs the action only on Some, so a None reply sends
            // nothing and raises no error.
            OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new eq<T>(action, details, addon), OptionModule.Map<LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new ch(), ParameterStateV4.PostAndReply<FSharpOption<LoadParametersV4>>(new ci(), null)));
        }
        
        [CompilationArgumentCounts(new int[] {
                1,
                1,
                1})]
        public static void LogAddonV4<T>(T addon, Utilities.LogLevel level, string msg) {
            // This is the same blocking read as TelemetryAddonActionV4, but it keeps only the
            // logger adapter, and a None reply discards the message. Do not call it from inside
            // the mailbox's own message handling: the reply could only come after that handling
            // ends, so the call would wait forever.
            OptionModule.Iterate<ILoggerAdapterV1>(new ey<T>(addon, level, msg),OptionModule.Map<LoadParametersV4, ILoggerAdapterV1>(new cp(), ParameterStateV4.PostAndReply<FSharpOption<LoadParametersV4>>(new cq(), null)));
        }
        
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<IReaverAdapter.V3.DeviceV3, FSharpList<IReaverAdapter.V3.DeviceV3>> FlattenDeviceTreeV4 {
            get {
                return flattenDeviceTreeV4;
            }
        }
        
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<IReaverAdapter.V3.DevicePropertyV3, FSharpList<IReaverAdapter.V3.DevicePropertyV3>> FlattenPropertyTreeV4 {
            get {
                return flattenPropertyTreeV4;
            }
        }
        
        /// <summary>
        /// Some holds the property value that was found. None means the function produced no value
        /// for that string and device.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<string, FSharpFunc<IReaverAdapter.V3.DeviceV3, FSharpOption<IReaverAdapter.V3.DevicePropertyValueV3>>> FindDeviceTreePropV4 {
            get {
                return findDeviceTreePropV4;
            }
        }
        
        /// <summary>
        /// The device is taken as an option, so a lookup result can be passed straight in without
        /// unwrapping it first.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<FSharpOption<IReaverAdapter.V3.DeviceV3>, FSharpOption<string>> GetServiceTagV4 {
            get {
                return getServiceTagV4;
            }
        }
        
        /// <summary>
        /// The two counts make reaver and suffix separate curried arguments for F# callers.
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1,
                1})]
        public static FSharpChoice<string, Utilities.ChoiceMessage> BuildLocalDestinationPathV1(IReaverAdapter.V4.IReaverAdapterV4 reaver, string suffix) {
            // The reaver is wrapped in a function object and passed, with the suffix, to the
            // shared helper in Utilities. The result is a string as Choice1Of2 or a ChoiceMessage
            // as Choice2Of2.
            return Utilities.BuildLocalDestinationPathHelper(new cv(reaver), suffix);
        }
        
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, Utilities.ChoiceMessage>> DownloadAllowedV4 {
            get {
                return downloadAllowedV4;
            }
        }
        
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<IAppStateDataStoreAdapterV1, Utilities.ProxySettings> GetProxySettingsV4 {
            get {
                return getProxySettingsV4;
            }
        }
        
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> CreateWebProxyV4 {
            get {
                return createWebProxyV4;
            }
        }
        
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, Utilities.ChoiceMessage>>> ETagRequestV4 {
            get {
                return eTagRequestV4;
            }
        }
        
        /// <summary>
        /// Each of the seven parameters is its own curried group for F# callers.
        /// </summary>
        [CompilationArgumentCounts(new int[] {
                1,
                1,
                1,
                1,
                1,
                1,
                1})]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> DownloadWithResumeV3<T>(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction) {
            // Both function values are built on each call and handed to the body with the other
            // arguments. The same fb<T> logger type is also built by the manifest and JSON
            // translation wrappers.
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> trackActionFn = new df<T>();
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> loggerFn = new fb<T>();
            FSharpChoice<Unit, Utilities.ChoiceMessage> result;
            // Any Exception that escapes RunEither is caught below, so this method reports
            // failures only through its return value.
            try {
                result = Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new en<T>(addon, downloadUrl, basePath, filepath, etagKey, appstate, trackAction, trackActionFn, loggerFn));
            }
            catch (Exception exn) {
                // The caught exception is packed into ChoiceMessage.Except together with the fixed
                // text failure_download_with_resume. For example, an exception thrown mid-transfer
                // ends as Choice2Of2(Except(exn, "failure_download_with_resume")).
                result = FSharpChoice<Unit, Utilities.ChoiceMessage>.NewChoice2Of2(Utilities.ChoiceMessage.NewExcept(new Tuple<Exception, string>(exn, "failure_download_with_resume")));
            }
            return result;
        }
        
        [CompilationArgumentCounts(new int[] {
                1,
                1,
                1,
                1,
                1})]
        public static FSharpChoice<byte[], Utilities.ChoiceMessage> DownloadManifestFileV4<T>(bool trackAction, T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string manifestUrl) {
            // Tracking here uses et<T>, not the df<T> that DownloadWithResumeV3 builds.
            FSharpFunc<Utilities.AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> trackActionFn = new et<T>();
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> loggerFn = new fb<T>();
            // This reuses the UtilitiesV3 DownloadAllowedCheck body and passes it the tracking and
            // logging functions built above. There is no try/catch in this method, so an exception
            // that RunEither lets through reaches the caller, unlike in DownloadWithResumeV3.
            return Utilities.RunEither<byte[], Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV3.DownloadAllowedCheck<T>(trackAction, addon, downloader, appstate, manifestUrl, trackActionFn, loggerFn));
        }
        
        [CompilationArgumentCounts(new int[] {
                1,
                1,
                1,
                1,
                1,
                1,
                1,
                1})]
        public static FSharpChoice<Unit, Utilities.ChoiceMessage> ServiceTagInCSVV4<T>(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, bool trackAction) {
            // trackAction is bound into the CSV downloader up front. That leaves a curried
            // function of addon, downloader, app state and URL that returns bytes or a
            // ChoiceMessage.
            FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], Utilities.ChoiceMessage>>>>> downloadCsv = new UtilitiesV3.DownloadCsvFile<T>(trackAction);
            // This method never reads serviceTag, etagKey or targetedKey itself; they are only
            // forwarded to the body.
            return Utilities.RunEither<Unit, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV3.ServiceTagInCsvBody<T>(addon, downloader, appstate, csvUrl, serviceTag, etagKey, targetedKey, downloadCsv));
        }
        
        [CompilationArgumentCounts(new int[] {
                1,
                1,
                1,
                1,
                1})]
        public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationV4<T>(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly) {
            // The body gets the assembly and both language codes. No logger function is passed
            // here, unlike the JSON variant below.
            return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV3.DefaultTranslationBody<T>(addon, name, language, defaultLanguage, notificationAssembly));
        }
        
        [CompilationArgumentCounts(new int[] {
                1,
                1,
                1,
                1,
                1})]
        public static FSharpChoice<string, Utilities.ChoiceMessage> GetDefaultTranslationFromJsonV4<T>(T addon, string name, string language, string defaultLanguage, FSharp.Data.Runtime.BaseTypes.IJsonDocument[] jsonTranslations) {
            FSharpFunc<T, FSharpFunc<Utilities.LogLevel, FSharpFunc<string, Unit>>> loggerFn = new fb<T>();
            // Translations come from already parsed FSharp.Data JSON documents rather than from an
            // assembly, and the fb<T> logger is passed into the body.
            return Utilities.RunEither<string, Utilities.ChoiceMessage>(Utilities.either, new UtilitiesV3.DefaultTranslationFromJsonBody<T>(addon, name, language, defaultLanguage, jsonTranslations, loggerFn));
        }
        
        [Serializable()]
        [StructLayout(LayoutKind.Auto, CharSet = CharSet.Auto)]
        [DebuggerDisplay("{__DebugDisplay(),nq}")]
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class LoadParameterMsgsV4 : IEquatable<LoadParameterMsgsV4>, IStructuralEquatable {
            
            [DebuggerNonUserCode()]
            internal LoadParameterMsgsV4() {
            }
            
            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static LoadParameterMsgsV4 NewLoad(LoadParametersV4 item) {
                return new LoadParameterMsgsV4.Load(item);
            }
            
            [DebuggerNonUserCode()]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsLoad {
                [DebuggerNonUserCode()]
                get {
                    return this is LoadParameterMsgsV4.Load;
                }
            }
            
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static LoadParameterMsgsV4 NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> item) {
                return new LoadParameterMsgsV4.GetAdapters(item);
            }
            
            [DebuggerNonUserCode()]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public bool IsGetAdapters {
                [DebuggerNonUserCode()]
                get {
                    return this is LoadParameterMsgsV4.GetAdapters;
                }
            }
            
            [DebuggerNonUserCode()]
            [DebuggerBrowsable(DebuggerBrowsableState.Never)]
            public int Tag {
                [DebuggerNonUserCode()]
                get {
                    int tag;
                    // Only GetAdapters is tested for. Every other instance counts as Load and gets
                    // tag 0, matching the case numbers on NewLoad and NewGetAdapters.
                    if (this is LoadParameterMsgsV4.GetAdapters) {
                        tag = 1;
                    }
                    else {
                        tag = 0;
                    }
                    return tag;
                }
            }
            
            [SpecialName()]
            [DebuggerNonUserCode()]
            internal object __DebugDisplay() {
                // The DebuggerDisplay attribute calls this method. It formats with %+0.8A, while
                // ToString uses %+A.
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV4, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV4, string>, Unit, string, string, string>("%+0.8A")).Invoke(this);
            }
            
            public override string ToString() {
                return ExtraTopLevelOperators.PrintFormatToString<FSharpFunc<LoadParameterMsgsV4, string>>(new PrintfFormat<FSharpFunc<LoadParameterMsgsV4, string>, Unit, string, string, LoadParameterMsgsV4>("%+A")).Invoke(this);
            }
            
            public virtual int GetHashCode(IEqualityComparer comp) {
                if (this != null) {
                    // Each case mixes its tag into the item's hash. For Load the tag is 0, so
                    // (0<<6)+(0>>2) adds 0 and the result is -1640531527 plus the item hash. The
                    // sum wraps on overflow, since the code is unchecked.
                    if (this is LoadParameterMsgsV4.Load) {
                        LoadParameterMsgsV4.Load load = ((LoadParameterMsgsV4.Load)this);
                        int hash = 0;
                        return (-1640531527 + (load.item.GetHashCode(comp) + ((hash << 6) + (hash >> 2))));
                    }
                    else {
                        LoadParameterMsgsV4.GetAdapters getAdapters = ((LoadParameterMsgsV4.GetAdapters)this);
                        // For GetAdapters the tag is 1, so (1<<6)+(1>>2) = 64+0 adds 64. Load and
                        // GetAdapters values with equal item hashes therefore still hash
                        // differently.
                        int hash = 1;
                        // The reply channel has no comparer-aware hash of its own, so F#'s generic
                        // hashing is applied to it through comp.
                        return (-1640531527 + (LanguagePrimitives.HashCompare.GenericHashWithComparerIntrinsic(comp, getAdapters.item) + ((hash << 6) + (hash >> 2))));
                    }
                }
                else {
                    return 0;
                }
            }
            
            public sealed override int GetHashCode() {
                // This passes F#'s GenericEqualityComparer, so the parameterless overload agrees
                // with the comparer-based one for default comparison.
                return this.GetHashCode(LanguagePrimitives.GenericEqualityComparer);
            }
            
            public virtual bool Equals(object obj, IEqualityComparer comp) {
                if (this != null) {
                    LoadParameterMsgsV4 that = obj as UtilitiesV4.LoadParameterMsgsV4;
                    if (that != null) {
                        int tagThis;
                        if (this is LoadParameterMsgsV4.GetAdapters) {
                            tagThis = 1;
                        }
                        else {
                            tagThis = 0;
                        }
                        int tagThat;
                        if (that is LoadParameterMsgsV4.GetAdapters) {
                            tagThat = 1;
                        }
                        else {
                            tagThat = 0;
                        }
                        // Values of different cases are never equal. The tags are compared before
                        // any cast, so the casts inside this branch always match the runtime type.
                        if (tagThis == tagThat) {
                            if (this is LoadParameterMsgsV4.Load) {
                                LoadParameterMsgsV4.Load thisLoad = ((LoadParameterMsgsV4.Load)this);
                                LoadParameterMsgsV4.Load thatLoad = ((LoadParameterMsgsV4.Load)that);
                                LoadParametersV4 item = thisLoad.item;
                                LoadParametersV4 item2 = thatLoad.item;
                                // Load items are compared with the supplied comparer, which
                                // carries custom equality down into LoadParametersV4.
                                return item.Equals(item2, comp);
                            }
                            else {
                                LoadParameterMsgsV4.GetAdapters thisGetAdapters = ((LoadParameterMsgsV4.GetAdapters)this);
                                LoadParameterMsgsV4.GetAdapters thatGetAdapters = ((LoadParameterMsgsV4.GetAdapters)that);
                                // Reply channels are compared through F#'s generic equality, using
                                // the supplied comparer.
                                return LanguagePrimitives.HashCompare.GenericEqualityWithComparerIntrinsic(comp, thisGetAdapters.item, thatGetAdapters.item);
                            }
                        }
                        else {
                            return false;
                        }
                    }
                    else {
                        return false;
                    }
                }
                else {
                    return !(obj != null);
                }
            }
            
            /// <summary>
            /// This IEquatable version takes no comparer. For Load it relies on LoadParametersV4's
            /// own Equals, and for GetAdapters it uses F#'s ER-mode generic equality.
            /// </summary>
            public virtual bool Equals(LoadParameterMsgsV4 obj) {
                if (this != null) {
                    if (obj != null) {
                        int tagThis;
                        if (this is LoadParameterMsgsV4.GetAdapters) {
                            tagThis = 1;
                        }
                        else {
                            tagThis = 0;
                        }
                        int tagThat;
                        if (obj is LoadParameterMsgsV4.GetAdapters) {
                            tagThat = 1;
                        }
                        else {
                            tagThat = 0;
                        }
                        if (tagThis == tagThat) {
                            if (this is LoadParameterMsgsV4.Load) {
                                LoadParameterMsgsV4.Load thisLoad = ((LoadParameterMsgsV4.Load)this);
                                LoadParameterMsgsV4.Load thatLoad = ((LoadParameterMsgsV4.Load)obj);
                                return thisLoad.item.Equals(thatLoad.item);
                            }
                            else {
                                LoadParameterMsgsV4.GetAdapters thisGetAdapters = ((LoadParameterMsgsV4.GetAdapters)this);
                                LoadParameterMsgsV4.GetAdapters thatGetAdapters = ((LoadParameterMsgsV4.GetAdapters)obj);
                                return LanguagePrimitives.HashCompare.GenericEqualityERIntrinsic(thisGetAdapters.item, thatGetAdapters.item);
                            }
                        }
                        else {
                            return false;
                        }
                    }
                    else {
                        return false;
                    }
                }
                else {
                    return !(obj != null);
                }
            }
            
            public sealed override bool Equals(object obj) {
                // Any argument that is not a LoadParameterMsgsV4, null included, is unequal
                // without reaching the typed Equals.
                LoadParameterMsgsV4 that = obj as UtilitiesV4.LoadParameterMsgsV4;
                if (that != null) {
                    return this.Equals(that);
                }
                else {
                    return false;
                }
            }
            
            [Serializable()]
            [SpecialName()]
            [DebuggerTypeProxy(typeof(LoadParameterMsgsV4.LoadDebugView))]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class Load : LoadParameterMsgsV4 {
                
                /// <summary>
                /// This field is hidden from the debugger; LoadDebugView shows the same value under
                /// the name Item instead.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly LoadParametersV4 item;
                
                [DebuggerNonUserCode()]
                internal Load(LoadParametersV4 item) {
                    this.item = item;
                }
                
                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                [DebuggerNonUserCode()]
                public LoadParametersV4 Item {
                    [DebuggerNonUserCode()]
                    get {
                        return this.item;
                    }
                }
            }
            
            [Serializable()]
            [SpecialName()]
            [DebuggerTypeProxy(typeof(LoadParameterMsgsV4.GetAdaptersDebugView))]
            [DebuggerDisplay("{__DebugDisplay(),nq}")]
            public class GetAdapters : LoadParameterMsgsV4 {
                
                /// <summary>
                /// This holds the sender's reply channel. The mailbox answers a GetAdapters message
                /// through it, which unblocks that sender's PostAndReply.
                /// </summary>
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> item;
                
                [DebuggerNonUserCode()]
                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> item) {
                    this.item = item;
                }
                
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                [DebuggerNonUserCode()]
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> Item {
                    [DebuggerNonUserCode()]
                    get {
                        return this.item;
                    }
                }
            }
            
            /// <summary>
            /// The debugger uses this type in place of Load, through DebuggerTypeProxy, to show the
            /// hidden item field as a plain Item property.
            /// </summary>
            [SpecialName()]
            internal class LoadDebugView {
                
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal LoadParameterMsgsV4.Load _obj;
                
                [DebuggerNonUserCode()]
                public LoadDebugView(LoadParameterMsgsV4.Load obj) {
                    this._obj = obj;
                }
                
                [CompilationMapping(SourceConstructFlags.Field, 0, 0)]
                [DebuggerNonUserCode()]
                public LoadParametersV4 Item {
                    [DebuggerNonUserCode()]
                    get {
                        return this._obj.item;
                    }
                }
            }
            
            [SpecialName()]
            internal class GetAdaptersDebugView {
                
                [DebuggerBrowsable(DebuggerBrowsableState.Never)]
                internal LoadParameterMsgsV4.GetAdapters _obj;
                
                [DebuggerNonUserCode()]
                public GetAdaptersDebugView(LoadParameterMsgsV4.GetAdapters obj) {
                    this._obj = obj;
                }
                
                [CompilationMapping(SourceConstructFlags.Field, 1, 0)]
                [DebuggerNonUserCode()]
                public FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> Item {
                    [DebuggerNonUserCode()]
                    get {
                        return this._obj.item;
                    }
                }
            }
        }
    }
}
