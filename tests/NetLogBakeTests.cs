/*
 * Tests HttpSrv requests and crash reports, the log file writer, the BakedData lighting component
 * and the light helpers, all inside the frame-stepped World fixture. HTTP tests send to a local
 * Server and look up the session number each http_ call returns in the events list. They then
 * check the method, headers and body the server recorded. Log tests flush the log and read the
 * newest file in logFolder. Lighting tests fill the static LightmapSettings slots and switch on an
 * inactive BakedData that holds test lightmaps and renderers. They check slots, indices and scale
 * offsets, and Dispose clears the static lighting state afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using daldarel.Service;
using static daldarel.Service.HttpSrv;
using GPUBaking;
using LitJson;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class HttpSrvTests : World
{
    /// <summary>
    /// Single throws unless exactly one event carries the session, so a doubled report would fail
    /// the test.
    /// </summary>
    static HttpEvent Event(int s) => events.Single(e => e.session == s);

    static string Text(byte[] b) => Encoding.UTF8.GetString(b);

    static bool Has(int s) => events.Any(e => e.session == s);

    [Fact]
    public void EachRequestKindReachesTheServerAndReports()
    {
        using var server = new Server(req => Server.Text("ok"));
        Boot();
        var form = new WWWForm();
        form.AddField("f", "1");
        // Each http_ call returns a session number, and the test later matches its event by that
        // number. Header and field arrays are flat name, value pairs.
        int[] s =
        {
            http_get(server.url + "get"),
            http_get_with_header(server.url + "hdr", new[] { "X-Token", "abc" }),
            http_post(server.url + "post", new[] { "name", "a b&c" }),
            http_post_bytes(server.url + "bytes", "{\"k\":1}", new[] { "Content-Type", "application/json" }),
            http_post_custom_form(server.url + "form", form, new Dictionary<string, string> { ["X-Form"] = "1" }),
        };
        Until(() => s.All(Has));

        // Every kind of request is expected to report Succeed, with 100 as data1 and the reply
        // body as data2.
        Assert.All(s, n => Assert.Equal((HttpEventType.Succeed, 100, "ok"), (Event(n).type, Event(n).data1, Text(Event(n).data2))));
        // ToDictionary throws on a repeated path, so this also checks that each request reached
        // the server only once.
        var req = server.requests.ToDictionary(r => r.path);
        Assert.Equal(("GET", "abc"), (req["/hdr"].method, req["/hdr"].headers["X-Token"]));
        // The space is escaped as %20 and the & as %26, so the value cannot split the form into
        // extra fields.
        Assert.Equal("name=a%20b%26c", Text(req["/post"].body));
        Assert.Equal(("{\"k\":1}", "application/json"), (Text(req["/bytes"].body), req["/bytes"].headers["Content-Type"]));
        Assert.Equal(("f=1", "1"), (Text(req["/form"].body), req["/form"].headers["X-Form"]));
    }

    [Fact]
    public void FailuresGiveErrorEventsOrAreLogged()
    {
        using var missing = new Server(req => Server.Text("gone", "text/plain", 404));
        // Disposing the server right away leaves its url with no listener, so the request to it is
        // refused.
        var closed = new Server(req => Server.Text(""));
        closed.Dispose();
        Boot();
        int notFound = http_get(missing.url + "x");
        int refused = http_post(closed.url + "x", new[] { "a", "1" });
        Until(() => Has(notFound) && Has(refused));

        Assert.Equal((HttpEventType.Error, -1, "404 Not Found"), (Event(notFound).type, Event(notFound).data1, Text(Event(notFound).data2)));
        Assert.Equal((HttpEventType.Error, -1), (Event(refused).type, Event(refused).data1));
        Assert.Contains("refused", Text(Event(refused).data2));

        // A header array with one element has a name but no value. The test expects no event for
        // it, only an IndexOutOfRangeException written to the log.
        int odd = http_get_with_header(missing.url, new[] { "X-Token" });
        // Absence can only be checked after a wait, so three frames pass before asserting that no
        // event came.
        Frames(3);
        Assert.False(Has(odd));
        Assert.Contains("[Exception] IndexOutOfRangeException", LogTests.Read());
    }

    [Fact]
    public void XuanxuanPostIsValidJsonForAnyText()
    {
        using var server = new Server(req => Server.Text("ok"));
        Boot();
        // The text holds quotes, a backslash, LF, CRLF and a tab, all of which must be escaped for
        // the body to parse as JSON.
        string message = "say \"hi\" \\ back\nline2\r\n\ttab";
        http_post_to_xuanxuan(server.url + "xx", new[] { message });
        Until(() => server.requests.Count == 1);

        Assert.Equal(message, (string)JsonMapper.ToObject(Text(server.requests[0].body))["text"]["content"]);
        Assert.Equal("application/json", server.requests[0].headers["Content-Type"]);
    }

    [Fact]
    public void CrashIdIsTheMd5OfTheUtf8Text()
    {
        using var server = new Server(req => Server.Text("ok"));
        // The private static report url is pointed at the local server by reflection, and the
        // finally block restores it because static state outlives this test.
        var url = typeof(HttpSrv).GetField("error_srv_url2", BindingFlags.NonPublic | BindingFlags.Static);
        object saved = url.GetValue(null);
        url.SetValue(null, server.url + "crash");
        try
        {
            Boot();
            string[] texts = { "错误甲", "错误乙" };
            SendSthToSvr("lua", texts[0]);
            SendSthToSvr("lua", texts[1]);
            Until(() => server.requests.Count == 2);

            // The body is a five-character prefix followed by URL-escaped JSON, so [5..] removes
            // the prefix before unescaping.
            var reports = server.requests.Select(r => JsonMapper.ToObject(Uri.UnescapeDataString(Text(r.body)[5..])))
                .ToDictionary(j => (string)j["content"], j => (string)j["crashid"]);
            foreach (string t in texts)
            {
                string hex = Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(t))).ToLowerInvariant();
                // crashid is the Base64 of the ASCII bytes of the lowercase hex digest, not of the
                // raw 16-byte digest. The 32 hex characters give 32 bytes, which encode to 44
                // Base64 characters.
                Assert.Equal(Convert.ToBase64String(Encoding.ASCII.GetBytes(hex)), reports[t]);
            }
        }
        finally
        {
            url.SetValue(null, saved);
        }
    }
}

public class LogTests : World
{
    /// <summary>
    /// Flush first so that lines still buffered are in the file. File names sort in order, so the
    /// last name is the newest log.
    /// </summary>
    public static string Read()
    {
        Log.Flush();
        return File.ReadAllText(Directory.GetFiles(logFolder).OrderBy(f => f).Last());
    }

    readonly string id = Guid.NewGuid().ToString();

    [Fact]
    public void LinesAndTracesLandWithTheirTypeUnderPersistentData()
    {
        Log.Line("line " + id);
        // The format arguments 7 and "x" fill {0}{1}, so the expected line reads "args 7x".
        Log.Line("args {0}{1} " + id, 7, "x");
        Log.UnityLine("unity " + id);
        Debug.Log("debug " + id);
        Debug.LogWarning("warn " + id);
        Log.LineTrace(1u, LogType.Warning, "msg {0} " + id, 5);

        string log = Read();
        // Log.Line, Log.UnityLine and Debug.Log all land tagged [Log], while LogWarning lands as
        // [Warning].
        foreach (string line in new[] { "[Log] line ", "[Log] args 7x ", "[Log] unity ", "[Log] debug ", "[Warning] warn " })
        {
            Assert.Contains(line + id, log);
        }
        // The traced line is followed by a stack trace whose frames start with "   at " on the
        // next line.
        Assert.Contains("[Warning] msg 5 " + id + "\n   at ", log);
    }

    [Fact]
    public void GameFileErrorsGoToTheHandlerOthersAreWrittenAgain()
    {
        Boot();
        var raised = new List<string>();
        // Only the two messages beginning with "Assets/" reach this handler. LineError passes "no
        // stack" in place of a trace.
        Log.UnityErrorLogEvent onError = (con, st) => raised.Add(con + "|" + st);
        Log.OnUnityError += onError;
        Log.LineError("Assets/b " + id);
        Debug.LogError("Assets/a " + id);
        Debug.LogError("plain " + id);
        Log.OnUnityError -= onError;

        Assert.Equal(2, raised.Count);
        Assert.Equal("Assets/b " + id + "|no stack", raised[0]);
        Assert.StartsWith("Assets/a " + id + "|", raised[1]);
        // The error handler's message is "Error", a newline, then the error text.
        Assert.StartsWith("Error\nAssets/a " + id + "\n", ErrorHandler.Inst.ErrorMsg);
        string log = Read();
        Assert.Contains("[Error] Error\nplain " + id + "\n", log);
        // "plain" is written to the file with an "Error" header, but the "Assets/" messages are
        // not written in that form.
        Assert.DoesNotContain("[Error] Error\nAssets", log);
    }
}

public class BakedDataTests : World
{
    static Texture2D[] T(int n) => Enumerable.Range(0, n).Select(_ => new Texture2D(1, 1)).ToArray();

    /// <summary>
    /// Puts each texture in its own lightmap slot as the colour map. A null entry leaves the slot
    /// free.
    /// </summary>
    static void Slots(params Texture2D[] t) => LightmapSettings.lightmaps = t.Select(x => new LightmapData { lightmapColor = x }).ToArray();

    static Texture2D[] Colors() => LightmapSettings.lightmaps.Select(d => d.lightmapColor).ToArray();

    static MeshRenderer R(string name, Component parent = null)
    {
        var go = new GameObject(name);
        go.transform.parent = parent?.transform;
        return go.AddComponent<MeshRenderer>();
    }

    /// <summary>
    /// The offset's z is set to lmIdx, so each renderer's scale offset shows which entry reached
    /// it.
    /// </summary>
    static BakedData.MeshBakingData M(MeshRenderer r, int lmIdx) => new BakedData.MeshBakingData { renderer = r, lmIdx = lmIdx, scaleOffset = new Vector4(0.5f, 0.5f, lmIdx, 0) };

    static BakedData Make(Texture2D[] lightmaps, params BakedData.MeshBakingData[] meshes)
    {
        var go = new GameObject("baked");
        // The object starts inactive, so setup runs when a test activates it, after the lightmap
        // and mesh data are in place.
        go.SetActive(false);
        BakedData b = go.AddComponent<BakedData>();
        b.SetLightmapData(lightmaps.Select(t => new BakedData.Lightmap { lightmap = t }).ToArray());
        b.SetMeshBakingData(meshes.ToList());
        b._updateBakedMeshRuntime = true;
        return b;
    }

    static void Destroy(BakedData b)
    {
        GameObject.Destroy(b.gameObject);
        // One frame passes so that the destroy, and the slot release it triggers, take effect
        // before asserting.
        Frames(1);
    }

    /// <summary>
    /// LightmapSettings and its probes are static, so they are cleared after each test to keep
    /// tests apart.
    /// </summary>
    public override void Dispose()
    {
        base.Dispose();
        LightmapSettings.lightmaps = null;
        LightmapSettings.lightProbes = null;
    }

    [Fact]
    public void LightmapsTakeFreeSlotsAndGiveThemBackOnDestroy()
    {
        Texture2D[] t = T(3);
        Slots(t[0], null, null);
        MeshRenderer r = R("r");
        BakedData b = Make(new[] { t[1], t[2] }, M(r, 1));
        var sh = new SphericalHarmonicsL2();
        sh[2, 8] = 0.25f;
        b.SetAmbientProbe(sh);
        RenderSettings.ambientProbe = default;
        b.gameObject.SetActive(true);

        Assert.Equal(t, Colors());
        // Slots 1 and 2 are free, so the two lightmaps start at base 1. A mesh with lmIdx 1 then
        // gets slot 1 + 1 = 2, and its offset is copied as given.
        Assert.Equal((1, 2, new Vector4(0.5f, 0.5f, 1, 0)), (b.LmidxBase, r.lightmapIndex, r.lightmapScaleOffset));
        Assert.Equal(0.25f, RenderSettings.ambientProbe[2, 8]);
        b.UpdateBakingState();
        // Calling UpdateBakingState again must not add the lightmaps a second time.
        Assert.Equal(t, Colors());
        Destroy(b);
        Assert.Equal(new[] { t[0], null, null }, Colors());
        // After destroy the taken slots are null again and the base falls back to -1.
        Assert.Equal(-1, b.LmidxBase);
    }

    [Fact]
    public void CommitDropsUnusedLightmapsClearDropsAll()
    {
        Texture2D[] t = T(4);
        Slots(t[0]);
        Light light = new GameObject("sun").AddComponent<Light>();
        MeshRenderer[] r = { R("a"), R("b"), R("c") };
        BakedData b = Make(new[] { t[1], t[2], t[3] }, M(r[0], 0), M(r[1], 2), M(r[2], 65535));
        b.SetLightBakingData(new List<BakedData.LightBakingData> { new() { light = light, baked = true } });
        b.CommitBakedData();
        b.gameObject.SetActive(true);

        // No mesh uses lmIdx 1, so t[2] is dropped and t[3] moves down. The indices become 0 →
        // slot 1 and 2 → slot 2, while 65535 is kept as it is.
        Assert.Equal(new[] { t[0], t[1], t[3] }, Colors());
        Assert.Equal(new[] { 1, 2, 65535 }, r.Select(x => x.lightmapIndex));
        Assert.True(light.bakingOutput.isBaked);
        b.ClearBakedData();
        // Clearing leaves three empty slots, rather than shrinking the array, and resets every
        // renderer to 65535.
        Assert.Equal(new Texture2D[3], Colors());
        Assert.All(r, x => Assert.Equal(65535, x.lightmapIndex));
        Assert.False(light.bakingOutput.isBaked);
    }

    [Fact]
    public void LodRenderersReuseLod0LightmapsOnlyWhenListed()
    {
        LODGroup rock = new GameObject("Rock").AddComponent<LODGroup>(), tree = new GameObject("Tree").AddComponent<LODGroup>();
        MeshRenderer rock0 = R("Rock_LOD0", rock), rock1 = R("Rock_LOD1", rock), tree0 = R("Tree_LOD0", tree), tree1 = R("Tree_LOD1", tree);
        rock.SetLODs(new[] { new LOD(0.5f, new Renderer[] { rock0 }), new LOD(0.1f, new Renderer[] { rock1 }) });
        tree.SetLODs(new[] { new LOD(0.5f, new Renderer[] { tree0 }), new LOD(0.1f, new Renderer[] { tree1 }) });
        Slots();
        BakedData b = Make(T(2), M(rock0, 1), M(tree0, 1));
        b.lodReuseLightmapMeshs.Add(rock0);
        b.gameObject.SetActive(true);

        // rock0 is on the reuse list, so its LOD1 sibling gets the same lightmap index and scale
        // offset.
        Assert.Equal((1, new Vector4(0.5f, 0.5f, 1, 0)), (rock1.lightmapIndex, rock1.lightmapScaleOffset));
        // Tree is not listed, so tree1 keeps -1 while tree0 still gets index 1.
        Assert.Equal((1, -1), (tree0.lightmapIndex, tree1.lightmapIndex));
    }

    [Fact]
    public void SlotsGoAfterTheLastUsedAndSlotZeroKeepsDefault()
    {
        Texture2D[] t = T(5);
        Slots();
        BakedData b = Make(new[] { t[2], t[3] });
        b.default_lm = t[1];
        b.gameObject.SetActive(true);
        Destroy(b);
        // After destroy, slot 0 keeps default_lm and the array shrinks to two slots.
        Assert.Equal(new[] { t[1], null }, Colors());

        Slots(t[0], null, t[1], null);
        b = Make(new[] { t[2], t[3] });
        b.gameObject.SetActive(true);
        // The free slot 1 lies before the last used slot 2, so the new lightmaps go after slot 2
        // instead of filling the gap.
        Assert.Equal(new[] { t[0], null, t[1], t[2], t[3] }, Colors());
        Destroy(b);

        Slots(t[0], null, null, null, null);
        Make(new[] { t[4] }).gameObject.SetActive(true);
        // Slot 1 is the first free slot after t[0], and the trailing empty slots are dropped from
        // the array.
        Assert.Equal(new[] { t[0], t[4] }, Colors());
    }

    [Fact]
    public void LightWithoutShadowmaskChannelIsIndirectOnly()
    {
        Light[] l = { new GameObject("a").AddComponent<Light>(), new GameObject("b").AddComponent<Light>() };
        BakedData b = Make(new Texture2D[0]);
        b.SetLightBakingData(new[] { 2, -1 }.Select((c, i) => new BakedData.LightBakingData
            { light = l[i], baked = true, bakeType = LightmapBakeType.Mixed, shadowmaskChannel = c, mixedLighting = MixedLightingMode.Shadowmask }).ToList());
        b.gameObject.SetActive(true);

        var o = l.Select(x => (x.bakingOutput.occlusionMaskChannel, x.bakingOutput.mixedLightingMode, x.bakingOutput.lightmapBakeType));
        // A channel of -1 turns the mixed light into IndirectOnly, while channel 2 keeps
        // Shadowmask.
        Assert.Equal(new[] { (2, MixedLightingMode.Shadowmask, LightmapBakeType.Mixed), (-1, MixedLightingMode.IndirectOnly, LightmapBakeType.Mixed) }, o);
    }

    [Fact]
    public void StoredProbesAreAppliedOnTheFirstFrame()
    {
        var stored = new SphericalHarmonicsL2[2];
        stored[1][0, 3] = 0.5f;
        LightmapSettings.lightProbes = new LightProbes { bakedProbes = new SphericalHarmonicsL2[2] };
        BakedData b = Make(new Texture2D[0]);
        b.SetLightProbes(new LightProbes { bakedProbes = stored });
        b.gameObject.SetActive(true);

        // The stored probes are not applied yet when the object is activated, only on the frame
        // that follows.
        Assert.Equal(0f, LightmapSettings.lightProbes.bakedProbes[1][0, 3]);
        Frames(1);
        Assert.Equal(0.5f, LightmapSettings.lightProbes.bakedProbes[1][0, 3]);
    }
}

public class LightTests : World
{
    [Fact]
    public void IntensityRoundTripsForEachLightType()
    {
        foreach (LightType type in Enum.GetValues<LightType>())
        {
            var go = new GameObject("l");
            Light light = go.AddComponent<Light>();
            light.type = type;
            // The spot angle is set so that the spot type has a defined cone when its intensity is
            // converted.
            light.spotAngle = 90;
            LightExt ext = go.AddComponent<LightExt>();
            ext.Intensity = 7.5f;
            ext.Apply();
            // Apply converts the value, so for every type the Light's own intensity differs from
            // what was set.
            Assert.NotEqual(7.5f, light.intensity);
            ext.Intensity = 0;
            go.SetActive(false);
            go.SetActive(true);
            // After Intensity is zeroed, deactivating and reactivating must derive 7.5 back from
            // the Light, to 4 decimal places.
            Assert.Equal(7.5f, ext.Intensity, 4);
        }
        LightExt point = new GameObject("p").AddComponent<Light>().gameObject.AddComponent<LightExt>();
        point.Intensity = 4 * Mathf.PI * Mathf.PI;
        point.Apply();
        // For a light of the default type, 4π² (about 39.48) becomes 1, so the test expects Apply
        // to divide by 4π² here.
        Assert.Equal(1f, point.GetComponent<Light>().intensity, 5);
    }

    [Fact]
    public void DestroyedProxyTellsItsDelegateOrWarns()
    {
        var told = new List<LocalBakerProxy>();
        var warnings = new List<string>();
        Application.LogCallback onLog = (con, st, type) => warnings.Add(type + " " + con);
        var proxy = new GameObject("p").AddComponent<LocalBakerProxy>();
        proxy.OnDestroyDelegate = told.Add;
        GameObject.Destroy(proxy.gameObject);
        GameObject.Destroy(new GameObject("q").AddComponent<LocalBakerProxy>().gameObject);
        // The listener is added after both Destroy calls but before the frame, so the warning is
        // logged while that frame runs.
        Application.logMessageReceived += onLog;
        Frames(1);
        Application.logMessageReceived -= onLog;

        Assert.Equal(new[] { proxy }, told);
        // Only the proxy without a delegate logs the warning, and the one with a delegate passes
        // itself to that delegate once.
        Assert.Equal(new[] { "Warning 委托不存在" }, warnings);
    }
}
