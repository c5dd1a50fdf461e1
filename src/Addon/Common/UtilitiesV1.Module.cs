/*
 * Version 1 helpers read app-state entries through IAppStateDataStoreAdapterV1 and turn them into
 * download decisions, proxy settings and server tag lookups, each returning a Choice instead of
 * throwing. CreateWebProxyV1 builds on GetProxySettingsV1, and ETagRequestV1 sends its HEAD
 * request through that proxy. A mailbox agent, started once when the class is initialised, holds
 * the LoadParametersV1 value loaded most recently: a Load message replaces that value and a
 * GetAdapters message replies with it. The loop passes the value on as a parameter of each new
 * iteration rather than keeping it in a mutable field. The mailbox handles one message at a time,
 * in arrival order, so a GetAdapters posted after a Load sees that Load.
 */
using System;
using System.Diagnostics;
using System.Net;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Control;
using Microsoft.FSharp.Core;
using static Addon.Common.Utilities;

namespace Addon.Common
{
    [CompilationMapping(SourceConstructFlags.Module)]
    public static partial class UtilitiesV1
    {
        /// <summary>
        /// The agent is started during static initialisation, so it exists before any caller can
        /// post to it. It answers GetAdapters with None until the first Load arrives.
        /// </summary>
        internal static readonly FSharpMailboxProcessor<LoadParameterMsgs> parameterStateV1 = FSharpMailboxProcessor<LoadParameterMsgs>.Start(new ParameterStateV1Body(), null);

        /// <summary>
        /// The mailbox that holds the V1 adapters; Load replaces them and GetAdapters reads them.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.Value)]
        public static FSharpMailboxProcessor<LoadParameterMsgs> ParameterStateV1
        {
            get
            {
                return parameterStateV1;
            }
        }

        /// <summary>
        /// Delay defers building the receive until the async runs, so each recursive call only
        /// describes the next iteration.
        /// </summary>
        internal static FSharpAsync<T> ParameterLoopV1<T>(FSharpMailboxProcessor<LoadParameterMsgs> inbox, FSharpOption<LoadParametersV1> parameters)
        {
            return ExtraTopLevelOperators.DefaultAsyncBuilder.Delay<T>(new ParameterLoopV1Body<T>(inbox, parameters));
        }

        /// <summary>
        /// Downloads are allowed unless the app state holds "download.allowed" = "false".
        /// </summary>
        public static FSharpChoice<Unit, ChoiceMessage> DownloadAllowedV1(IAppStateDataStoreAdapterV1 appstate)
        {
            // Only the exact, case-sensitive value false blocks the download. A missing entry,
            // False, or any other text lets it go ahead.
            FSharpOption<string> allowed = appstate.RequestEntry("download.allowed");
            if (allowed != null && allowed.Value == "false")
            {
                return FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewDoNotTrigger(new Tuple<string, FSharpOption<string>>("download_not_allowed", null)));
            }
            return FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2(null);
        }

        /// <summary>
        /// Each of the three keys is read separately, and each may be absent on its own.
        /// </summary>
        public static ProxySettings GetProxySettingsV1(IAppStateDataStoreAdapterV1 appstate)
        {
            return new ProxySettings(appstate.RequestEntry("proxy.address"), appstate.RequestEntry("proxy.username"), appstate.RequestEntry("proxy.password"));
        }

        /// <summary>
        /// No proxy without an address; credentials are set only when a user name is stored.
        /// </summary>
        public static FSharpOption<WebProxy> CreateWebProxyV1(IAppStateDataStoreAdapterV1 appstate)
        {
            ProxySettings settings = GetProxySettingsV1(appstate);
            if (settings.address == null)
            {
                return null;
            }
            // WebProxy parses the address as a URI here. An address it cannot parse throws, and
            // ETagRequestV1 catches that as failure_etag_request.
            WebProxy proxy = new WebProxy(settings.address.Value);
            if (settings.username != null)
            {
                // A user name without a stored password gives a credential with a null password. A
                // password without a user name is ignored.
                proxy.Credentials = new NetworkCredential(settings.username.Value, settings.password == null ? null : settings.password.Value);
            }
            return FSharpOption<WebProxy>.Some(proxy);
        }

