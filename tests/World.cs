/*
 * Sets up each test's engine world and a local HTTP server for it. World gives every test its own
 * temporary folder and points the persistent and cache paths inside it. It records Lua notices,
 * starts the boot component and steps the player loop, and clears objects and the folder on
 * Dispose. Server keeps each incoming request and answers it through the supplied function. Tests
 * run one at a time because Application paths and OnLuaNotify are static and shared.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using daldarel;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The engine's part for each test: fresh folders, frames on demand, and every object and folder gone after.
/// </summary>
public abstract class World : IDisposable
{
    protected readonly string dir = Directory.CreateTempSubdirectory("world").FullName;
    protected readonly List<object[]> notices = new List<object[]>();

    /// <summary>The log is opened once, under a folder that outlives each test's own.</summary>
    public static readonly string logFolder = Path.Combine(AppContext.BaseDirectory, "persistent", "Log");

    static World()
    {
        // The static constructor runs before any instance constructor, so the log starts under the
        // folder above logFolder. Each test then points persistentDataPath at its own folder
        // without moving the log.
        Application.persistentDataPath = Path.GetDirectoryName(logFolder);
        daldarel.Service.Log.Init();
    }

    protected World()
    {
        Application.persistentDataPath = Path.Combine(dir, "persistent");
        Application.temporaryCachePath = Path.Combine(dir, "cache");
        // Each notice's argument array is kept in order for assertions; Dispose removes this hook
        // so a later test's world does not feed this list.
        GameLuaMain.OnLuaNotify = args => notices.Add(args);
    }

    /// <summary>The boot object, as the engine starts it.</summary>
    protected static GameLuaMain Boot(params string[] urls)
    {
        var main = new GameObject("GameLuaMain").AddComponent<GameLuaMain>();
        main.bootstrapUrls = urls;
        return main;
    }

    protected static void Frames(int n, float dt = 1f / 30)
    {
        for (int i = 0; i < n; i++)
        {
            PlayerLoop.Frame(dt);
        }
    }

    protected static void Until(Func<bool> done)
    {
        // The limit is 20 seconds of wall-clock time, not frames. Frames are 1/30 s apart with a 2
        // ms sleep, so background work such as Server replies can finish.
        var end = DateTime.Now.AddSeconds(20);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            PlayerLoop.Frame(1f / 30);
            Thread.Sleep(2);
        }
    }

    public virtual void Dispose()
    {
        foreach (GameObject go in Resources.FindObjectsOfTypeAll<GameObject>())
        {
            UnityEngine.Object.Destroy(go);
        }
        // Destroy is deferred in Unity, so one frame of zero length runs it before the hook is
        // cleared and the folder is deleted.
        PlayerLoop.Frame(0);
        GameLuaMain.OnLuaNotify = null;
        Directory.Delete(dir, true);
    }
}

/// <summary>An HTTP server on this machine that answers with the reply given and keeps each request.</summary>
public sealed class Server : IDisposable
{
    readonly HttpListener listener = new HttpListener();
    public readonly List<(string method, string path, Dictionary<string, string> headers, byte[] body)> requests = new();
    public readonly string url;

    public Server(Func<HttpListenerRequest, (int status, string type, byte[] body)> reply)
    {
        // Port 0 lets the system choose a free loopback port; the probe is stopped again so
        // HttpListener can bind that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = $"http://127.0.0.1:{port}/";
        listener.Prefixes.Add(url);
        listener.Start();
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                // After Dispose closes the listener, GetContext throws. The catch swallows that,
                // and IsListening then ends the loop.
                try
                {
                    HttpListenerContext ctx = listener.GetContext();
                    var body = new MemoryStream();
                    ctx.Request.InputStream.CopyTo(body);
                    // The list is filled on this background thread while tests read it, hence the
                    // lock.
                    lock (requests)
                    {
                        requests.Add((ctx.Request.HttpMethod, ctx.Request.Url.PathAndQuery,
                            ctx.Request.Headers.AllKeys.ToDictionary(k => k, k => ctx.Request.Headers[k]), body.ToArray()));
                    }
                    var (status, type, data) = reply(ctx.Request);
                    ctx.Response.StatusCode = status;
                    ctx.Response.ContentType = type;
                    ctx.Response.OutputStream.Write(data);
                    ctx.Response.Close();
                }
                catch (Exception)
                {
                }
            }
        }) { IsBackground = true }.Start();
    }

    /// <summary>
    /// For example, Text("{}") gives (200, "application/json", the two UTF-8 bytes of "{}").
    /// </summary>
    public static (int, string, byte[]) Text(string text, string type = "application/json", int status = 200) =>
        (status, type, Encoding.UTF8.GetBytes(text));

    public void Dispose() => listener.Close();
}
