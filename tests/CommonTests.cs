/*
 * Checks that the V3 and V4 forms of the shared utilities agree, and the V2 form too where it
 * exists. Each assertion loops over the forms or takes the version as a theory argument. The tests
 * cover device-tree flattening and lookup, the service tag, destination paths built from the host
 * version, download and proxy settings read from app state, and translations from JSON documents
 * and from the test assembly's resources. The static tree gives the lookups duplicated, nested,
 * valueless and deep keys.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using Addon.Common;
using Addon.Interfaces.V3;
using Addon.Interfaces.V4;
using FSharp.Data.Runtime.BaseTypes;
using IReaverAdapter.V3;
using Microsoft.FSharp.Core;
using Xunit;
using static Addon.Common.Utilities;

namespace BIOSConnect.Variable.Delete.Tests
{
  public class CommonTests
  {
    private static DevicePropertyV3 Property(string key, object[] values, params DevicePropertyV3[] nested)
    {
      return new DevicePropertyV3(key, values.Select(value => new DevicePropertyValueV3(value)).ToArray(), nested);
    }

    private static DeviceV3 Device(DevicePropertyV3[] properties, params DeviceV3[] children)
    {
      return new DeviceV3(properties, children);
    }

    private static readonly DeviceV3 Grandchild = Device(new[] { Property("Deep", new object[] { 42 }) });
    private static readonly DeviceV3 First = Device(new[] { Property("ServiceTag", new object[] { "ABC1234" }), Property("Shared", new object[] { "first" }), Property("Model", new object[] { "X" }) }, Grandchild);
    private static readonly DeviceV3 Second = Device(new[] { Property("Shared", new object[] { "second" }) });
    /// <summary>
    /// Root (Name with a nested Nested, plus a Model with no values) has two children. First holds
    /// ServiceTag, Shared "first", Model "X" and a child Grandchild with Deep 42; Second holds
    /// Shared "second".
    /// </summary>
    private static readonly DeviceV3 Root = Device(new[] { Property("Name", new object[] { "root" }, Property("Nested", new object[] { "inner" })), Property("Model", new object[0]) }, First, Second);

    private static string Value(FSharpOption<DevicePropertyValueV3> value)
    {
      // None is null, and Convert.ToString turns the boxed 42 into "42".
      return value == null ? null : Convert.ToString(value.Value.value);
    }

    [Fact]
    public void DeviceTreeLookupsWalkThePropertiesBeforeTheChildren()
    {
      // The order is depth-first preorder: Grandchild comes before Second, so a child's whole
      // subtree is walked before its next sibling.
      Assert.Equal(new[] { Root, First, Grandchild, Second }, UtilitiesV3.FlattenDeviceTreeV3(Root));
      Assert.Equal(new[] { Root, First, Grandchild, Second }, UtilitiesV4.FlattenDeviceTreeV4.Invoke(Root));
      Assert.Equal(new[] { "Name", "Nested" }, UtilitiesV4.FlattenPropertyTreeV4.Invoke(Root.properties[0]).Select(property => property.key));
      Assert.Equal(new[] { "Name", "Nested" }, UtilitiesV3.FlattenPropertyTreeV3(Root.properties[0]).Select(property => property.key));
      foreach (Func<string, FSharpOption<DevicePropertyValueV3>> find in new Func<string, FSharpOption<DevicePropertyValueV3>>[] { key => UtilitiesV3.FindDeviceTreePropV3(key, Root), key => UtilitiesV4.FindDeviceTreePropV4.Invoke(key).Invoke(Root) })
      {
        // "NESTED" finds the nested property, so keys match regardless of case. "shared" gives
        // "first", the earliest match in walk order, and "deep" reaches the grandchild. "model"
        // gives None even though First has "X", because Root's valueless Model comes first and
        // ends the search.
        Assert.Equal("inner", Value(find("NESTED")));
        Assert.Equal("first", Value(find("shared")));
        Assert.Equal("42", Value(find("deep")));
        Assert.Null(find("model"));
        Assert.Null(find("missing"));
      }
      // FromConverter wraps the V3 method so that both forms can share one FSharpFunc loop.
      foreach (FSharpFunc<FSharpOption<DeviceV3>, FSharpOption<string>> serviceTag in new[] { FSharpFunc<FSharpOption<DeviceV3>, FSharpOption<string>>.FromConverter(UtilitiesV3.GetServiceTagV3), UtilitiesV4.GetServiceTagV4 })
      {
        Assert.Null(serviceTag.Invoke(null));
        Assert.Null(serviceTag.Invoke(FSharpOption<DeviceV3>.Some(Second)));
        // Root itself has no ServiceTag, so the tag is expected to be found by searching the tree
        // below the given device; Second has none below it.
        Assert.Equal("ABC1234", serviceTag.Invoke(FSharpOption<DeviceV3>.Some(Root)).Value);
      }
    }

    [Fact]
    public void DestinationPathsComeFromTheHostVersion()
    {
      TestReaver reaver = new TestReaver();
      string expected = Path.Combine(Path.GetTempPath(), "MelvaTo", "9.8.7.6", "Drivers/Test");
      Func<FSharpChoice<string, ChoiceMessage>>[] paths =
      {
        () => UtilitiesV3.BuildLocalDestinationPathV3(reaver, "Drivers/Test"),
        () => UtilitiesV4.BuildLocalDestinationPathV1(reaver, "Drivers/Test"),
        () => UtilitiesV2.BuildLocalDestinationPathV2(reaver, "Drivers/Test")
      };
      Assert.All(paths, path => Assert.Equal(expected, Check.Ok(path())));
      reaver.Version = null;
      // With no host version, all three forms refuse with DoNotTrigger reaver_version_missing.
      Assert.All(paths, path => Assert.Equal("reaver_version_missing", Assert.IsType<ChoiceMessage.DoNotTrigger>(Check.Fail(path())).Item.Item1));
    }

    [Fact]
    public void DownloadSettingsComeFromTheAppState()
    {
      MemoryAppState state = new MemoryAppState();
      foreach (var allowed in new[] { UtilitiesV3.DownloadAllowedV3, UtilitiesV4.DownloadAllowedV4 })
      {
        // A missing download.allowed key counts as allowed, like "true"; only "false" gives
        // download_not_allowed.
        state.Entries.Remove("download.allowed");
        Check.Ok(allowed.Invoke(state));
        state.Entries["download.allowed"] = "true";
        Check.Ok(allowed.Invoke(state));
        state.Entries["download.allowed"] = "false";
        Assert.Equal("download_not_allowed", Assert.IsType<ChoiceMessage.DoNotTrigger>(Check.Fail(allowed.Invoke(state))).Item.Item1);
      }
      foreach (var (settings, proxy) in new[] { (UtilitiesV3.GetProxySettingsV3, UtilitiesV3.CreateWebProxyV3), (UtilitiesV4.GetProxySettingsV4, UtilitiesV4.CreateWebProxyV4) })
      {
        // No proxy address means no proxy at all. An address alone gives a proxy without
        // credentials, and a username plus password add a NetworkCredential.
        state.Entries.Clear();
        Assert.Null(settings.Invoke(state).address);
        Assert.Null(proxy.Invoke(state));
        state.Entries["proxy.address"] = "http://127.0.0.1:3128/";
        Assert.Equal("http://127.0.0.1:3128/", settings.Invoke(state).address.Value);
        Assert.Equal(new Uri("http://127.0.0.1:3128/"), proxy.Invoke(state).Value.Address);
        Assert.Null(proxy.Invoke(state).Value.Credentials);
        state.Entries["proxy.username"] = "user";
        state.Entries["proxy.password"] = "secret";
        Assert.Equal("secret", settings.Invoke(state).password.Value);
        NetworkCredential credential = Assert.IsType<NetworkCredential>(proxy.Invoke(state).Value.Credentials);
        Assert.Equal(("user", "secret"), (credential.UserName, credential.Password));
      }
    }

    /// <summary>
    /// The English document has title and body and the German one only title, so body tests the
    /// fallback and footer a key found in neither.
    /// </summary>
    private static readonly IJsonDocument[] Documents =
    {
      JsonDocument.Create(new StringReader("{\"language\": \"en\", \"translations\": {\"title\": \"Title\", \"body\": \"Body\"}}")),
      JsonDocument.Create(new StringReader("{\"language\": \"de\", \"translations\": {\"title\": \"Titel\"}}"))
    };

    [Theory]
    [InlineData(3)]
    [InlineData(4)]
    public void TranslationsFallBackToTheDefaultLanguage(int version)
    {
      Recorder recorder = new Recorder();
      // Both load messages are posted so that the recorder is the logger whichever form runs,
      // which lets the fallback warning reach recorder.Lines.
      UtilitiesV3.ParameterStateV3.Post(UtilitiesV3.LoadParameterMsgsV3.NewLoad(new LoadParametersV3(recorder, recorder)));
      UtilitiesV4.ParameterStateV4.Post(UtilitiesV4.LoadParameterMsgsV4.NewLoad(new LoadParametersV4(recorder, recorder)));
      Func<string, string, FSharpChoice<string, ChoiceMessage>> translate = (name, language) => version == 3
        ? UtilitiesV3.GetDefaultTranslationFromJsonV3(new TestAddon(), name, language, "en", Documents)
        : UtilitiesV4.GetDefaultTranslationFromJsonV4(new TestAddon(), name, language, "en", Documents);
      Assert.Equal("Titel", Check.Ok(translate("title", "de")));
      Assert.Empty(recorder.Lines);
      Assert.Equal("Body", Check.Ok(translate("body", "de")));
      Assert.Equal("warn test.addon 7 translation body missing for de, using en", Assert.Single(recorder.Lines));
      ChoiceMessage.Action missing = Assert.IsType<ChoiceMessage.Action>(Check.Fail(translate("footer", "de")));
      Assert.Equal((AddonActionStrings.Parsing, "translation_missing"), (missing.Item.Item1, missing.Item.Item2.Value));
    }

    [Fact]
    public void TranslationsAreReadFromTheAssemblysJsonResources()
    {
      // Read from the assembly's JSON resources, V3 finds the German title and V4 falls back from
      // French to the default German. With English as the default, the test expects an Action
      // failure instead.
      Assert.Equal("Titel", Check.Ok(UtilitiesV3.GetDefaultTranslationV3(new TestAddon(), "title", "de", "en", typeof(CommonTests).Assembly)));
      Assert.Equal("Titel", Check.Ok(UtilitiesV4.GetDefaultTranslationV4(new TestAddon(), "title", "fr", "de", typeof(CommonTests).Assembly)));
      Assert.IsType<ChoiceMessage.Action>(Check.Fail(UtilitiesV4.GetDefaultTranslationV4(new TestAddon(), "title", "fr", "en", typeof(CommonTests).Assembly)));
    }
  }
}
