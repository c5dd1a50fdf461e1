/*
 * Decides whether a bundled executable should run on this machine, then runs it, and keeps its
 * progress in an app-state store. The trigger check reads the local destination path. It stops
 * with a DoNotTrigger reason if the stop flag is set or the attempt counter has reached 4,
 * deleting that folder in both cases. It also stops if no system id is found in the device tree,
 * and caches the id when it reads it from the tree. The action reads the cached id, takes a
 * machine-wide named mutex, clears the destination folder, writes the embedded zip, extracts it,
 * starts the executable hidden and waits up to two hours. Every step is joined with Choice.bind,
 * so the first failure skips the rest, and the exit code decides whether to set the stop flag or
 * advance the attempt counter.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Collections;
using Addon.Common;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using IReaverAdapter.V1;
using static Addon.Common.Utilities;
using static HiddenAddonBase;
namespace BIOSConnect.Variable.Delete
{
public static partial class BIOSConnectVariableDelete
{
  /// <summary>
  /// Both overrides begin by getting the app-state store and then hand it to the static chain
  /// below, so the trigger check and the action share the same store entries.
  /// </summary>
  public class n : bc
  {
    public override FSharpChoice<string,ChoiceMessage> checkTriggering(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon)
    {
      // checkAppState runs only when getAppstate yields a store, and an error from getAppstate is
      // passed back unchanged.
      return FSharpx.Choice.bind<IAppStateDataStoreAdapterV1,string,ChoiceMessage>(FSharpFunc<IAppStateDataStoreAdapterV1,FSharpChoice<string,ChoiceMessage>>.FromConverter(appState => checkAppState(loadParameters, appState)), getAppstate(loadParameters));
    }

    public override FSharpChoice<Unit,MetaChoice> handleAction(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon)
    {
      // The action path takes the store from loadParameters.appStateDataStoreAdapter instead. If
      // that option is None, the result is a FailureAppstate action described
      // "appstate_datastore_missing" with no metadata.
      return FSharpx.Choice.bind<IAppStateDataStoreAdapterV1,Unit,MetaChoice>(FSharpFunc<IAppStateDataStoreAdapterV1,FSharpChoice<Unit,MetaChoice>>.FromConverter(appState => handleWithAppState(loadParameters, hiddenAddon, appState)), Addon.Common.Utilities.OptionToChoice<MetaChoice,IAppStateDataStoreAdapterV1>(MetaChoice.NewMetaAction(new Tuple<Addon.Common.Utilities.AddonActionStrings, FSharpOption<string>, FSharpOption<FSharpMap<string,string>>>(AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("appstate_datastore_missing"), null)), loadParameters.appStateDataStoreAdapter));
    }
  }

  /// <summary>
  /// Lets helpers that return ChoiceMessage join the MetaChoice chain. Success passes through
  /// untouched. DoNotTrigger keeps its reason and detail, and Action keeps its action and
  /// description but takes metaData as its metadata. Every other message is carried over as an
  /// Except.
  /// </summary>
  public static FSharpChoice<a,MetaChoice> mapChoiceToMeta<a>(FSharpOption<FSharpMap<string,string>> metaData, FSharpChoice<a,ChoiceMessage> cm)
  {
    if (cm.IsChoice1Of2) 
    {
        return FSharpChoice<a,MetaChoice>.NewChoice1Of2(((FSharpChoice<a,ChoiceMessage>.Choice1Of2)cm).Item);
    }
    var message = ((FSharpChoice<a,ChoiceMessage>.Choice2Of2)cm).Item;
    // The inner if/else has no braces and both of its branches return, so only a DoNotTrigger
    // message reaches the lines after this block.
    if (!message.IsDoNotTrigger)
        if (!message.IsAction) {
          // Every message that is neither DoNotTrigger nor Action is cast to Except here.
          return FSharpChoice<a,MetaChoice>.NewChoice2Of2(MetaChoice.NewMetaExcept(((ChoiceMessage.Except)message).Item));
        }
        else
        {
          var item2 = ((ChoiceMessage.Action)message).Item;
          return FSharpChoice<a,MetaChoice>.NewChoice2Of2(MetaChoice.NewMetaAction(new Tuple<AddonActionStrings,FSharpOption<string>,FSharpOption<FSharpMap<string,string>>>(item2.Item1, item2.Item2, metaData)));
        }
    var item1 = ((ChoiceMessage.DoNotTrigger)message).Item;
    return FSharpChoice<a,MetaChoice>.NewChoice2Of2(MetaChoice.NewMetaDoNotTrigger(new Tuple<string,FSharpOption<string>>(item1.Item1, item1.Item2)));
  }

  /// <summary>
  /// Best-effort recursive delete used by the trigger checks. A missing folder is a no-op, and any
  /// exception is swallowed, so cleanup never changes the check's result.
  /// </summary>
  public static void deleteDirectory(string directoryPath)
  {
    try
    {
      if (!Directory.Exists(directoryPath))
        return;
      Directory.Delete(directoryPath, true);
    }
    catch (Exception ex)
    {
    }
  }

  internal static void trackAction(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, FSharpMap<string,string> metaData, Addon.Common.Utilities.AddonActionStrings action, FSharpOption<string> description)
  {
    // The same action goes to telemetry, with metaData, and to the info log.
    loadParameters.telemetryAdapter.TrackAddonAction(hiddenAddon.Id, hiddenAddon.Version, action.ToString(), description, FSharpOption<FSharpMap<string,string>>.Some(metaData));
    // The log text is "{action}: {description}" when a description is given, otherwise just the
    // action's ToString.
    string str = FSharpOption<string>.get_IsSome(description) ? string.Format("{0}: {1}", action.ToString(), description.Value) : action.ToString();
    loadParameters.loggerAdapter.Info(hiddenAddon.Id, hiddenAddon.Version, str);
  }

  private static ChoiceMessage doNotTrigger(string reason)
  {
    // A DoNotTrigger with the given reason and no detail.
    return ChoiceMessage.NewDoNotTrigger(new Tuple<string,FSharpOption<string>>(reason, null));
  }

  private static MetaChoice metaAction(AddonActionStrings action, string description)
  {
    // Failures built here carry no metadata of their own; they get the sysid metadata only if they
    // later pass through mapChoiceToMeta.
    return MetaChoice.NewMetaAction(new Tuple<AddonActionStrings,FSharpOption<string>,FSharpOption<FSharpMap<string,string>>>(action, FSharpOption<string>.Some(description), null));
  }

  private static string attemptText(int attempt)
  {
    // Uses invariant culture so the text is stable, e.g. 3 gives "attempt_3".
    return "attempt_" + attempt.ToString(CultureInfo.InvariantCulture);
  }

  private static FSharpChoice<string,ChoiceMessage> checkAppState(LoadParametersV2 loadParameters, IAppStateDataStoreAdapterV1 appState)
  {
    // Builds the same destination path the action uses from suffix. Once every check passes, the
    // chain's success value is the system id, not this path.
    return FSharpx.Choice.bind(FSharpFunc<string,FSharpChoice<string,ChoiceMessage>>.FromConverter(destinationPath => checkStopFlag(loadParameters, appState, destinationPath)), UtilitiesV2.BuildLocalDestinationPathV2(loadParameters.reaverAdapter, suffix));
  }

  private static FSharpChoice<string,ChoiceMessage> checkStopFlag(LoadParametersV2 loadParameters, IAppStateDataStoreAdapterV1 appState, string destinationPath)
  {
    FSharpChoice<Unit,ChoiceMessage> stopCheck;
    // Only the presence of the stop entry matters, not its value. The folder is deleted so nothing
    // from a finished run stays on disk.
    if (appState.RequestEntry(stopKey) != null)
    {
      deleteDirectory(destinationPath);
      stopCheck = FSharpChoice<Unit,ChoiceMessage>.NewChoice2Of2(doNotTrigger("stop"));
    }
    else
    {
      // Unit success is represented by null throughout this file.
      stopCheck = FSharpChoice<Unit,ChoiceMessage>.NewChoice1Of2(null);
    }
    return FSharpx.Choice.bind(FSharpFunc<Unit,FSharpChoice<string,ChoiceMessage>>.FromConverter(_ => checkAttempts(loadParameters, appState, destinationPath)), stopCheck);
  }

  private static FSharpChoice<string,ChoiceMessage> checkAttempts(LoadParametersV2 loadParameters, IAppStateDataStoreAdapterV1 appState, string destinationPath)
  {
    FSharpOption<string> attempt = appState.RequestEntry(attemptKey);
    FSharpChoice<Unit,ChoiceMessage> attemptCheck;
    // Counter trace: the first failed run writes 1, and later failed runs write 2, 3 and 4. After
    // four failed runs, this check sees 4 and stops further runs.
    if (attempt != null && LanguagePrimitives.ParseInt32(attempt.Value) >= 4)
    {
      deleteDirectory(destinationPath);
      attemptCheck = FSharpChoice<Unit,ChoiceMessage>.NewChoice2Of2(doNotTrigger("max_attempts_reached"));
    }
    else
    {
      attemptCheck = FSharpChoice<Unit,ChoiceMessage>.NewChoice1Of2(null);
    }
    // After both checks pass, the destination path is dropped and the result becomes the system
    // id.
    return FSharpx.Choice.bind(FSharpFunc<Unit,FSharpChoice<string,ChoiceMessage>>.FromConverter(_ => resolveSysId(loadParameters, appState)), attemptCheck);
  }

  private static FSharpChoice<string,ChoiceMessage> resolveSysId(LoadParametersV2 loadParameters, IAppStateDataStoreAdapterV1 appState)
  {
    FSharpOption<string> cachedSysId = appState.RequestEntry(sysidKey);
    // A cached id skips the device tree walk entirely. The cache is written by storeSysId.
    if (cachedSysId != null)
    {
      return FSharpChoice<string,ChoiceMessage>.NewChoice1Of2(cachedSysId.Value);
    }
    var deviceTree = loadParameters.reaverAdapter.GetDeviceTree();
    FSharpChoice<DeviceV1,ChoiceMessage> rootDevice;
    // Item1 of the device tree result is the optional root. None stops with "device_tree_missing".
    if (deviceTree.Item1 != null)
    {
      rootDevice = FSharpChoice<DeviceV1,ChoiceMessage>.NewChoice1Of2(deviceTree.Item1.Value);
    }
    else
    {
      rootDevice = FSharpChoice<DeviceV1,ChoiceMessage>.NewChoice2Of2(doNotTrigger("device_tree_missing"));
    }
    return FSharpx.Choice.bind(FSharpFunc<DeviceV1,FSharpChoice<string,ChoiceMessage>>.FromConverter(root => findSysIdInTree(appState, root)), rootDevice);
  }

  private static FSharpChoice<string,ChoiceMessage> findSysIdInTree(IAppStateDataStoreAdapterV1 appState, DeviceV1 root)
  {
    FSharpList<DeviceV1> devices = UtilitiesV2.FlattenDeviceTreeV2.Invoke(root);
    // The whole tree is flattened, but only the first device that matches isOemInfoDevice is
    // searched for the id, so an id property on a later matching device is not seen.
    FSharpOption<DeviceV1> oemInfo = SeqModule.TryFind<DeviceV1>(FSharpFunc<DeviceV1,bool>.FromConverter(device => isOemInfoDevice(device)), devices);
    return FSharpx.Choice.bind(FSharpFunc<DeviceV1,FSharpChoice<string,ChoiceMessage>>.FromConverter(device => findSysIdOnDevice(appState, device)), OptionToChoice<ChoiceMessage,DeviceV1>(doNotTrigger("oem_info_missing"), oemInfo));
  }

  private static FSharpChoice<string,ChoiceMessage> findSysIdOnDevice(IAppStateDataStoreAdapterV1 appState, DeviceV1 device)
  {
    // Nested property trees are flattened, so a system id stored below the top level is still
    // found.
    var properties = SeqModule.Collect<DevicePropertyV1,FSharpList<DevicePropertyV1>,DevicePropertyV1>(UtilitiesV2.FlattenPropertyTreeV2, device.properties);
    FSharpOption<DevicePropertyV1> sysIdProperty = SeqModule.TryFind<DevicePropertyV1>(FSharpFunc<DevicePropertyV1,bool>.FromConverter(property => isSysIdProperty(property)), properties);
    return FSharpx.Choice.bind(FSharpFunc<DevicePropertyV1,FSharpChoice<string,ChoiceMessage>>.FromConverter(property => storeSysId(appState, property)), OptionToChoice<ChoiceMessage,DevicePropertyV1>(doNotTrigger("sysid_missing"), sysIdProperty));
  }

  private static bool isOemInfoDevice(DeviceV1 device)
  {
    // A device holding any property, nested ones included, whose key starts with "oemtype" in any
    // casing is the OEM information device.
    var properties = SeqModule.Collect<DevicePropertyV1,FSharpList<DevicePropertyV1>,DevicePropertyV1>(UtilitiesV2.FlattenPropertyTreeV2, device.properties);
    return SeqModule.Exists<DevicePropertyV1>(FSharpFunc<DevicePropertyV1,bool>.FromConverter(property => property.key.ToLowerInvariant().StartsWith("oemtype", StringComparison.Ordinal)), properties);
  }

  private static bool isSysIdProperty(DevicePropertyV1 property)
  {
    // Lowercasing both sides makes this an exact, case-insensitive key match.
    return string.Equals(property.key.ToLowerInvariant(), "oemtype208systemid");
  }

  private static FSharpChoice<string,ChoiceMessage> storeSysId(IAppStateDataStoreAdapterV1 appState, DevicePropertyV1 property)
  {
    // Only the first value is used. An empty value list stops with "sysid_value_missing" and
    // caches nothing.
    FSharpOption<string> value = SeqModule.TryHead<string>(property.values);
    if (value != null)
    {
      // Cached for later trigger checks and for handleWithAppState, which cannot run without it.
      appState.AddEntry(sysidKey, value.Value);
      return FSharpChoice<string,ChoiceMessage>.NewChoice1Of2(value.Value);
    }
    return FSharpChoice<string,ChoiceMessage>.NewChoice2Of2(doNotTrigger("sysid_value_missing"));
  }

  private static FSharpChoice<Unit,MetaChoice> handleWithAppState(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState)
  {
    // The action depends on the trigger check having cached the system id. Without it, nothing
    // runs and the result is FailureAppstate with "cached_sysid_missing".
    return FSharpx.Choice.bind(FSharpFunc<string,FSharpChoice<Unit,MetaChoice>>.FromConverter(sysId => runWithSysId(loadParameters, hiddenAddon, appState, sysId)), OptionToChoice<MetaChoice,string>(metaAction(AddonActionStrings.FailureAppstate, "cached_sysid_missing"), appState.RequestEntry(sysidKey)));
  }

  private static FSharpChoice<Unit,MetaChoice> runWithSysId(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, string sysId)
  {
    // Every telemetry event from here on carries this sysid entry.
    FSharpMap<string,string> metaData = new FSharpMap<string,string>(new[] { new Tuple<string,string>("sysid", sysId) });
    // The mutex is created without initial ownership. Its name has the Global\ prefix, so it is
    // shared across all sessions on the machine and keeps two instances from running at once.
    return agi<Mutex,FSharpChoice<Unit,MetaChoice>>(either, new Mutex(false, "Global\\MELDANIX_BIOSConnect_Variable_Delete"), FSharpFunc<Mutex,FSharpChoice<Unit,MetaChoice>>.FromConverter(mutex => acquireMutex(loadParameters, hiddenAddon, appState, metaData, mutex)));
  }

  private static FSharpChoice<Unit,MetaChoice> acquireMutex(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, FSharpMap<string,string> metaData, Mutex mutex)
  {
    FSharpChoice<Unit,MetaChoice> acquired;
    try
    {
      // Waits five seconds for the mutex. On timeout the run ends with "mutex_locked", and the
      // attempt counter is left unchanged.
      if (mutex.WaitOne(5000))
      {
        trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.Verification, FSharpOption<string>.Some("mutex_acquired"));
        acquired = FSharpChoice<Unit,MetaChoice>.NewChoice1Of2(null);
      }
      else
      {
        acquired = FSharpChoice<Unit,MetaChoice>.NewChoice2Of2(metaAction(AddonActionStrings.Verification, "mutex_locked"));
      }
    }
    catch (AbandonedMutexException)
    {
      // An abandoned mutex means the previous owner exited without releasing it. The wait still
      // grants ownership, so this counts as acquired.
      trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.Verification, FSharpOption<string>.Some("mutex_acquired"));
      acquired = FSharpChoice<Unit,MetaChoice>.NewChoice1Of2(null);
    }
    catch (Exception)
    {
      // Any other wait error is reported the same way as a timeout.
      acquired = FSharpChoice<Unit,MetaChoice>.NewChoice2Of2(metaAction(AddonActionStrings.Verification, "mutex_locked"));
    }
    // runUnderMutex is reached only when the mutex is owned, which its ReleaseMutex call requires.
    return FSharpx.Choice.bind(FSharpFunc<Unit,FSharpChoice<Unit,MetaChoice>>.FromConverter(_ => runUnderMutex(loadParameters, hiddenAddon, appState, metaData, mutex)), acquired);
  }

  private static FSharpChoice<Unit,MetaChoice> runUnderMutex(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, FSharpMap<string,string> metaData, Mutex mutex)
  {
    FSharpChoice<Unit,MetaChoice> result;
    try
    {
      // None when no counter entry exists yet. Otherwise it holds the stored integer.
      FSharpOption<int> attemptCount = OptionModule.Map<string,int>(FSharpFunc<string,int>.FromConverter(value => LanguagePrimitives.ParseInt32(value)), appState.RequestEntry(attemptKey));
      // For example, a stored "2" reports "attempt_2", and a missing entry reports "attempt_1".
      string attemptDescription = attemptCount != null ? attemptText(attemptCount.Value) : "attempt_1";
      trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.Verification, FSharpOption<string>.Some(attemptDescription));
      // The rest of the chain, including the wait for the process, runs inside this try, so the
      // mutex is held until the process exits or the wait times out. A path failure is mapped with
      // the sysid metadata.
      result = FSharpx.Choice.bind(FSharpFunc<string,FSharpChoice<Unit,MetaChoice>>.FromConverter(destinationPath => prepareDestination(loadParameters, hiddenAddon, appState, metaData, attemptCount, destinationPath)), mapChoiceToMeta<string>(FSharpOption<FSharpMap<string,string>>.Some(metaData), UtilitiesV2.BuildLocalDestinationPathV2(loadParameters.reaverAdapter, suffix)));
    }
    finally
    {
      // The finally block releases the mutex even when a later step throws.
      mutex.ReleaseMutex();
    }
    return result;
  }

  private static FSharpChoice<Unit,MetaChoice> prepareDestination(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, FSharpMap<string,string> metaData, FSharpOption<int> attemptCount, string destinationPath)
  {
    // Fixed layout under the destination folder: the zip file, an Extract folder, and the
    // executable expected inside Extract.
    string zipPath = Path.Combine(destinationPath, "signed.zip");
    string extractDir = Path.Combine(destinationPath, "Extract");
    string exePath = Path.Combine(extractDir, "NvVariableDelete.exe");
    trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.PathRetrieved, null);
    FSharpChoice<Unit,MetaChoice> cleanup;
    // Files left from an earlier attempt are removed first. If that fails, the chain stops with
    // FileDelete "failure".
    if (Directory.Exists(destinationPath))
    {
      try
      {
        Directory.Delete(destinationPath, true);
        trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.FileDelete, FSharpOption<string>.Some("success"));
        cleanup = FSharpChoice<Unit,MetaChoice>.NewChoice1Of2(null);
      }
      catch (Exception)
      {
        cleanup = FSharpChoice<Unit,MetaChoice>.NewChoice2Of2(metaAction(AddonActionStrings.FileDelete, "failure"));
      }
    }
    else
    {
      cleanup = FSharpChoice<Unit,MetaChoice>.NewChoice1Of2(null);
    }
    return FSharpx.Choice.bind(FSharpFunc<Unit,FSharpChoice<Unit,MetaChoice>>.FromConverter(_ => findEmbeddedZip(loadParameters, hiddenAddon, appState, metaData, attemptCount, destinationPath, zipPath, extractDir, exePath)), cleanup);
  }

  private static FSharpChoice<Unit,MetaChoice> findEmbeddedZip(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, FSharpMap<string,string> metaData, FSharpOption<int> attemptCount, string destinationPath, string zipPath, string extractDir, string exePath)
  {
    Assembly assembly = Assembly.GetExecutingAssembly();
    // Manifest resource names carry a prefix, so the first name that contains "signed.zip" is
    // used. If none matches, the run stops with Parsing "embedded_resource_missing".
    FSharpOption<string> resource = ArrayModule.TryFind<string>(FSharpFunc<string,bool>.FromConverter(name => name.Contains("signed.zip")), assembly.GetManifestResourceNames());
    return FSharpx.Choice.bind(FSharpFunc<string,FSharpChoice<Unit,MetaChoice>>.FromConverter(resourceName => writeEmbeddedZip(loadParameters, hiddenAddon, appState, metaData, attemptCount, destinationPath, zipPath, extractDir, exePath, assembly, resourceName)), OptionToChoice<MetaChoice,string>(metaAction(AddonActionStrings.Parsing, "embedded_resource_missing"), resource));
  }

  private static FSharpChoice<Unit,MetaChoice> writeEmbeddedZip(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, FSharpMap<string,string> metaData, FSharpOption<int> attemptCount, string destinationPath, string zipPath, string extractDir, string exePath, Assembly assembly, string resourceName)
  {
    FSharpChoice<Unit,MetaChoice> written;
    // The archive is copied out of the assembly unchanged; if it cannot be written, the chain
    // stops with a FileWrite failure.
    try
    {
      // The folder is created again because prepareDestination may have just deleted it.
      Directory.CreateDirectory(destinationPath);
      using (Stream resource = assembly.GetManifestResourceStream(resourceName))
      using (FileStream file = File.Create(zipPath))
      {
        // The resource stream is copied to disk byte for byte. Both streams are closed before the
        // next step reads the file.
        resource.CopyTo(file);
      }
      trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.FileWrite, FSharpOption<string>.Some("zip_success"));
      written = FSharpChoice<Unit,MetaChoice>.NewChoice1Of2(null);
    }
    catch (Exception)
    {
      written = FSharpChoice<Unit,MetaChoice>.NewChoice2Of2(metaAction(AddonActionStrings.FileWrite, "failure"));
    }
    return FSharpx.Choice.bind(FSharpFunc<Unit,FSharpChoice<Unit,MetaChoice>>.FromConverter(_ => extractAndRun(loadParameters, hiddenAddon, appState, metaData, attemptCount, destinationPath, zipPath, extractDir, exePath)), written);
  }

  private static FSharpChoice<Unit,MetaChoice> extractAndRun(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, FSharpMap<string,string> metaData, FSharpOption<int> attemptCount, string destinationPath, string zipPath, string extractDir, string exePath)
  {
    // The result of ExtractContents is mapped with the sysid metadata. startExecutable runs only
    // if that result is a success.
    return FSharpx.Choice.bind(FSharpFunc<Unit,FSharpChoice<Unit,MetaChoice>>.FromConverter(_ => startExecutable(loadParameters, hiddenAddon, appState, metaData, attemptCount, exePath)), mapChoiceToMeta<Unit>(FSharpOption<FSharpMap<string,string>>.Some(metaData), ExtractContents(destinationPath, zipPath, extractDir)));
  }

  private static FSharpChoice<Unit,MetaChoice> startExecutable(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, FSharpMap<string,string> metaData, FSharpOption<int> attemptCount, string exePath)
  {
    // "exe_success" is logged only after extraction has returned success.
    trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.FileWrite, FSharpOption<string>.Some("exe_success"));
    ProcessStartInfo startInfo = new ProcessStartInfo();
    // No shell and no window, so the executable starts directly and runs hidden.
    startInfo.UseShellExecute = false;
    startInfo.CreateNoWindow = true;
    startInfo.FileName = exePath;
    trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.ProcessStart, null);
    return agi<Process,FSharpChoice<Unit,MetaChoice>>(either, Process.Start(startInfo), FSharpFunc<Process,FSharpChoice<Unit,MetaChoice>>.FromConverter(process => waitForProcess(loadParameters, hiddenAddon, appState, metaData, attemptCount, process)));
  }

  private static FSharpChoice<Unit,MetaChoice> waitForProcess(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, FSharpMap<string,string> metaData, FSharpOption<int> attemptCount, Process process)
  {
    FSharpChoice<int,MetaChoice> exitCode;
    // Two hours is 7,200,000 ms, which fits in an int. On timeout the result is ProcessTimeout
    // with metadata, recordExitCode is skipped, and the counter is not updated.
    if (process.WaitForExit((int)TimeSpan.FromHours(2.0).TotalMilliseconds))
    {
      // The exit code is sent as the description text, for example "0".
      trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.ProcessComplete, FSharpOption<string>.Some(process.ExitCode.ToString()));
      exitCode = FSharpChoice<int,MetaChoice>.NewChoice1Of2(process.ExitCode);
    }
    else
    {
      exitCode = FSharpChoice<int,MetaChoice>.NewChoice2Of2(MetaChoice.NewMetaAction(new Tuple<AddonActionStrings,FSharpOption<string>,FSharpOption<FSharpMap<string,string>>>(AddonActionStrings.ProcessTimeout, null, FSharpOption<FSharpMap<string,string>>.Some(metaData))));
    }
    return FSharpx.Choice.bind(FSharpFunc<int,FSharpChoice<Unit,MetaChoice>>.FromConverter(code => recordExitCode(loadParameters, hiddenAddon, appState, metaData, attemptCount, code)), exitCode);
  }

  private static FSharpChoice<Unit,MetaChoice> recordExitCode(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon, IAppStateDataStoreAdapterV1 appState, FSharpMap<string,string> metaData, FSharpOption<int> attemptCount, int exitCode)
  {
    // Exit code 0 sets the stop flag, so later trigger checks return "stop" and delete the folder.
    if (exitCode == 0)
    {
      appState.AddEntry(stopKey, "true");
      trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("stop"));
    }
    else if (attemptCount != null)
    {
      // A nonzero code with an existing counter adds one. For example, a stored 2 writes "3" and
      // logs "attempt_3".
      int previousAttempt = attemptCount.Value;
      try
      {
        int nextAttempt = previousAttempt + 1;
        appState.AddEntry(attemptKey, nextAttempt.ToString(CultureInfo.InvariantCulture));
        trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some(attemptText(nextAttempt)));
      }
      catch (Exception)
      {
        // If writing the new value fails, the previous value is reported and the counter is reset
        // to "1".
        trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("unknown_value_" + previousAttempt.ToString(CultureInfo.InvariantCulture)));
        trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("attempt_1"));
        appState.AddEntry(attemptKey, "1");
      }
    }
    else
    {
      // The first failure, with no counter yet, is stored as 1.
      trackAction(loadParameters, hiddenAddon, metaData, AddonActionStrings.SetAppstateValue, FSharpOption<string>.Some("attempt_1"));
      appState.AddEntry(attemptKey, "1");
    }
    // The action always ends in success whatever the exit code. A failed run shows up only in the
    // attempt counter.
    return FSharpChoice<Unit,MetaChoice>.NewChoice1Of2(null);
  }

  /// <summary>
  /// App-state keys: the stop flag, whose presence alone matters, the attempt counter, stored as
  /// invariant integer text, and the cached system id.
  /// </summary>
  public const string stopKey = "addon.BIOSConnect.Variable.Delete.stop";
  public const string attemptKey = "addon.BIOSConnect.Variable.Delete.attempt";
  public const string sysidKey = "addon.BIOSConnect.Variable.Delete.sysid";
  /// <summary>
  /// Both the trigger check and the action pass this suffix to BuildLocalDestinationPathV2, so they
  /// work on the same folder.
  /// </summary>
  public const string suffix = "Drivers/BIOSConnect.Variable.Delete";
}
}
