using System;
using Addon.Interfaces.V2;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;

/// <summary>
/// The base of a hidden add-on: the host asks it whether to trigger, and when it does, has it
/// handle its action.
/// </summary>
[CompilationMapping(SourceConstructFlags.Module)]
public static class HiddenAddonBase
{
  public abstract class bc
  {
    public abstract FSharpChoice<string, ChoiceMessage> checkTriggering(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon);

    public abstract FSharpChoice<Unit, MetaChoice> handleAction(LoadParametersV2 loadParameters, IAddonV2 hiddenAddon);
  }

  /// <summary>
  /// The host's app-state store, or an Action FailureAppstate when the host gave none.
  /// </summary>
  public static FSharpChoice<IAppStateDataStoreAdapterV1, ChoiceMessage> getAppstate(LoadParametersV2 loadParameters)
  {
    return OptionToChoice<ChoiceMessage, IAppStateDataStoreAdapterV1>(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>>(AddonActionStrings.FailureAppstate, FSharpOption<string>.Some("appstate_datastore_missing"))), loadParameters.appStateDataStoreAdapter);
  }
}
