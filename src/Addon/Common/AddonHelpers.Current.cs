/*
 * Wraps a parameter-holding mailbox loop and a set of helper calls as F# function objects. cb
 * starts the loop with no parameters. cd waits for the next message and hands it to cc, which
 * either replies with the current parameters or continues with a newly loaded set, so the state
 * travels only in the values passed from one loop step to the next. ci, cq and de wrap a reply
 * channel in a GetAdapters request, and df uses that request to read the current parameters and
 * act only once some are loaded. The remaining classes forward their arguments unchanged to logger
 * methods or to the V1 and V3 utility functions.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Net.NetworkInformation;
using Addon.Interfaces.V4;
using AddOn.Interfaces.V1;
using IReaverAdapter.V4;
using Microsoft.FSharp.Collections;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using Microsoft.FSharp.Reflection;
using static Addon.Common.Utilities;
using IReaverAdapter.V3;

namespace Addon.Common {
  public static partial class UtilitiesV4 {
    /// <summary>
    /// Starts the loop with None, so until a Load message arrives every GetAdapters request is
    /// answered with None.
    /// </summary>
    internal sealed class cb : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgsV4>, FSharpAsync<Unit>> {
      [DebuggerNonUserCode]
      internal cb() {
      }
      public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgsV4>  inbox) {
        return UtilitiesV4.ParameterLoopV4<Unit>(inbox, (FSharpOption<LoadParametersV4>) null);
      }
    }
    /// <summary>
    /// One step of the parameter loop, holding the mailbox and the parameters that are current at
    /// this step.
    /// </summary>
    internal sealed class cc<TResult> : FSharpFunc<LoadParameterMsgsV4, FSharpAsync<TResult>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpMailboxProcessor<LoadParameterMsgsV4> inbox;
      public FSharpOption<LoadParametersV4> parameters;
      [DebuggerNonUserCode]
      internal cc(FSharpMailboxProcessor<LoadParameterMsgsV4>  inbox1, FSharpOption<LoadParametersV4>  parameters1) {
        this.inbox = inbox1;
        this.parameters = parameters1;
      }
      public override FSharpAsync<TResult> Invoke(LoadParameterMsgsV4  message) {
        // GetAdapters leaves the state unchanged: the caller receives the current option, which is
        // None before any load, and the loop continues with the same value.
        if (message is LoadParameterMsgsV4.GetAdapters) {
          LoadParameterMsgsV4.GetAdapters getAdapters = (LoadParameterMsgsV4.GetAdapters) message;
          FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>> rc = getAdapters.item;
          rc.Reply(this.parameters);
          return UtilitiesV4.ParameterLoopV4<TResult>(this.inbox, this.parameters);
        } else {
          // Every message that is not GetAdapters is cast to Load. A later Load replaces the
          // earlier parameters rather than merging with them, so after Load(a) and then Load(b)
          // the next reply is Some(b).
          LoadParameterMsgsV4.Load load = (LoadParameterMsgsV4.Load) message;
          LoadParametersV4 p = load.item;
          return UtilitiesV4.ParameterLoopV4<TResult>(this.inbox, FSharpOption<LoadParametersV4>.Some(p));   
        }
      }
    }
    /// <summary>
    /// Deferred receive step: invoking it with unit waits for the next message and feeds it to a cc
    /// built with the same mailbox and parameters.
    /// </summary>
    internal sealed class cd<TResult> : FSharpFunc<Unit, FSharpAsync<TResult>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpMailboxProcessor<LoadParameterMsgsV4> inbox;
      public FSharpOption<LoadParametersV4> parameters;
      [DebuggerNonUserCode]
      internal cd(FSharpMailboxProcessor<LoadParameterMsgsV4>  inbox1, FSharpOption<LoadParametersV4>  parameters1) {
        this.inbox = inbox1;
        this.parameters = parameters1;
      }
      public override FSharpAsync<TResult> Invoke(Unit  unitVar) {
        // The null option passed to Receive means no timeout, so this step waits until a message
        // is posted.
        return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<LoadParameterMsgsV4, TResult>(this.inbox.Receive((FSharpOption<int>) null), new UtilitiesV4.cc<TResult>(this.inbox, this.parameters));
      }
    }
    /// <summary>
    /// Second stage of a curried two-string function; it only forwards the second argument to the
    /// function produced by the first stage.
    /// </summary>
    internal sealed class ce : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;
      [DebuggerNonUserCode]
      internal ce(FSharpFunc<string, string>  clo21) {
        this.clo2 = clo21;
      }
      public override string Invoke(string  arg20) {
        return this.clo2.Invoke(arg20);
      }
    }
    internal sealed class cf : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;
      [DebuggerNonUserCode]
      internal cf(FSharpFunc<string, FSharpFunc<string, string>>  clo11) {
        this.clo1 = clo11;
      }
      /// <summary>
      /// Applies the first argument now and returns a ce that waits for the second, so calling it
      /// with "a" and then "b" gives the same string as clo1 applied to "a" and "b".
      /// </summary>
      public override FSharpFunc<string, string> Invoke(string  arg10) {
        FSharpFunc<string, string> inner = this.clo1.Invoke(arg10);
        return new UtilitiesV4.ce(inner);
      }
    }
    /// <summary>
    /// Pairs the telemetry adapter and the logger adapter of loaded parameters, in that order.
    /// </summary>
    internal sealed class ch : FSharpFunc<LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> {
      [DebuggerNonUserCode]
      internal ch() {
      }
      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV4  p) {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }
    /// <summary>
    /// Turns a reply channel into a GetAdapters request; cc replies on that channel with the
    /// current option.
    /// </summary>
    internal sealed class ci : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, LoadParameterMsgsV4> {
      [DebuggerNonUserCode]
      internal ci() {
      }
      public override LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>  rc) {
        return LoadParameterMsgsV4.NewGetAdapters(rc);
      }
    }
    /// <summary>
    /// Forwards the string, int and string arguments unchanged, in order, to the captured logger's
    /// Error method; the null return is the F# unit value.
    /// </summary>
    internal sealed class cj : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal cj(ILoggerAdapterV1 logger1) {
        this.logger = logger1;
      }
      public override Unit Invoke(string  arg00, int  arg10, string  arg20) {
        this.logger.Error(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Same forwarding as cj, but to the logger's Warn method.
    /// </summary>
    internal sealed class ck : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal ck(ILoggerAdapterV1 logger1) {
        this.logger = logger1;
      }
      public override Unit Invoke(string  arg00, int  arg10, string  arg20) {
        this.logger.Warn(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Same forwarding as cj, but to the logger's Info method.
    /// </summary>
    internal sealed class cl : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal cl(ILoggerAdapterV1 logger1) {
        this.logger = logger1;
      }
      public override Unit Invoke(string  arg00, int  arg10, string  arg20) {
        this.logger.Info(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Same forwarding as cj, but to the logger's Debug method.
    /// </summary>
    internal sealed class cn : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      public ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal cn(ILoggerAdapterV1 logger1) {
        this.logger = logger1;
      }
      public override Unit Invoke(string  arg00, int  arg10, string  arg20) {
        this.logger.Debug(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Keeps only the logger adapter from loaded parameters and drops the telemetry adapter.
    /// </summary>
    internal sealed class cp : FSharpFunc<LoadParametersV4, ILoggerAdapterV1> {
      [DebuggerNonUserCode]
      internal cp() {
      }
      public override ILoggerAdapterV1 Invoke(LoadParametersV4  p) {
        return p.loggerAdapter;
      }
    }
    /// <summary>
    /// Builds the same GetAdapters request as ci.
    /// </summary>
    internal sealed class cq : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, LoadParameterMsgsV4> {
      [DebuggerNonUserCode]
      internal cq() {
      }
      public override LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>  rc) {
        return LoadParameterMsgsV4.NewGetAdapters(rc);
      }
    }
    /// <summary>
    /// Adapts FlattenDeviceTreeV3 as a function value that maps one device to the list that call
    /// returns.
    /// </summary>
    internal sealed class cr : FSharpFunc<DeviceV3, FSharpList<DeviceV3>> {
      [DebuggerNonUserCode]
      internal cr() {
      }
      public override FSharpList<DeviceV3> Invoke(DeviceV3  device) {
        return UtilitiesV3.FlattenDeviceTreeV3(device);
      }
    }
    /// <summary>
    /// Adapts FlattenPropertyTreeV3 as a function value that maps one property to the list that
    /// call returns.
    /// </summary>
    internal sealed class cs : FSharpFunc<DevicePropertyV3, FSharpList<DevicePropertyV3>> {
      [DebuggerNonUserCode]
      internal cs() {
      }
      public override FSharpList<DevicePropertyV3> Invoke(DevicePropertyV3  property) {
        return UtilitiesV3.FlattenPropertyTreeV3(property);
      }
    }
    /// <summary>
    /// Two-argument adapter taking the key first and the device second, matching
    /// FindDeviceTreePropV3; it returns whatever option that lookup gives, None included.
    /// </summary>
    internal sealed class ct : OptimizedClosures.FSharpFunc<string, DeviceV3, FSharpOption<DevicePropertyValueV3>> {
      [DebuggerNonUserCode]
      internal ct() {
      }
      public override FSharpOption<DevicePropertyValueV3> Invoke(string  key, DeviceV3  device) {
        return UtilitiesV3.FindDeviceTreePropV3(key, device);
      }
    }
    /// <summary>
    /// Passes the optional root device through unchanged, so GetServiceTagV3 also decides what a
    /// None root produces.
    /// </summary>
    internal sealed class cu : FSharpFunc<FSharpOption<DeviceV3>, FSharpOption<string>> {
      [DebuggerNonUserCode]
      internal cu() {
      }
      public override FSharpOption<string> Invoke(FSharpOption<DeviceV3>  root) {
        return UtilitiesV3.GetServiceTagV3(root);
      }
    }
    /// <summary>
    /// Captures the reaver adapter so its version is requested each time this is invoked with unit,
    /// not when the closure is created.
    /// </summary>
    internal sealed class cv : FSharpFunc<Unit, FSharpOption<Version>> {
      public IReaverAdapterV4 reaver;
      [DebuggerNonUserCode]
      internal cv(IReaverAdapterV4 reaver1) {
        this.reaver = reaver1;
      }
      public override FSharpOption<Version> Invoke(Unit unitVar) {
        return this.reaver.GetReaverVersion();
      }
    }
    /// <summary>
    /// Wraps DownloadAllowedV1 as a function over the app-state store; the result is Choice1 with
    /// unit or Choice2 with a ChoiceMessage.
    /// </summary>
    internal sealed class cw : FSharpFunc<IAppStateDataStoreAdapterV1, FSharpChoice<Unit, ChoiceMessage>> {
      [DebuggerNonUserCode]
      internal cw() {
      }
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(IAppStateDataStoreAdapterV1  appstate) {
        return UtilitiesV1.DownloadAllowedV1(appstate);
      }
    }
    /// <summary>
    /// Wraps GetProxySettingsV1 so the proxy settings are read from the given app-state store at
    /// call time.
    /// </summary>
    internal sealed class cx : FSharpFunc<IAppStateDataStoreAdapterV1, ProxySettings> {
      [DebuggerNonUserCode]
      internal cx() {
      }
      public override ProxySettings Invoke(IAppStateDataStoreAdapterV1  appstate) {
        return UtilitiesV1.GetProxySettingsV1(appstate);
      }
    }
    /// <summary>
    /// Wraps CreateWebProxyV1; the option result lets callers handle the case where no proxy is
    /// produced.
    /// </summary>
    internal sealed class cy : FSharpFunc<IAppStateDataStoreAdapterV1, FSharpOption<WebProxy>> {
      [DebuggerNonUserCode]
      internal cy() {
      }
      public override FSharpOption<WebProxy> Invoke(IAppStateDataStoreAdapterV1  appstate) {
        return UtilitiesV1.CreateWebProxyV1(appstate);
      }
    }
    /// <summary>
    /// Two-argument adapter taking the URL first and the app-state store second, matching
    /// ETagRequestV1; Choice1 carries a string and Choice2 a ChoiceMessage.
    /// </summary>
    internal sealed class cz : OptimizedClosures.FSharpFunc<string, IAppStateDataStoreAdapterV1, FSharpChoice<string, ChoiceMessage>> {
      [DebuggerNonUserCode]
      internal cz() {
      }
      public override FSharpChoice<string, ChoiceMessage> Invoke(string  url, IAppStateDataStoreAdapterV1  appstate) {
        return UtilitiesV1.ETagRequestV1(url, appstate);
      }
    }
    /// <summary>
    /// Second stage of a curried two-string function, doing the same forwarding as ce.
    /// </summary>
    internal sealed class da : FSharpFunc<string, string> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, string> clo2;
      [DebuggerNonUserCode]
      internal da(FSharpFunc<string, string>  clo21) {
        this.clo2 = clo21;
      }
      public override string Invoke(string  arg20) {
        return this.clo2.Invoke(arg20);
      }
    }
    /// <summary>
    /// Applies the first argument and returns a da waiting for the second, mirroring cf.
    /// </summary>
    internal sealed class db : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public FSharpFunc<string, FSharpFunc<string, string>> clo1;
      [DebuggerNonUserCode]
      internal db(FSharpFunc<string, FSharpFunc<string, string>>  clo11) {
        this.clo1 = clo11;
      }
      public override FSharpFunc<string, string> Invoke(string  arg10) {
        FSharpFunc<string, string> inner = this.clo1.Invoke(arg10);
        return new UtilitiesV4.da(inner);
      }
    }
    /// <summary>
    /// Same adapter-pair projection as ch; df uses it with Option.Map, so a None state yields no
    /// pair.
    /// </summary>
    internal sealed class dd : FSharpFunc<LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> {
      [DebuggerNonUserCode]
      internal dd() {
      }
      public override Tuple<ITelemetryAdapterV1, ILoggerAdapterV1> Invoke(LoadParametersV4  p) {
        return new Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>(p.telemetryAdapter, p.loggerAdapter);
      }
    }
    /// <summary>
    /// Builds the GetAdapters request that df posts to the parameter mailbox.
    /// </summary>
    internal sealed class de : FSharpFunc<FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>, LoadParameterMsgsV4> {
      [DebuggerNonUserCode]
      internal de() {
      }
      public override LoadParameterMsgsV4 Invoke(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV4>>  rc) {
        return LoadParameterMsgsV4.NewGetAdapters(rc);
      }
    }
    /// <summary>
    /// Reads the current parameters and, only if some have been loaded, hands the adapter pair
    /// together with the action, details and addon to eq.
    /// </summary>
    internal sealed class df<T> : OptimizedClosures.FSharpFunc<AddonActionStrings, FSharpOption<string>, T, Unit> {
      [DebuggerNonUserCode]
      internal df() {
      }
      public override Unit Invoke(AddonActionStrings action, FSharpOption<string>  details, T  addon) {
        // The null timeout makes PostAndReply wait until the loop replies on the channel built by
        // de.
        FSharpOption<LoadParametersV4> current = UtilitiesV4.ParameterStateV4.PostAndReply<FSharpOption<LoadParametersV4>>(new UtilitiesV4.de(), (FSharpOption<int>) null);
        FSharpOption<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>> adapters = OptionModule.Map<LoadParametersV4, Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV4.dd(), current);
        // When no parameters have been loaded the option is None, Iterate does nothing, and the
        // call has no effect.
        OptionModule.Iterate<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>>(new UtilitiesV4.eq<T>(action, details, addon), adapters);
        return null;
      }
    }
    /// <summary>
    /// Same Error forwarding as cj.
    /// </summary>
    internal sealed class dg : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal dg(ILoggerAdapterV1 logger1) {
        this.logger = logger1;
      }
      public override Unit Invoke(string  arg00, int  arg10, string  arg20) {
        this.logger.Error(arg00, arg10, arg20);
        return null;
      }
    }
    /// <summary>
    /// Same Warn forwarding as ck.
    /// </summary>
    internal sealed class dh : OptimizedClosures.FSharpFunc<string, int, string, Unit> {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public ILoggerAdapterV1 logger;
      [DebuggerNonUserCode]
      internal dh(ILoggerAdapterV1 logger1) {
        this.logger = logger1;
      }
      public override Unit Invoke(string  arg00, int  arg10, string  arg20) {
        this.logger.Warn(arg00, arg10, arg20);
        return null;
      }
    }
  }
}
