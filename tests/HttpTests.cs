/*
 * Integration tests that run the V3 and V4 HTTP helpers against a local HttpListener server. Each
 * test instance starts a FileServer on a free loopback port and loads it with files and ETags. It
 * also creates its own state, recorder and downloader, and posts the recorder to the V1, V3 and V4
 * parameter mailboxes. Each test then calls both versions with the same inputs and checks the
 * returned choice, files under a per-instance temp folder, state entries, recorder lines and the
 * server's request log. Dispose stops the server and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Addon.Common;
using Addon.Interfaces.V3;
using Addon.Interfaces.V4;
using AddOn.Interfaces.V1;
using Microsoft.FSharp.Core;
using Xunit;
using static Addon.Common.Utilities;

namespace BIOSConnect.Variable.Delete.Tests
{
  /// <summary>Serves files on 127.0.0.1 with an ETag each and byte ranges, and logs every request.</summary>
  public sealed class FileServer : IDisposable
  {
    private readonly HttpListener listener = new HttpListener();
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    public readonly Dictionary<string, string> Tags = new Dictionary<string, string>();
    public readonly List<string> Requests = new List<string>();
    /// <summary>
    /// The port is picked when the field initializes, before the constructor registers this URL as
    /// the listener prefix.
    /// </summary>
    public readonly string Url = "http://127.0.0.1:" + FreePort() + "/";

    public FileServer()
    {
      listener.Prefixes.Add(Url);
      listener.Start();
      // Serve runs on the thread pool without being awaited, and its loop ends when Dispose closes
      // the listener.
      Task.Run(Serve);
    }

    /// <summary>
    /// Binding to port 0 makes the OS choose a free port, which is read and released. Tests also
    /// use it to get a URL where nothing listens.
    /// </summary>
    public static int FreePort()
    {
      TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
      probe.Start();
      int port = ((IPEndPoint)probe.LocalEndpoint).Port;
      probe.Stop();
      return port;
    }

    /// <summary>
    /// Handles one request at a time and logs each as "METHOD path" plus any Range header, for
    /// example "GET file.bin bytes=10-".
    /// </summary>
    private async Task Serve()
    {
      while (listener.IsListening)
      {
        HttpListenerContext context;
        // GetContextAsync throws once the listener is closed, which ends the loop.
        try { context = await listener.GetContextAsync(); }
        catch (Exception) { return; }
        string path = context.Request.Url.AbsolutePath.TrimStart('/');
        string range = context.Request.Headers["Range"];
        // Requests is written from this serving task, not from the test thread.
        lock (Requests) Requests.Add(context.Request.HttpMethod + " " + path + (range == null ? "" : " " + range));
        HttpListenerResponse response = context.Response;
        // An unknown path gets an empty 404, which the downloader turns into None.
        if (!Files.TryGetValue(path, out byte[] body))
        {
          response.StatusCode = 404;
          response.Close();
          continue;
        }
        // Files with no Tags entry are served without an ETag header.
        if (Tags.TryGetValue(path, out string tag)) response.Headers["ETag"] = tag;
        // Only open-ended ranges "bytes=N-" are parsed: for "bytes=10-" on the 150-byte Content,
        // from is 10, Content-Range is "bytes 10-149/150" and the length is 140.
        int from = range == null ? 0 : int.Parse(range.Substring("bytes=".Length).TrimEnd('-'));
        if (range != null)
        {
          response.StatusCode = 206;
          response.Headers["Content-Range"] = "bytes " + from + "-" + (body.Length - 1) + "/" + body.Length;
        }
        response.ContentLength64 = body.Length - from;
        // HEAD gets the headers and length but no body.
        if (context.Request.HttpMethod != "HEAD") response.OutputStream.Write(body, from, body.Length - from);
        response.Close();
      }
    }

    public void Dispose() { listener.Close(); }
  }

  /// <summary>A downloader that does a real GET; None for any failure status.</summary>
  public sealed class HttpDownloader : IDownloaderV1
  {
    /// <summary>
    /// Counts every call, whether or not it succeeds, so tests can show when a cached result
    /// skipped a download.
    /// </summary>
    public int Calls;

    public FSharpOption<byte[]> DownloadByteArray(Uri uri)
    {
      Calls++;
      using (HttpClient client = new HttpClient())
      {
        // Blocks on the request, and a new client is made for each call.
        HttpResponseMessage response = client.GetAsync(uri).Result;
        return response.IsSuccessStatusCode ? FSharpOption<byte[]>.Some(response.Content.ReadAsByteArrayAsync().Result) : null;
      }
    }
  }

  public class HttpTests : IDisposable
  {
    private static readonly byte[] Content = Encoding.ASCII.GetBytes(string.Concat(Enumerable.Range(0, 20).Select(i => "line " + i + "\n")));
    private readonly FileServer server = new FileServer();
    private readonly MemoryAppState state = new MemoryAppState();
    private readonly Recorder recorder = new Recorder();
    private readonly HttpDownloader downloader = new HttpDownloader();
    /// <summary>
    /// xUnit builds a new instance per test, so each test gets its own temp folder and server.
    /// </summary>
    private readonly string basePath = Path.Combine(Path.GetTempPath(), "addon-tests-" + Guid.NewGuid().ToString("N"));

    public HttpTests()
    {
      server.Files["file.bin"] = Content;
      server.Tags["file.bin"] = "\"v1\"";
      server.Files["untagged.bin"] = Content;
      // The row " abc1234 " has spaces and lower case, and the CSV test expects "ABC1234" to match
      // it.
      server.Files["tags.csv"] = Encoding.ASCII.GetBytes("Model,Tag\nLatitude, abc1234 \nOptiplex,XYZ9876\n");
      server.Tags["tags.csv"] = "\"c1\"";
      // Posts the recorder to every mailbox so telemetry and logs from the code under test land in
      // this instance's recorder.
      UtilitiesV1.ParameterStateV1.Post(UtilitiesV1.LoadParameterMsgs.NewLoad(new LoadParametersV1(recorder, recorder)));
      UtilitiesV3.ParameterStateV3.Post(UtilitiesV3.LoadParameterMsgsV3.NewLoad(new LoadParametersV3(recorder, recorder)));
      UtilitiesV4.ParameterStateV4.Post(UtilitiesV4.LoadParameterMsgsV4.NewLoad(new LoadParametersV4(recorder, recorder)));
    }

    public void Dispose()
    {
      server.Dispose();
      if (Directory.Exists(basePath)) Directory.Delete(basePath, true);
    }

    /// <summary>
    /// Unwraps the error case and asserts its ChoiceMessage subtype.
    /// </summary>
    private static T Failure<T>(FSharpChoice<string, ChoiceMessage> choice) where T : ChoiceMessage
    {
      return Assert.IsType<T>(Check.Fail(choice));
    }

    [Fact]
    public void ETagRequestGivesTheServersTag()
    {
      // Both versions take the URL and then the state store, and the same checks run for each.
      foreach (var etag in new[] { UtilitiesV3.ETagRequestV3, UtilitiesV4.ETagRequestV4 })
      {
        Assert.Equal("\"v1\"", Check.Ok(etag.Invoke(server.Url + "file.bin").Invoke(state)));
        ChoiceMessage.Action missing = Failure<ChoiceMessage.Action>(etag.Invoke(server.Url + "untagged.bin").Invoke(state));
        Assert.Equal((AddonActionStrings.Parsing, "etag_missing"), (missing.Item.Item1, missing.Item.Item2.Value));
        // Nothing listens on a freshly freed port, so the request fails and comes back as Except.
        Failure<ChoiceMessage.Except>(etag.Invoke("http://127.0.0.1:" + FileServer.FreePort() + "/file.bin").Invoke(state));
      }
      // The ETag is read with HEAD only. The failed request never reaches this server.
      Assert.All(server.Requests, request => Assert.StartsWith("HEAD ", request));
    }

    /// <summary>
    /// Counts established TCP connections whose remote port is the server's, that is, client-side
    /// connections to it.
    /// </summary>
    private int OpenConnections()
    {
      int port = new Uri(server.Url).Port;
      return IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections().Count(c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established);
    }

    private FSharpChoice<Unit, ChoiceMessage> Download(int version, bool trackAction)
    {
      string filepath = Path.Combine(basePath, "file.bin");
      return version == 3
        ? UtilitiesV3.DownloadWithResumeV3(new TestAddon(), server.Url + "file.bin", basePath, filepath, "file.etag", state, trackAction)
        : UtilitiesV4.DownloadWithResumeV3(new TestAddon(), server.Url + "file.bin", basePath, filepath, "file.etag", state, trackAction);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void DownloadWithResumeFetchesResumesAndReplaces(int version)
    {
      // Four stages: a fresh download, a resume from a partial file, an unchanged ETag, and a
      // changed ETag.
      string filepath = Path.Combine(basePath, "file.bin");
      // With no file and no stored tag, the whole file is fetched, the tag is saved under
      // "file.etag" and DownloadComplete is tracked.
      Check.Ok(Download(version, true));
      Assert.Equal(Content, File.ReadAllBytes(filepath));
      Assert.Equal("\"v1\"", state.Entries["file.etag"]);
      Assert.Contains("track test.addon 7 DownloadComplete " + server.Url + "file.bin", recorder.Lines);

      // Truncating to 10 bytes makes the next call request "bytes=10-". With trackAction false,
      // events go to the info log instead of telemetry.
      File.WriteAllBytes(filepath, Content.Take(10).ToArray());
      Check.Ok(Download(version, false));
      Assert.Equal(Content, File.ReadAllBytes(filepath));
      Assert.Equal("GET file.bin bytes=10-", server.Requests.Last());
      Assert.Contains("info test.addon 7 DownloadStart: " + server.Url + "file.bin", recorder.Lines);

      // Clearing both logs isolates the next call, which sees the same tag and a complete file and
      // makes no ranged request and no start event.
      recorder.Lines.Clear();
      server.Requests.Clear();
      Check.Ok(Download(version, true));
      Assert.DoesNotContain(server.Requests, request => request.Contains("bytes="));
      Assert.DoesNotContain(recorder.Lines, line => line.Contains("DownloadStart"));

      // A new tag plus a stray file in the folder: the download clears the folder, fetches the
      // file again and stores "v2".
      server.Tags["file.bin"] = "\"v2\"";
      File.WriteAllText(Path.Combine(basePath, "stale.txt"), "old");
      Check.Ok(Download(version, true));
      Assert.False(File.Exists(Path.Combine(basePath, "stale.txt")));
      Assert.Equal(Content, File.ReadAllBytes(filepath));
      Assert.Equal("\"v2\"", state.Entries["file.etag"]);
      // Each length request's response is closed, so one pooled connection serves every request.
      Assert.InRange(OpenConnections(), 0, 1);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void DownloadWithResumeStopsWhenDownloadsAreNotAllowed(int version)
    {
      // A "download.allowed" entry of "false" stops the download with DoNotTrigger before any
      // request reaches the server.
      state.Entries["download.allowed"] = "false";
      Assert.Equal("download_not_allowed", Assert.IsType<ChoiceMessage.DoNotTrigger>(Check.Fail(Download(version, true))).Item.Item1);
      Assert.Empty(server.Requests);
    }

    private FSharpChoice<byte[], ChoiceMessage> Manifest(int version, string url, IDownloaderV1 manifestDownloader)
    {
      return version == 3
        ? UtilitiesV3.DownloadManifestFileV3(true, new TestAddon(), manifestDownloader, state, url)
        : UtilitiesV4.DownloadManifestFileV4(true, new TestAddon(), manifestDownloader, state, url);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void DownloadManifestFileReturnsTheDownloadersBytes(int version)
    {
      Assert.Equal(Content, Check.Ok(Manifest(version, server.Url + "file.bin", downloader)));
      // A relative URL is rejected before the downloader runs, so Calls stays at 1.
      ChoiceMessage.Action relative = Assert.IsType<ChoiceMessage.Action>(Check.Fail(Manifest(version, "manifest.json", downloader)));
      Assert.Equal((AddonActionStrings.Parsing, "Failed to parse url"), (relative.Item.Item1, relative.Item.Item2.Value));
      Assert.Equal(1, downloader.Calls);
      // The 404 makes the downloader return None, reported as FailureServiceTagCsv with
      // "downloading"; Calls becomes 2.
      ChoiceMessage.Action failed = Assert.IsType<ChoiceMessage.Action>(Check.Fail(Manifest(version, server.Url + "absent.json", downloader)));
      Assert.Equal((AddonActionStrings.FailureServiceTagCsv, "downloading"), (failed.Item.Item1, failed.Item.Item2.Value));
      // With downloads disallowed, the downloader is not called, so Calls stays at 2.
      state.Entries["download.allowed"] = "false";
      Assert.IsType<ChoiceMessage.DoNotTrigger>(Check.Fail(Manifest(version, server.Url + "file.bin", downloader)));
      Assert.Equal(2, downloader.Calls);
    }

    private FSharpChoice<Unit, ChoiceMessage> Targeted(int version, string serviceTag, bool trackAction)
    {
      return version == 3
        ? UtilitiesV3.ServiceTagInCSVV3(new TestAddon(), downloader, state, server.Url + "tags.csv", serviceTag, "csv.etag", "csv.targeted", trackAction)
        : UtilitiesV4.ServiceTagInCSVV4(new TestAddon(), downloader, state, server.Url + "tags.csv", serviceTag, "csv.etag", "csv.targeted", trackAction);
    }

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void ServiceTagInCsvIsCheckedOncePerTag(int version)
    {
      // The first check downloads the CSV, stores its tag "c1" and the result "true", and tracks
      // DownloadStart.
      Check.Ok(Targeted(version, "ABC1234", true));
      Assert.Equal(("\"c1\"", "true"), (state.Entries["csv.etag"], state.Entries["csv.targeted"]));
      Assert.Contains("track test.addon 7 DownloadStart " + server.Url + "tags.csv", recorder.Lines);

      // Clearing state forces a new download. NOPE000 is not listed, so the result is
      // not_targeted, "false" is stored and completion goes to the info log.
      state.Entries.Clear();
      Assert.Equal("not_targeted", Assert.IsType<ChoiceMessage.DoNotTrigger>(Check.Fail(Targeted(version, "NOPE000", false))).Item.Item1);
      Assert.Equal("false", state.Entries["csv.targeted"]);
      Assert.Contains("info test.addon 7 DownloadComplete: " + server.Url + "tags.csv", recorder.Lines);

      // The tag is unchanged and "false" is stored, so the cached result is reused without
      // downloading, even for a listed tag; Calls stays at 2.
      Assert.IsType<ChoiceMessage.DoNotTrigger>(Check.Fail(Targeted(version, "ABC1234", false)));
      Assert.Equal(2, downloader.Calls);
      // A new tag invalidates the cache, so the CSV is downloaded again and ABC1234 is found.
      server.Tags["tags.csv"] = "\"c2\"";
      Check.Ok(Targeted(version, "ABC1234", false));
      Assert.Equal(3, downloader.Calls);
    }
  }
}
