/*
 * Version 3 helpers decide whether an add-on acts on this machine and supply its texts. A mailbox
 * agent holds the most recently loaded LoadParametersV3, the same way the version 1 agent does.
 * ServiceTagInCsvBody fetches the server tag of a service-tag CSV and reuses a stored answer while
 * that tag is unchanged. Otherwise it downloads and scans the CSV, then stores both the tag and
 * the answer in app state. FirstDownload records a newly seen download tag before handing over to
 * the tag comparison. The translation bodies load JSON resources and look a name up in the
 * requested language, then in a default one, and small function objects search device trees for
 * properties such as the service tag.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using AddOn.Interfaces.V1;
using Addon.Interfaces.V3;
using FSharp.Data;
using FSharp.Data.Runtime.BaseTypes;
using IReaverAdapter.V3;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;

namespace Addon.Common
{
  public static partial class UtilitiesV3
  {
    /// <summary>
    /// The agent is started during static initialisation. It replies None to GetAdapters until a
    /// Load arrives.
    /// </summary>
    internal static readonly FSharpMailboxProcessor<LoadParameterMsgsV3> parameterStateV3 = FSharpMailboxProcessor<LoadParameterMsgsV3>.Start(new ParameterStateV3Body(), null);
    internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, ChoiceMessage>> downloadAllowedV3 = new UtilitiesV4.cw();
    internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, ProxySettings> getProxySettingsV3 = new UtilitiesV4.cx();
    internal static readonly FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> createWebProxyV3 = new UtilitiesV4.cy();
    internal static readonly FSharpFunc<string, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<string, ChoiceMessage>>> eTagRequestV3 = new UtilitiesV4.cz();

    /// <summary>
    /// Body of the mailbox agent: the loop starts with no parameters loaded.
    /// </summary>
    [Serializable]
    internal sealed class ParameterStateV3Body : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgsV3>, FSharpAsync<Unit>>
    {
      public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgsV3> inbox)
      {
        return UtilitiesV3.ParameterLoopV3<Unit>(inbox, null);
      }
    }

    /// <summary>
    /// Handles one message: GetAdapters replies with the parameters held now, Load replaces them.
    /// </summary>
    [Serializable]
    internal sealed class ParameterLoopStep<TResult> : FSharpFunc<LoadParameterMsgsV3, FSharpAsync<TResult>>
    {
      public FSharpMailboxProcessor<LoadParameterMsgsV3> inbox;
      public FSharpOption<LoadParametersV3> parameters;

      [DebuggerNonUserCode]
      internal ParameterLoopStep(FSharpMailboxProcessor<LoadParameterMsgsV3> inbox, FSharpOption<LoadParametersV3> parameters)
      {
        this.inbox = inbox;
        this.parameters = parameters;
      }

      public override FSharpAsync<TResult> Invoke(LoadParameterMsgsV3 message)
      {
        // The reply is the current parameters, and the loop continues with them unchanged.
        if (message is LoadParameterMsgsV3.GetAdapters)
        {
          ((LoadParameterMsgsV3.GetAdapters)message).item.Reply(this.parameters);
          return UtilitiesV3.ParameterLoopV3<TResult>(this.inbox, this.parameters);
        }
        // Anything that is not GetAdapters is taken as a Load, and its parameters replace the
        // current ones.
        return UtilitiesV3.ParameterLoopV3<TResult>(this.inbox, FSharpOption<LoadParametersV3>.Some(((LoadParameterMsgsV3.Load)message).item));
      }
    }

    /// <summary>
    /// One iteration: it waits with no timeout for the next message, then binds that message to
    /// ParameterLoopStep, which builds the following iteration.
    /// </summary>
    [Serializable]
    internal sealed class ParameterLoopBody<TResult> : FSharpFunc<Unit, FSharpAsync<TResult>>
    {
      public FSharpMailboxProcessor<LoadParameterMsgsV3> inbox;
      public FSharpOption<LoadParametersV3> parameters;

      [DebuggerNonUserCode]
      internal ParameterLoopBody(FSharpMailboxProcessor<LoadParameterMsgsV3> inbox, FSharpOption<LoadParametersV3> parameters)
      {
        this.inbox = inbox;
        this.parameters = parameters;
      }

      public override FSharpAsync<TResult> Invoke(Unit unitVar)
      {
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<LoadParameterMsgsV3, TResult>(this.inbox.Receive(null), new ParameterLoopStep<TResult>(this.inbox, this.parameters));
      }
    }

    /// <summary>
    /// The key match is ordinal and ignores case, so a property keyed ServiceTag matches the key
    /// servicetag.
    /// </summary>
    [Serializable]
    internal sealed class PropertyKeyMatches : FSharpFunc<DevicePropertyV3, bool>
    {
      public string key;

      internal PropertyKeyMatches(string key)
      {
        this.key = key;
      }

      public override bool Invoke(DevicePropertyV3 property)
      {
        return string.Equals(property.key, this.key, StringComparison.OrdinalIgnoreCase);
      }
    }

    /// <summary>
    /// Fold step over the children: a value already found is kept, else the child's subtree is
    /// searched.
    /// </summary>
    [Serializable]
    internal sealed class FindInChildDevices : OptimizedClosures.FSharpFunc<FSharpOption<DevicePropertyValueV3>, DeviceV3, FSharpOption<DevicePropertyValueV3>>
    {
      public string key;

      internal FindInChildDevices(string key)
      {
        this.key = key;
      }

      public override FSharpOption<DevicePropertyValueV3> Invoke(FSharpOption<DevicePropertyValueV3> found, DeviceV3 child)
      {
        // Once a match is found it is carried through the rest of the fold, so later children are
        // not searched at all. Example: for children B and C, a hit under B means C's subtree is
        // never visited.
        return found != null ? found : UtilitiesV3.FindDeviceTreePropV3(this.key, child);
      }
    }

    [Serializable]
    internal sealed class PropertyValueToString : FSharpFunc<DevicePropertyValueV3, string>
    {
      public override string Invoke(DevicePropertyValueV3 value)
      {
        // The invariant culture keeps the text the same on every machine, so 1.5 becomes 1.5,
        // never 1,5. A null value gives an empty string.
        return Convert.ToString(value.value, System.Globalization.CultureInfo.InvariantCulture);
      }
    }

    [Serializable]
    internal sealed class FindServiceTagProperty : FSharpFunc<DeviceV3, FSharpOption<DevicePropertyValueV3>>
    {
      public override FSharpOption<DevicePropertyValueV3> Invoke(DeviceV3 root)
      {
        // Starts the search at the root device with the key servicetag.
        return UtilitiesV3.FindDeviceTreePropV3("servicetag", root);
      }
    }

    /// <summary>
    /// Defers the version lookup, like the version 2 wrapper, so the path helper reads the version
    /// only when it needs it.
    /// </summary>
    [Serializable]
    internal sealed class ReaverDestinationPath : FSharpFunc<Unit, FSharpOption<Version>>
    {
      public IReaverAdapterV3 reaver;

      internal ReaverDestinationPath(IReaverAdapterV3 reaver)
      {
        this.reaver = reaver;
      }

      public override FSharpOption<Version> Invoke(Unit unitVar)
      {
        return this.reaver.GetReaverVersion();
      }
    }

    /// <summary>
    /// Runs when no tag is stored under etagKey yet: the server's tag is recorded, then the file is
    /// checked and fetched as for a matching tag, so the folder is kept.
    /// </summary>
    [Serializable]
    internal sealed class FirstDownload<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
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
      /// <summary>
      /// _arg2 is the tag captured from the server for this download.
      /// </summary>
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public string _arg2;

      [DebuggerNonUserCode]
      internal FirstDownload(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction, string _arg2)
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

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
      {
        // Both debug lines are written before the entry is stored, so the log shows the key and
        // the tag even if storing fails.
        logFunction.Invoke(addon).Invoke(LogLevel.Debug).Invoke(String.Format("appstate key: {0}", etagKey));
        logFunction.Invoke(addon).Invoke(LogLevel.Debug).Invoke(String.Format("captured etag: {0}", _arg2));
        // The tag is stored first, so a later run finds it and takes the comparison path instead
        // of this one.
        appstate.AddEntry(etagKey, _arg2);
        // The captured tag is passed twice: once as the server's tag and once, wrapped in Some, as
        // the stored tag. So the comparison is made against the value just written. All other
        // captured values are passed on unchanged.
        return new CompareETagDownload<T>(addon, downloadUrl, basePath, filepath, etagKey, appstate, trackAction, telemetryFunction, logFunction, _arg2, FSharpOption<string>.Some(_arg2)).Invoke(null);
      }
    }

    /// <summary>
    /// The service-tag CSV download: addon, downloader, app state and URL, with its steps reported
    /// through the V1 adapters.
    /// </summary>
    [Serializable]
    internal sealed class DownloadCsvFile<T> : OptimizedClosures.FSharpFunc<T, IDownloaderV1, IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], ChoiceMessage>>
    {
      public bool trackAction;

      internal DownloadCsvFile(bool trackAction)
      {
        this.trackAction = trackAction;
      }

      public override FSharpChoice<byte[], ChoiceMessage> Invoke(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string url)
      {
        // Each call builds a fresh DownloadAllowedCheck, with new LogV1 and LogFunction instances,
        // and runs it inside the either builder. The byte array or ChoiceMessage it yields is
        // returned unchanged.
        return Utilities.RunEither<byte[], ChoiceMessage>(Utilities.either, new DownloadAllowedCheck<T>(this.trackAction, addon, downloader, appstate, url, new LogV1<T>(), new LogFunction<T>()));
      }
    }

    /// <summary>
    /// Whether the service tag is listed in the CSV. The answer is stored with the CSV's tag and
    /// reused until the tag changes, so the CSV is downloaded only when it is new.
    /// </summary>
    [Serializable]
    internal sealed class ServiceTagInCsvBody<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>
    {
      public T addon;
      public IDownloaderV1 downloader;
      public IAppStateDataStoreAdapterV1 appstate;
      public string csvUrl;
      public string serviceTag;
      /// <summary>
      /// etagKey and targetedKey are the app-state keys for the CSV's last seen tag and for the
      /// true/false answer computed for it. They must differ, or the stored answer overwrites the
      /// stored tag.
      /// </summary>
      public string etagKey;
      public string targetedKey;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> downloadCsv;

      internal ServiceTagInCsvBody(T addon, IDownloaderV1 downloader, IAppStateDataStoreAdapterV1 appstate, string csvUrl, string serviceTag, string etagKey, string targetedKey, FSharpFunc<T, FSharpFunc<IDownloaderV1, FSharpFunc<IAppStateDataStoreAdapterV1, FSharpFunc<string, FSharpChoice<byte[], ChoiceMessage>>>>> downloadCsv)
      {
        this.addon = addon;
        this.downloader = downloader;
        this.appstate = appstate;
        this.csvUrl = csvUrl;
        this.serviceTag = serviceTag;
        this.etagKey = etagKey;
        this.targetedKey = targetedKey;
        this.downloadCsv = downloadCsv;
      }

      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
      {
        // The HEAD request comes first. If it fails, its ChoiceMessage is the result, and neither
        // app state nor the download is touched.
        return Utilities.either.Bind<string, ChoiceMessage, Unit>(UtilitiesV1.ETagRequestV1(this.csvUrl, this.appstate), FSharpFunc<string, FSharpChoice<Unit, ChoiceMessage>>.FromConverter(this.CheckTargeted));
      }

      private FSharpChoice<Unit, ChoiceMessage> CheckTargeted(string etag)
      {
        FSharpOption<string> storedTag = this.appstate.RequestEntry(this.etagKey);
        FSharpOption<string> storedResult = this.appstate.RequestEntry(this.targetedKey);
        FSharpChoice<string, ChoiceMessage> targeted;
        // The stored answer is reused only when the stored tag equals the server's tag exactly,
        // compared ordinally and with case, and an answer was stored with it. Example: stored tag
        // abc, server tag abc and stored answer false give not_targeted with no download, while
        // server tag abd forces a new download.
        if (storedTag != null && storedTag.Value == etag && storedResult != null)
        {
          targeted = FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(storedResult.Value);
        }
        else
        {
          // A failed download passes its ChoiceMessage through and StoreResult never runs, so the
          // old tag and answer stay in app state.
          targeted = Utilities.either.Bind<byte[], ChoiceMessage, string>(FSharpFunc<T, IDownloaderV1>.InvokeFast<IAppStateDataStoreAdapterV1, string, FSharpChoice<byte[], ChoiceMessage>>(this.downloadCsv, this.addon, this.downloader, this.appstate, this.csvUrl), FSharpFunc<byte[], FSharpChoice<string, ChoiceMessage>>.FromConverter(bytes => this.StoreResult(etag, bytes)));
        }
        // Only the exact text true lets the step succeed. false, or any other stored text, gives
        // DoNotTrigger with not_targeted.
        return Utilities.either.Bind<string, ChoiceMessage, Unit>(targeted, FSharpFunc<string, FSharpChoice<Unit, ChoiceMessage>>.FromConverter(result => result == "true" ? FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null) : FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("not_targeted", null)))));
      }

      private FSharpChoice<string, ChoiceMessage> StoreResult(string etag, byte[] bytes)
      {
        // Every cell counts, the first row included; cells are trimmed and case is ignored.
        CsvFile csv = CsvFile.Parse(Encoding.UTF8.GetString(bytes), null, null, FSharpOption<bool>.Some(false), null, null);
        // Any stops at the first matching cell. Only the cell is trimmed, not serviceTag: the cell
        // ' abc12 ' matches the tag ABC12, but a tag with spaces around it matches no cell.
        bool listed = csv.Rows.Any(row => row.Columns.Any(cell => string.Equals(cell.Trim(), this.serviceTag, StringComparison.OrdinalIgnoreCase)));
        string result = listed ? "true" : "false";
        // The tag and the answer are written only after the scan finishes, tag first, so the pair
        // stored together comes from the same CSV.
        this.appstate.AddEntry(this.etagKey, etag);
        this.appstate.AddEntry(this.targetedKey, result);
        return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(result);
      }
    }

    /// <summary>
    /// Looks name up in documents of the shape {"language": code, "translations": {name: text}}:
    /// in language first, then in defaultLanguage, which is logged.
    /// </summary>
    [Serializable]
    internal sealed class DefaultTranslationFromJsonBody<T> : FSharpFunc<Unit, FSharpChoice<string, ChoiceMessage>>
    {
      public T addon;
      public string name;
      public string language;
      public string defaultLanguage;
      public IJsonDocument[] jsonTranslations;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> log;

      internal DefaultTranslationFromJsonBody(T addon, string name, string language, string defaultLanguage, IJsonDocument[] jsonTranslations, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> log)
      {
        this.addon = addon;
        this.name = name;
        this.language = language;
        this.defaultLanguage = defaultLanguage;
        this.jsonTranslations = jsonTranslations;
        this.log = log;
      }

      public override FSharpChoice<string, ChoiceMessage> Invoke(Unit unitVar)
      {
        // The requested language is tried first. The default is searched only when that lookup
        // finds nothing, and the warning is logged only when the default supplies the text.
        FSharpOption<string> text = this.Find(this.language);
        if (text == null)
        {
          text = this.Find(this.defaultLanguage);
          if (text == null)
          {
            // When both lookups come back empty, the result is a Parsing action with
            // translation_missing, not an exception.
            return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>>(AddonActionStrings.Parsing, FSharpOption<string>.Some("translation_missing"))));
          }
          FSharpFunc<T, LogLevel>.InvokeFast<string, Unit>(this.log, this.addon, LogLevel.Warn, String.Format("translation {0} missing for {1}, using {2}", this.name, this.language, this.defaultLanguage));
        }
        return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(text.Value);
      }

      private FSharpOption<string> Find(string lang)
      {
        // Documents are checked in array order, and the first one that has both the language and
        // the name wins. A document in the right language that lacks the name does not stop the
        // search, so a later document in that language can still supply the text.
        foreach (IJsonDocument document in this.jsonTranslations)
        {
          FSharpOption<JsonValue> documentLanguage = JsonExtensions.TryGetProperty(document.JsonValue, "language");
          FSharpOption<JsonValue> translations = JsonExtensions.TryGetProperty(document.JsonValue, "translations");
          // Language codes are compared ordinally while ignoring case, so EN matches en. A
          // document without language or translations is skipped.
          if (documentLanguage != null && translations != null && string.Equals(JsonExtensions.AsString(documentLanguage.Value, null), lang, StringComparison.OrdinalIgnoreCase))
          {
            FSharpOption<JsonValue> text = JsonExtensions.TryGetProperty(translations.Value, this.name);
            if (text != null)
            {
              return FSharpOption<string>.Some(JsonExtensions.AsString(text.Value, null));
            }
          }
        }
        return null;
      }
    }

    /// <summary>
    /// The same lookup over every manifest resource of notificationAssembly whose name ends in
    /// ".json".
    /// </summary>
    [Serializable]
    internal sealed class DefaultTranslationBody<T> : FSharpFunc<Unit, FSharpChoice<string, ChoiceMessage>>
    {
      public T addon;
      public string name;
      public string language;
      public string defaultLanguage;
      public Assembly notificationAssembly;

      internal DefaultTranslationBody(T addon, string name, string language, string defaultLanguage, Assembly notificationAssembly)
      {
        this.addon = addon;
        this.name = name;
        this.language = language;
        this.defaultLanguage = defaultLanguage;
        this.notificationAssembly = notificationAssembly;
      }

      public override FSharpChoice<string, ChoiceMessage> Invoke(Unit unitVar)
      {
        // The resource filter is ordinal and case-sensitive, so a name ending in .JSON is left
        // out. All matching resources are parsed before the lookup starts, in the order
        // GetManifestResourceNames lists them.
        IJsonDocument[] documents = this.notificationAssembly.GetManifestResourceNames().Where(resource => resource.EndsWith(".json", StringComparison.Ordinal)).Select(this.Load).ToArray();
        // A new LogWithAdapter serves as the log for the fallback warning.
        return new DefaultTranslationFromJsonBody<T>(this.addon, this.name, this.language, this.defaultLanguage, documents, new LogWithAdapter<T>()).Invoke(null);
      }

      private IJsonDocument Load(string resource)
      {
        // The using block disposes the reader, and the resource stream it wraps, when this method
        // returns.
        using (StreamReader reader = new StreamReader(this.notificationAssembly.GetManifestResourceStream(resource)))
        {
          return JsonDocument.Create(reader);
        }
      }
    }
  }
}