        /// <summary>
        /// Asks the server for the file's version tag with a HEAD request; no exception crosses
        /// this call.
        /// </summary>
        [CompilationArgumentCounts(new int[] { 1, 1 })]
        public static FSharpChoice<string, ChoiceMessage> ETagRequestV1(string url, IAppStateDataStoreAdapterV1 appstate)
        {
            try
            {
                // The cast throws for a URL whose scheme does not create an HttpWebRequest, and
                // that exception also ends in the catch below.
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
                request.Method = "HEAD";
                request.UserAgent = "MelvaTo Addon";
                // The proxy setter runs only when a proxy was built. Otherwise the request keeps
                // its default proxy handling.
                OptionModule.Iterate<WebProxy>(new UtilitiesV3.SetRequestProxy(request), CreateWebProxyV1(appstate));
                // GetResponse throws a WebException for error status codes, so only a successful
                // response reaches the header check. The using block disposes the response on
                // every path out.
                using (WebResponse response = request.GetResponse())
                {
                    string etag = response.Headers[HttpResponseHeader.ETag];
                    if (etag == null)
                    {
                        return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewAction(new Tuple<AddonActionStrings, FSharpOption<string>>(AddonActionStrings.Parsing, FSharpOption<string>.Some("etag_missing"))));
                    }
                    // The tag is returned exactly as the header gives it, with any quotes the
                    // server sent, so stored tags must be compared as raw strings.
                    return FSharpChoice<string, ChoiceMessage>.NewChoice1Of2(etag);
                }
            }
            catch (Exception ex)
            {
                return FSharpChoice<string, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(ex, "failure_etag_request")));
            }
        }

        /// <summary>
        /// There are only two cases and the constructor is internal, so the message loop can treat
        /// anything that is not GetAdapters as a Load.
        /// </summary>
        [CompilationMapping(SourceConstructFlags.SumType)]
        public abstract class LoadParameterMsgs
        {
            internal LoadParameterMsgs()
            {
            }

            [CompilationMapping(SourceConstructFlags.UnionCase, 0)]
            public static LoadParameterMsgs NewLoad(LoadParametersV1 item)
            {
                return new LoadParameterMsgs.Load(item);
            }

            /// <summary>
            /// The caller waits on this channel, so it must be answered. The loop replies before it
            /// waits for the next message.
            /// </summary>
            [CompilationMapping(SourceConstructFlags.UnionCase, 1)]
            public static LoadParameterMsgs NewGetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> item)
            {
                return new LoadParameterMsgs.GetAdapters(item);
            }

            public class Load : LoadParameterMsgs
            {
                internal readonly LoadParametersV1 item;

                internal Load(LoadParametersV1 item)
                {
                    this.item = item;
                }
            }

            public class GetAdapters : LoadParameterMsgs
            {
                internal readonly FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> item;

                internal GetAdapters(FSharpAsyncReplyChannel<FSharpOption<LoadParametersV1>> item)
                {
                    this.item = item;
                }
            }
        }

        /// <summary>
        /// Body of the mailbox agent: the loop starts with no parameters loaded.
        /// </summary>
        internal sealed class ParameterStateV1Body : FSharpFunc<FSharpMailboxProcessor<LoadParameterMsgs>, FSharpAsync<Unit>>
        {
            public override FSharpAsync<Unit> Invoke(FSharpMailboxProcessor<LoadParameterMsgs> inbox)
            {
                return UtilitiesV1.ParameterLoopV1<Unit>(inbox, null);
            }
        }

        /// <summary>
        /// Handles one message: GetAdapters replies with the parameters held now, Load replaces them.
        /// </summary>
        internal sealed class ParameterLoopV1Step<T> : FSharpFunc<LoadParameterMsgs, FSharpAsync<T>>
        {
            public FSharpMailboxProcessor<LoadParameterMsgs> inbox;
            public FSharpOption<LoadParametersV1> parameters;

            [DebuggerNonUserCode]
            internal ParameterLoopV1Step(FSharpMailboxProcessor<LoadParameterMsgs> inbox, FSharpOption<LoadParametersV1> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<T> Invoke(LoadParameterMsgs message)
            {
                // The reply carries the parameters held before this message, and the state passes
                // on unchanged.
                if (message is LoadParameterMsgs.GetAdapters)
                {
                    ((LoadParameterMsgs.GetAdapters)message).item.Reply(this.parameters);
                    return UtilitiesV1.ParameterLoopV1<T>(this.inbox, this.parameters);
                }
                // A later Load simply replaces the earlier one, with no merging.
                return UtilitiesV1.ParameterLoopV1<T>(this.inbox, FSharpOption<LoadParametersV1>.Some(((LoadParameterMsgs.Load)message).item));
            }
        }

        internal sealed class ParameterLoopV1Body<T> : FSharpFunc<Unit, FSharpAsync<T>>
        {
            public FSharpMailboxProcessor<LoadParameterMsgs> inbox;
            public FSharpOption<LoadParametersV1> parameters;

            [DebuggerNonUserCode]
            internal ParameterLoopV1Body(FSharpMailboxProcessor<LoadParameterMsgs> inbox, FSharpOption<LoadParametersV1> parameters)
            {
                this.inbox = inbox;
                this.parameters = parameters;
            }

            public override FSharpAsync<T> Invoke(Unit unitVar)
            {
                // Receive with no timeout waits as long as needed for the next message, then hands
                // it to the step, which returns the next iteration.
                return ExtraTopLevelOperators.DefaultAsyncBuilder.Bind<LoadParameterMsgs, T>(this.inbox.Receive(null), new ParameterLoopV1Step<T>(this.inbox, this.parameters));
            }
        }
    }
}
