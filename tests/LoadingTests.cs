/*
 * Tests with xUnit how the game's coroutine runner, image loader, UI widgets and language table
 * behave when the World base class steps frames. Each test builds its own objects and calls Boot
 * where game services are needed. It then moves time on with Frames or Until and asserts on
 * recorded steps, notices, cache files or the requests a local Server received. The image tests
 * share one 6 by 3 PNG, so a width of 6 and a height of 3 show that a reply was decoded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using daldarel;
using Game.UI;
using UnityEngine;
using Xunit;

public class ThrowableCoroutineTests : World
{
    [Fact]
    public void NestedRoutinesRunAcrossFramesAndOuterResumesAfter()
    {
        var steps = new List<string>();
        IEnumerator Inner()
        {
            steps.Add("n1");
            yield return null;
            steps.Add("n2");
        }
        IEnumerator Outer()
        {
            steps.Add("a");
            yield return null;
            yield return Inner();
            steps.Add("b");
        }
        var host = new GameObject().AddComponent<BuildHelper>();
        CheckResUtil.StartThrowableCoroutine(host, Outer(), e => steps.Add("error"));
        // Only "a" is present here, so starting the routine runs it at once up to its first yield.
        Assert.Equal(new[] { "a" }, steps);
        Frames(1);
        Assert.Equal(new[] { "a", "n1" }, steps);
        Frames(1);
        // Both "n2" and "b" appear after the same single frame, so the outer routine must resume
        // in the frame the nested one ends, with no extra frame in between.
        Assert.Equal(new[] { "a", "n1", "n2", "b" }, steps);
    }

    [Fact]
    public void ExceptionInNestedRoutineReachesHandlerAndEndsRoutine()
    {
        var steps = new List<string>();
        Exception caught = null;
        IEnumerator Inner()
        {
            yield return null;
            throw new InvalidOperationException("bad");
        }
        IEnumerator Outer()
        {
            yield return Inner();
            steps.Add("after");
        }
        var host = new GameObject().AddComponent<BuildHelper>();
        CheckResUtil.StartThrowableCoroutine(host, Outer(), e => caught = e);
        // Four frames give the throw, which comes one yield into Inner, time to reach the handler.
        Frames(4);

        Assert.Equal("bad", Assert.IsType<InvalidOperationException>(caught).Message);
        // An empty list shows that the outer routine stopped once the nested one threw, instead of
        // carrying on past the yield.
        Assert.Empty(steps);
        Assert.Throws<NotSupportedException>(() => CheckResUtil.DecodeBytes(new byte[] { 1 }));
    }
}

public class ImageLoaderTests : World
{
    static readonly byte[] png = new Texture2D(6, 3).EncodeToPNG();

    static ImageWrapper NewImage() => new GameObject().AddComponent<ImageWrapper>();

    static Server PngServer() => new Server(req => (200, "image/png", png));

    /// <summary>
    /// A notice is an object array: the type first, then a source name, the url, a success flag and
    /// a byte count, as the assertions below lay it out.
    /// </summary>
    List<object[]> Done() => notices.Where(n => n[0] is GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE).ToList();

    /// <summary>
    /// Lowercase hex of the MD5 of the UTF-8 text. It has 32 characters, which the cache path check
    /// below slices.
    /// </summary>
    static string Md5(string s) => Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(s))).ToLower();

    [Fact]
    public void LoadImageDownloadsAppliesSpriteAndNotifies()
    {
        using var server = PngServer();
        Boot();
        var img = NewImage();
        string url = server.url + "a.png";
        img.LoadImage(url);
        Until(() => Done().Count > 0);

        Assert.Equal(new object[] { GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "DownloadImage", url, true, png.Length }, Done()[0]);
        Assert.Equal(6, img.TexWidth);
        Assert.Equal(3, img.TexHeight);
        img.Visible = false;
        Assert.False(img.gameObject.activeSelf);
    }

    [Fact]
    public void LoadImage2CachesUnderItsCategory()
    {
        using var server = PngServer();
        Boot();
        var img = NewImage();
        img.LoadImage2(server.url + "b.png", "avatar");
        Until(() => Done().Count > 0);

        Assert.Equal(true, Done()[0][3]);
        Assert.Equal(6, img.sprite.texture.width);
        Assert.Single(Directory.GetFiles(Path.Combine(Application.temporaryCachePath, "avatar"), "*", SearchOption.AllDirectories));
        // With a category, the file goes under a folder of that name and no imgCache folder is
        // created.
        Assert.False(Directory.Exists(Path.Combine(Application.temporaryCachePath, "imgCache")));
    }

    [Fact]
    public void RequestsForOneUrlInFlightAreMerged()
    {
        using var server = PngServer();
        Boot();
        var first = NewImage();
        var second = NewImage();
        first.LoadImage(server.url + "c.png");
        second.LoadImage(server.url + "c.png");
        Until(() => Done().Count > 0);
        // These extra frames give a second, duplicate notice time to arrive, so Assert.Single
        // really checks that one notice serves both images.
        Frames(3);

        Assert.Single(server.requests);
        Assert.Single(Done());
        Assert.NotNull(first.sprite);
        Assert.NotNull(second.sprite);
    }

    [Fact]
    public void LaterLoadIsServedFromCacheFileNamedByUrlMd5()
    {
        // This server is not in a using block because it is shut down after the first load, so the
        // second load can only come from the cache.
        var server = PngServer();
        Boot();
        string url = server.url + "d.png";
        NewImage().LoadImage(url);
        Until(() => Done().Count > 0);
        server.Dispose();

        string hash = Md5(url);
        // Characters 28–29 and 30–31 of the hash form two folder levels. For example, a hash
        // ending in "9f3a" is stored at imgCache/9f/3a/<hash>.
        Assert.True(File.Exists($"{Application.temporaryCachePath}/imgCache/{hash.Substring(28, 2)}/{hash.Substring(30, 2)}/{hash}"));
        var img = NewImage();
        img.LoadImage(url);
        Until(() => Done().Count > 1);

        // Skip(1) drops the notice type, so the source, url and success flag are compared.
        Assert.Equal(new object[] { "LoadLocalCacheImage", url, true }, Done()[1].Skip(1).Take(3));
        Assert.Equal(3, img.TexHeight);
    }

    [Fact]
    public void FailedOrNonImageReplyNotifiesFalseAndFreesUrl()
    {
        using var missing = new Server(req => Server.Text("gone", "text/plain", 404));
        // A 404 reply and a 200 reply holding HTML are both expected to count as failed image
        // loads.
        using var page = new Server(req => Server.Text("<html>login</html>", "text/html"));
        Boot();
        foreach (Server server in new[] { missing, page })
        {
            int before = Done().Count;
            string url = server.url + "e.png";
            var img = NewImage();
            img.LoadImage(url);
            Until(() => Done().Count > before);
            // Loading the same url again after a failure must send a new request (two requests
            // below). A failed url is therefore neither cached nor left marked as in flight.
            img.LoadImage(url);
            Until(() => Done().Count > before + 1);

            Assert.Equal(new object[] { GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "DownloadImage", url, false, 0 }, Done()[before]);
            Assert.Equal(2, server.requests.Count);
            Assert.Null(img.sprite);
        }
    }

    [Fact]
    public void ExistingLocalFileIsLoadedDirectly()
    {
        Boot();
        string path = Path.Combine(dir, "pic.png");
        File.WriteAllBytes(path, png);
        var img = NewImage();
        img.LoadImage(path);
        Until(() => Done().Count > 0);

        Assert.Equal(new object[] { GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "LoadLocalImage", path, true, png.Length }, Done()[0]);
        Assert.Equal(6, img.TexWidth);
    }
}

public class GameUiTests : World
{
    [Fact]
    public void ImageNoTexDrawsColouredQuadOnlyWithNeedColor()
    {
        var quad = new GameObject().AddComponent<ImageNoTex>();
        quad.rectTransform.sizeDelta = new Vector2(40, 20);
        quad.color = new Color(1, 0, 0, 0.5f);
        quad.NeedColor = true;
        Mesh mesh = quad.Rebuild();

        // A 40 by 20 rect centred on its pivot gives corners at ±20 and ±10, in the order
        // bottom-left, top-left, top-right, bottom-right.
        Assert.Equal(new[] { new Vector3(-20, -10), new Vector3(-20, 10), new Vector3(20, 10), new Vector3(20, -10) }, mesh.vertices);
        Assert.Equal(new[] { 0, 1, 2, 2, 3, 0 }, mesh.triangles);
        // An alpha of 0.5 becomes 128 in a Color32, since 0.5 × 255 = 127.5 rounds up.
        Assert.All(mesh.colors32, c => Assert.Equal(new Color32(255, 0, 0, 128), c));
        quad.NeedColor = false;
        Assert.Empty(quad.Rebuild().vertices);
    }

    [Fact]
    public void SpritesAgentReturnsFirstSpriteMatchByName()
    {
        var agent = new GameObject().AddComponent<SpritesAgent>();
        var icon = new Sprite { name = "icon" };
        // The texture named "tex" is not a Sprite, so it must not match. Two sprites share the
        // name "icon", so the test can check that the first one wins.
        agent.sprites = new UnityEngine.Object[] { new Texture2D(1, 1) { name = "tex" }, icon, new Sprite { name = "icon" } };

        Assert.Same(icon, agent.GetSprite("icon"));
        Assert.Null(agent.GetSprite("tex"));
        Assert.Null(agent.GetSprite("none"));
    }

    [Fact]
    public void TextWrapperPreferredSizeFollowsText()
    {
        var text = new GameObject().AddComponent<TextWrapper>();
        text.text = "ab";
        float width = text.GetPreferredWidth();
        float height = text.GetPreferredHeight();
        text.text = "abcd\nef";

        Assert.True(text.GetPreferredWidth() > width);
        Assert.True(text.GetPreferredHeight() > height);
    }

    [Fact]
    public void LangMgrGivesEntryTextOrEmptyAndSetLangReplacesKnownEntries()
    {
        Assert.Equal("確認", LangMgr.GetLang(LangMgr.LangTable.Ok));
        Assert.Equal("", LangMgr.GetLang((LangMgr.LangTable)999));

        var expected = new Dictionary<LangMgr.LangTable, string>(LangMgr.lang);
        // "NoSuchEntry" is not in the table. The comparison below expects it to be ignored, with
        // only the known keys Ok and RestartWithFix replaced.
        LangMgr.SetLang("{\"Ok\":\"OK\",\"RestartWithFix\":\"Turn on repair mode?\",\"NoSuchEntry\":\"x\"}");
        expected[LangMgr.LangTable.Ok] = "OK";
        expected[LangMgr.LangTable.RestartWithFix] = "Turn on repair mode?";
        Assert.Equal(expected, LangMgr.lang);
        Assert.Equal("OK", LangMgr.GetLang(LangMgr.LangTable.Ok));
    }
}
