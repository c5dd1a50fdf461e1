/*
 * Downloads a file from a URL into a cache folder and decides, from a stored entity tag, whether
 * to start fresh, resume a partial copy or discard the cache. CheckDownloadAllowed first binds
 * DownloadAllowedV1 to RequestETag, which binds ETagRequestV1 to HandleETag. HandleETag reads the
 * tag stored under etagKey and picks FirstDownload when none exists, or CompareETagDownload
 * otherwise; CompareETagDownload resumes in place on a matching tag or hands over to
 * ReplaceCachedDownload on a changed one. Every step returns a Choice whose second case carries a
 * ChoiceMessage failure, and the steps are chained through the either builder's Bind.
 * ApplyFirstArgument and ApplySecondArgument split a curried two-string formatter into two
 * single-argument calls.
 */
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.CompilerServices;
using static Addon.Common.Utilities;
using static Addon.Common.UtilitiesV1;
namespace Addon.Common {
  public static partial class UtilitiesV3 {
    internal sealed partial class ReplaceCachedDownload<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> {
      /// <summary>
      /// Runs when a stored tag exists but differs from the server's tag. The cached folder is
      /// discarded, the new tag is recorded, and then the same length check and resume path as the
      /// matched case follows, using DownloadFileWithProxy.
      /// </summary>
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
        {
                // The cached folder is removed only if it exists, so a first run on a clean disk
                // skips both the delete and its telemetry or log entry.
                if (Directory.Exists(basePath))
                  {
                    // trackAction picks the route for the delete notice: telemetry receives the
                    // action, the path as its details and the addon, while otherwise the same
                    // action and path are written as one Info log line such as "FileDelete:
                    // <basePath>".
                    if (trackAction)
                      {
                        telemetryFunction.Invoke(AddonActionStrings.FileDelete).Invoke(FSharpOption<string>.Some(basePath)).Invoke(addon);
                      }
                    else
                      {
                        logFunction.Invoke(addon).Invoke(LogLevel.Info).Invoke(String.Format("{0}: {1}", AddonActionStrings.FileDelete.ToString(), basePath));
                      }
                    // The recursive flag lets the delete succeed on a non-empty folder; without it
                    // Directory.Delete throws when files remain. The folder is recreated further
                    // down before any length check.
                    System.IO.Directory.Delete(basePath, true);
                  }
                // Both Debug lines record the key and the new tag before they are stored, which
                // makes a later tag mismatch traceable in the log.
                logFunction.Invoke(addon).Invoke(LogLevel.Debug).Invoke(String.Format("appstate key: {0}", etagKey));
                logFunction.Invoke(addon).Invoke(LogLevel.Debug).Invoke(String.Format("captured etag: {0}", _arg2));
                // The new tag is stored before the transfer starts. If the transfer then fails,
                // the next run finds a matching tag and takes the resume path in
                // CompareETagDownload instead of deleting the folder again.
                appstate.AddEntry(etagKey, _arg2);
                // The either builder is captured once so the final result can be handed back
                // through its ReturnFrom.
                var expr = either;
                FSharpChoice<Unit, ChoiceMessage> output;
                try {
                  // This one request object serves only for the length probe below; the resume
                  // step receives the URL and the proxy and builds its own request.
                  var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(downloadUrl);
                  request.UserAgent = "MelvaTo Addon";
                  var proxy = CreateWebProxyV1(appstate);
                  // The proxy option is applied only when CreateWebProxyV1 returns Some; with None
                  // the request keeps its default proxy settings. The same option is passed on to
                  // the resume step so both requests use the same route.
                  OptionModule.Iterate(FuncConvert.ToFSharpFunc<WebProxy>(webProxy => { request.Proxy = webProxy; }), proxy);
                  // CreateDirectory does nothing when the folder already exists, and it restores
                  // the folder just deleted above.
                  System.IO.Directory.CreateDirectory(basePath);
                  FSharpChoice<long, ChoiceMessage> startBytes;
                  // An existing file's length becomes the resume offset; with no file the offset
                  // is 0, which makes the resume step fetch from the start.
                  if (File.Exists(filepath))
                    {
                      try {
                        var length = new FileInfo(filepath).Length;
                        startBytes = FSharpChoice<long, ChoiceMessage>.NewChoice1Of2(length);
                      } catch (Exception ex) {
                        // RuntimeWrappedException is unwrapped so that a thrown non-Exception
                        // object is reported through its wrapped value, matching the outer
                        // handler.
                        var exn = ex is global::System.Runtime.CompilerServices.RuntimeWrappedException ? ((global::System.Runtime.CompilerServices.RuntimeWrappedException)ex).WrappedException : ex;
                        var exception = (Exception)exn;
                        // A failure to read the length is turned into a failure value instead of
                        // being rethrown, so it reaches the caller through the same Choice as
                        // every other error.
                        startBytes = FSharpChoice<long, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(exception, "failure_download_resume_helper")));
                      }
                    }
                  else
                    {
                      startBytes = FSharpChoice<long, ChoiceMessage>.NewChoice1Of2(0L);
                    }
                  // A full GET is issued here only to read ContentLength. Its response is closed
                  // unread, and the actual transfer happens in a separate request inside the
                  // resume step. ContentLength is -1 when the server omits it, which never
                  // equals a file length, so the resume step then always runs.
                  long contentLengthTotal;
                  using (var lengthResponse = request.GetResponse()) contentLengthTotal = lengthResponse.ContentLength;
                  // Only a successfully read length takes part in the comparison; a failed read
                  // skips straight to returning its message.
                  if (startBytes.IsChoice1Of2)
                    {
                      var existingBytes = ((FSharpChoice<long, ChoiceMessage>.Choice1Of2)startBytes).Item;
                      // Worked example: a 400-byte file against a ContentLength of 1000 resumes at
                      // offset 400, while a 1000-byte file against 1000 returns success with no
                      // transfer at all.
                      if (existingBytes != contentLengthTotal)
                        {
                          // DownloadFileWithProxy receives the existing length as its start
                          // offset, and its own Choice result becomes this method's result
                          // unchanged.
                          FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> resume = new DownloadFileWithProxy<T>(addon, downloadUrl, filepath, trackAction, telemetryFunction, logFunction, proxy, existingBytes);
                          output = resume.Invoke((Unit)null);
                        }
                      else
                        {
                          output = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2((Unit)null);
                        }
                    }
                  else
                    {
                      // The stored failure message is passed through as is, keeping the
                      // "failure_download_resume_helper" tag set where the length read failed.
                      var failure = (FSharpChoice<long, ChoiceMessage>.Choice2Of2)startBytes;
                      var message = failure.Item;
                      output = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(message);
                    }
                } catch (Exception ex) {
                  // Any exception from creating the request, the length probe, directory work or
                  // the resume step ends here and becomes an Except message with the same tag, so
                  // callers never see a thrown exception from this block.
                  var exn = ex is global::System.Runtime.CompilerServices.RuntimeWrappedException ? ((global::System.Runtime.CompilerServices.RuntimeWrappedException)ex).WrappedException : ex;
                  var exception = (Exception)exn;
                  output = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(exception, "failure_download_resume_helper")));
                }
                // ReturnFrom hands the already built Choice back through the builder without
                // wrapping it again.
                return expr.ReturnFrom(output);
              }
        }

    /// <summary>
    /// Handles the case where a tag is already stored. It compares the stored tag with the server's
    /// tag, resumes the cached file on a match, and on a mismatch delegates to
    /// ReplaceCachedDownload, which clears the cache first.
    /// </summary>
    [Serializable] internal sealed class CompareETagDownload<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> {
      public T addon;
      public string downloadUrl;
      public string basePath;
      public string filepath;
      public string etagKey;
      public IAppStateDataStoreAdapterV1 appstate;
      public bool trackAction;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
      /// <summary>
      /// The tag the server returned for downloadUrl on this run.
      /// </summary>
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public string etag;
      /// <summary>
      /// The tag read from app state under etagKey; HandleETag constructs this class only when that
      /// value is not null.
      /// </summary>
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpOption<string> matchValue;
      [DebuggerNonUserCode]
      internal CompareETagDownload(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction, string etag, FSharpOption<string> matchValue)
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
                this.etag = etag;
                this.matchValue = matchValue;
              }
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
        {
                FSharpOption<string> storedOption = matchValue;
                // Reading Value needs no check here, because HandleETag routes a null (F# None)
                // entry to FirstDownload and never builds this class with it.
                var storedEtag = storedOption.Value;
                // Ordinal comparison treats tags as exact byte-for-byte strings: tags that differ
                // only in letter case count as different and send control to the replace path.
                if (String.Equals(storedEtag, etag, StringComparison.Ordinal))
                  {
                    var expr = either;
                    FSharpChoice<Unit, ChoiceMessage> input;
                    try {
                      // The steps below repeat the changed-tag path without the delete and without
                      // storing a tag, because the stored tag already equals the server's.
                      var request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(downloadUrl);
                      request.UserAgent = "MelvaTo Addon";
                      var proxy = CreateWebProxyV1(appstate);
                      OptionModule.Iterate(FuncConvert.ToFSharpFunc<WebProxy>(webProxy => { request.Proxy = webProxy; }), proxy);
                      // The folder may have been removed by hand since the tag was stored;
                      // creating it keeps the later download from failing on a missing directory.
                      System.IO.Directory.CreateDirectory(basePath);
                      FSharpChoice<long, ChoiceMessage> startBytes;
                      if (File.Exists(filepath))
                        {
                          try {
                            var length = new FileInfo(filepath).Length;
                            startBytes = FSharpChoice<long, ChoiceMessage>.NewChoice1Of2(length);
                          } catch (Exception ex) {
                            var exn = ex is global::System.Runtime.CompilerServices.RuntimeWrappedException ? ((global::System.Runtime.CompilerServices.RuntimeWrappedException)ex).WrappedException : ex;
                            var exception = (Exception)exn;
                            startBytes = FSharpChoice<long, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(exception, "failure_download_resume_helper")));
                          }
                        }
                      else
                        {
                          // A matching tag with no file on disk yields offset 0, so the whole file
                          // is downloaded while the stored tag stays as it is.
                          startBytes = FSharpChoice<long, ChoiceMessage>.NewChoice1Of2(0L);
                        }
                      long contentLengthTotal;
                      using (var lengthResponse = request.GetResponse()) contentLengthTotal = lengthResponse.ContentLength;
                      if (startBytes.IsChoice1Of2)
                        {
                          var existingBytes = ((FSharpChoice<long, ChoiceMessage>.Choice1Of2)startBytes).Item;
                          // Same rule as the changed-tag path, where equal lengths mean the file
                          // is taken as complete, and the same DownloadFileWithProxy step resumes.
                          if (existingBytes != contentLengthTotal)
                            {
                              FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> resume = new DownloadFileWithProxy<T>(addon, downloadUrl, filepath, trackAction, telemetryFunction, logFunction, proxy, existingBytes);
                              input = resume.Invoke((Unit)null);
                            }
                          else
                            {
                              input = FSharpChoice<Unit, ChoiceMessage>.NewChoice1Of2((Unit)null);
                            }
                        }
                      else
                        {
                          // A failed length read is returned as is, with no download attempted.
                          var failure = (FSharpChoice<long, ChoiceMessage>.Choice2Of2)startBytes;
                          var message = failure.Item;
                          input = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(message);
                        }
                    } catch (Exception ex) {
                      var exn = ex is global::System.Runtime.CompilerServices.RuntimeWrappedException ? ((global::System.Runtime.CompilerServices.RuntimeWrappedException)ex).WrappedException : ex;
                      var exception = (Exception)exn;
                      // Errors are caught and tagged exactly as on the changed-tag path, so both
                      // paths report failures the same way.
                      input = FSharpChoice<Unit, ChoiceMessage>.NewChoice2Of2(ChoiceMessage.NewExcept(new Tuple<Exception, string>(exception, "failure_download_resume_helper")));
                    }
                    return expr.ReturnFrom(input);
                  }
                else
                  {
                    // The server's tag goes in last; ReplaceCachedDownload stores it under etagKey
                    // after clearing the old folder.
                    FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> clo = new ReplaceCachedDownload<T>(addon, downloadUrl, basePath, filepath, etagKey, appstate, trackAction, telemetryFunction, logFunction, etag);
                    return clo.Invoke((Unit)null);
                  }
              }
        }

    /// <summary>
    /// Receives the server's tag from ETagRequestV1 and decides between a first download and a
    /// comparison against the stored tag. All other fields are carried unchanged into whichever
    /// step it builds.
    /// </summary>
    [Serializable] internal sealed class HandleETag<T> : FSharpFunc<string, FSharpChoice<Unit, ChoiceMessage>> {
      public T addon;
      public string downloadUrl;
      public string basePath;
      public string filepath;
      public string etagKey;
      public IAppStateDataStoreAdapterV1 appstate;
      public bool trackAction;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
      [DebuggerNonUserCode]
      internal HandleETag(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(string etag)
        {
                // RequestEntry yields an F# option, where None appears as null, so the null test
                // below is the "no tag stored yet" case.
                var matchValue = appstate.RequestEntry(etagKey);
                FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> clo;
                if (matchValue == null)
                  {
                    // With no stored tag, the server's tag is handed to FirstDownload, which gets
                    // it along with every captured setting.
                    clo = new FirstDownload<T>(addon, downloadUrl, basePath, filepath, etagKey, appstate, trackAction, telemetryFunction, logFunction, etag);
                    return clo.Invoke((Unit)null);
                  }
                else
                  {
                    // Both tags travel on so the next step can compare them without another
                    // app-state lookup.
                    clo = new CompareETagDownload<T>(addon, downloadUrl, basePath, filepath, etagKey, appstate, trackAction, telemetryFunction, logFunction, etag, matchValue);
                    return clo.Invoke((Unit)null);
                  }
              }
        }

    [Serializable] internal sealed class RequestETag<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> {
      public T addon;
      public string downloadUrl;
      public string basePath;
      public string filepath;
      public string etagKey;
      public IAppStateDataStoreAdapterV1 appstate;
      public bool trackAction;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
      [DebuggerNonUserCode]
      internal RequestETag(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
        {
                // Bind runs HandleETag only when ETagRequestV1 succeeds; a failed tag request
                // returns its ChoiceMessage directly and nothing is written to disk.
                return either.Bind<string, ChoiceMessage, Unit>(ETagRequestV1(downloadUrl, appstate), (FSharpFunc<string, FSharpChoice<Unit, ChoiceMessage>>)
                  new HandleETag<T>(addon, downloadUrl, basePath, filepath, etagKey, appstate, trackAction, telemetryFunction, logFunction));
              }
        }

    [Serializable] internal sealed class CheckDownloadAllowed<T> : FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>> {
      public T addon;
      public string downloadUrl;
      public string basePath;
      public string filepath;
      public string etagKey;
      public IAppStateDataStoreAdapterV1 appstate;
      public bool trackAction;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction;
      [DebuggerNonUserCode]
      internal CheckDownloadAllowed(T addon, string downloadUrl, string basePath, string filepath, string etagKey, IAppStateDataStoreAdapterV1 appstate, bool trackAction, FSharpFunc<AddonActionStrings, FSharpFunc<FSharpOption<string>, FSharpFunc<T, Unit>>> telemetryFunction, FSharpFunc<T, FSharpFunc<LogLevel, FSharpFunc<string, Unit>>> logFunction)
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
      public override FSharpChoice<Unit, ChoiceMessage> Invoke(Unit unitVar)
        {
                // DownloadAllowedV1 acts as a gate: when it returns a failure, no tag request is
                // made and that failure is the final result of the whole chain.
                return either.Bind<Unit, ChoiceMessage, Unit>(DownloadAllowedV1(appstate), (FSharpFunc<Unit, FSharpChoice<Unit, ChoiceMessage>>)
                  new RequestETag<T>(addon, downloadUrl, basePath, filepath, etagKey, appstate, trackAction, telemetryFunction, logFunction));
              }
        }

    /// <summary>
    /// Holds a formatter that already has its first argument and applies the second one on request.
    /// </summary>
    [Serializable] internal sealed class ApplySecondArgument : FSharpFunc<string, string> {
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<string, string> formatter;
      [DebuggerNonUserCode]
      internal ApplySecondArgument(FSharpFunc<string, string> formatter)
        {
                this.formatter = formatter;
              }
      public override string Invoke(string second)
        {
                // The result is whatever the captured formatter returns for the second string; no
                // further processing happens here.
                return formatter.Invoke(second);
              }
        }

    /// <summary>
    /// Wraps a curried two-string formatter so each argument is applied in its own call. For
    /// example, calling it with "a" and then the result with "b" yields formatter "a" "b".
    /// </summary>
    [Serializable] internal sealed class ApplyFirstArgument : FSharpFunc<string, FSharpFunc<string, string>> {
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpFunc<string, FSharpFunc<string, string>> formatter;
      [DebuggerNonUserCode]
      internal ApplyFirstArgument(FSharpFunc<string, FSharpFunc<string, string>> formatter)
        {
                this.formatter = formatter;
              }
      public override FSharpFunc<string, string> Invoke(string first)
        {
                // Applying only the first string gives a one-argument function, which is wrapped
                // so the second string can be supplied later.
                FSharpFunc<string, string> partial = formatter.Invoke(first);
                return new ApplySecondArgument(partial);
              }
        }

    [Serializable] internal sealed partial class TrackEventWithAdapters<T> : FSharpFunc<Tuple<ITelemetryAdapterV1, ILoggerAdapterV1>, Unit> {
      /// <summary>
      /// The action, optional details and addon are captured when the object is built, so invoking
      /// it with a telemetry and logger adapter pair needs no further arguments.
      /// </summary>
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public AddonActionStrings action;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public FSharpOption<string> details;
      [DebuggerBrowsable(global::System.Diagnostics.DebuggerBrowsableState.Never)] public T addon;
      [DebuggerNonUserCode]
      internal TrackEventWithAdapters(AddonActionStrings action, FSharpOption<string> details, T addon)
        {
                this.action = action;
                this.details = details;
                this.addon = addon;
              }
    }
  }
}
