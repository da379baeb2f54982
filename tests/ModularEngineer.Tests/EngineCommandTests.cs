/*
 * Each test turns EngineCommand's script strings into JavaScript, runs them in one Jint engine on
 * top of a page whose window is a recording proxy, and reads the recorded calls back as JSON. It
 * then checks the order of call paths and the exact argument values. The recording proxy builds
 * paths from property names, so a script that reached a different member would show up as a
 * different path.
 */
using System.Globalization;
using System.Text.Json;
using Jint;
using ModularEngineer.Command;
using Xunit;

namespace ModularEngineer.Tests;

/// <summary>
/// Runs the scripts that MainWindow.LoadModel and ResetScene send against a recording page, so a
/// tag or path that breaks out of its string literal shows as a script error or a changed value.
/// </summary>
public class EngineCommandTests
{
    // Every call below window records [path, args]; an options object's callback runs at once.
    private const string Page = @"
var calls = [];
function rec(path) {
  return new Proxy(function () {}, {
    get: function (t, k) { return rec(path + '.' + String(k)); },
    apply: function (t, self, args) {
      calls.push([path, args]);
      if (args[0] && typeof args[0].callback === 'function') args[0].callback({});
    }
  });
}
var window = rec('window'); var api = window.api; var console = { log: function () {} };";

    /// <summary>
    /// Holds a single quote, a double quote and a backslash, so any JavaScript string delimiter or
    /// escape that a builder fails to escape either ends its literal early, making Execute throw,
    /// or changes the value read back.
    /// </summary>
    private const string Tag = "7'\"\\";

    /// <summary>
    /// Each script runs in order on the same engine, so the page's calls array collects every call
    /// from all of them, and the returned list keeps that order.
    /// </summary>
    private static List<(string Path, JsonElement Args)> Run(params string[] scripts)
    {
        var engine = new Engine();
        engine.Execute(Page);
        foreach (var script in scripts)
            engine.Execute(script);
        // JSON.stringify leaves functions out of objects, so an options object's callback is
        // dropped and only its data properties reach the assertions.
        var calls = JsonDocument.Parse(engine.Evaluate("JSON.stringify(calls)").AsString()).RootElement;
        return calls.EnumerateArray().Select(c => (c[0].GetString(), c[1])).ToList();
    }

    [Fact]
    public void LoadModelScripts_CarryTagAndUrlUnchanged()
    {
        const string url = "http://localhost:6001/OutputModel/1/a'b\"c\\d/";
        // These six scripts record nine calls: AddModel's options callback also calls
        // loadModelCallBack, and FeaturePick records the event, getByEvent and its callback.
        var calls = Run(EngineCommand.AddModel(Tag, url), EngineCommand.RemoveModel(Tag),
            EngineCommand.AddCustomMapSource(Tag, url), EngineCommand.RemoveCustomMapSource(Tag),
            EngineCommand.SetTerrainSource(url), EngineCommand.FeaturePick());

        Assert.Equal(new[]
        {
            "window.api.Model.merge", "window.callbackHandler.loadModelCallBack", "window.api.Model.remove",
            "window.api.Public.addCustomMapSource", "window.api.Public.removeCustomMapSource",
            "window.api.Public.setTerrainSource", "window.api.Public.event", "window.api.Feature.getByEvent",
            "window.callbackHandler.getByEventCallBack",
        }, calls.Select(c => c.Path));
        Assert.Equal(Tag, calls[0].Args[0].GetProperty("tag").GetString());
        Assert.Equal(url, calls[0].Args[0].GetProperty("url").GetString());
        // The callback handler gets the tag itself as its first argument, not wrapped in an
        // options object.
        Assert.Equal(Tag, calls[1].Args[0].GetString());
        Assert.Equal(Tag, calls[2].Args[0].GetProperty("tag").GetString());
        // Custom map sources name the tag "id" and the url "mapUrl", unlike models, which use
        // "tag" and "url".
        Assert.Equal(Tag, calls[3].Args[0].GetProperty("id").GetString());
        Assert.Equal(url, calls[3].Args[0].GetProperty("mapUrl").GetString());
        Assert.Equal(Tag, calls[4].Args[0].GetProperty("id").GetString());
        Assert.Equal(url, calls[5].Args[0].GetProperty("terrainUrl").GetString());
    }

    [Fact]
    public void ResetSceneScripts_CarryTagsAndFeatureIdsUnchanged()
    {
        // Mixes the same quote and backslash characters with ^ and # so that the whole string has
        // to pass through unchanged.
        const string ids = "7'^a\"1#7\\^b";
        var calls = Run(EngineCommand.SetModelVisible(Tag, true), EngineCommand.SetModelAlpha(Tag, 1),
            EngineCommand.SetModelColor(Tag), EngineCommand.FeatureSetVisible(ids, true),
            EngineCommand.FeatureSetAlpha(ids, 1), EngineCommand.FeatureSetColor(ids));

        Assert.Equal(new[]
        {
            "window.api.Model.setVisible", "window.api.Model.setAlpha", "window.api.Model.setColor",
            "window.api.Feature.setVisible", "window.api.Feature.setAlpha", "window.api.Feature.setColor",
        }, calls.Select(c => c.Path));
        Assert.All(calls.Take(3), c => Assert.Equal(Tag, c.Args[0].GetProperty("tag").GetString()));
        Assert.All(calls.Skip(3), c => Assert.Equal(ids, c.Args[0].GetProperty("featureIds").GetString()));
        Assert.True(calls[0].Args[0].GetProperty("visible").GetBoolean());
        // The int 1 is widened to double, so this matches a JSON number written as 1 or as 1.0.
        Assert.Equal(1, calls[1].Args[0].GetProperty("alpha").GetDouble());
        Assert.Equal("rgb(255, 255, 255)", calls[2].Args[0].GetProperty("color").GetString());
        Assert.True(calls[3].Args[0].GetProperty("visible").GetBoolean());
        Assert.Equal(1, calls[4].Args[0].GetProperty("alpha").GetDouble());
        Assert.Equal("rgb(255, 255, 255)", calls[5].Args[0].GetProperty("color").GetString());
    }

    [Fact]
    public void SetGisState_CarriesTheTerrainFlag()
    {
        var calls = Run(EngineCommand.SetGisState(true, true));

        Assert.Equal("window.api.Public.setGisState", calls.Single().Path);
        Assert.True(calls[0].Args[0].GetProperty("openEarth").GetBoolean());
        Assert.True(calls[0].Args[0].GetProperty("openTerrain").GetBoolean());
    }

    [Fact]
    public void AlphaScripts_UnderFrenchCulture_StillRun()
    {
        var culture = CultureInfo.CurrentCulture;
        // Under fr-FR, culture-sensitive formatting writes 0.5 as "0,5", which JavaScript would
        // not read as one number, so an alpha built that way would throw or arrive with a changed
        // value.
        CultureInfo.CurrentCulture = new CultureInfo("fr-FR");
        try
        {
            var calls = Run(EngineCommand.SetModelAlpha(Tag, 0.5), EngineCommand.FeatureSetAlpha(Tag, 0.25));

            Assert.Equal(0.5, calls[0].Args[0].GetProperty("alpha").GetDouble());
            Assert.Equal(0.25, calls[1].Args[0].GetProperty("alpha").GetDouble());
        }
        finally
        {
            // Restored in finally so that a failed assertion does not leave later tests on this
            // thread running under fr-FR.
            CultureInfo.CurrentCulture = culture;
        }
    }
}
