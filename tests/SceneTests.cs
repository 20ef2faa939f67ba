/*
 * Runs scene-side components inside the World harness by stepping frames and checking what they
 * leave behind. Mesh combining is tested by building piece renderers under a scene and adding a
 * DymMeshCombiner that follows a pivot. The tests then step frames and read the generated "Dym
 * Root _" hierarchy, while block keys are checked directly on LGrid2d. Vendor tests read the
 * private vendor field of the booted GameLuaMain, drive it, and compare the recorded SDK calls and
 * DRADETEC_EVENT notices. Camera tilt and shake, effect proxies and their pool, and particle
 * controls are checked the same way, with static state reset around each test.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using daldarel;
using daldarel.res;
using PlatformUtil;
using UnityEngine;
using Vendor;
using Xunit;

public class MeshCombinerTests : World
{
    /// <summary>
    /// Builds one renderer under the scene at (x, 0, z) whose mesh has every vertex at the local
    /// origin, so combined vertices equal piece positions; each other stream holds one fixed value
    /// so the combined mesh can be checked for keeping normals, tangents and colors.
    /// </summary>
    static MeshRenderer Piece(GameObject scene, Material mat, float x, float z, int verts = 4)
    {
        var go = new GameObject("piece");
        go.transform.parent = scene.transform;
        go.transform.position = new Vector3(x, 0, z);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh
        {
            vertices = new Vector3[verts], triangles = new[] { 0, 1, 2 }, uv = new Vector2[verts], uv2 = new Vector2[verts],
            normals = Enumerable.Repeat(Vector3.forward, verts).ToArray(), tangents = Enumerable.Repeat(new Vector4(0, 0, 1, -1), verts).ToArray(),
            colors32 = Enumerable.Repeat(new Color32(1, 2, 3, 4), verts).ToArray()
        };
        var r = go.AddComponent<MeshRenderer>();
        r.sharedMaterial = mat;
        r.lightmapIndex = 0;
        return r;
    }

    /// <summary>
    /// Direct children in index order, used to assert exact counts of areas and combined meshes.
    /// </summary>
    static Transform[] Children(Transform t) => Enumerable.Range(0, t.childCount).Select(t.GetChild).ToArray();

    [Fact]
    public void NearBlocksAreCombinedAndReleasedWhenThePlayerLeaves()
    {
        var scene = new GameObject("Town");
        var mat = new Material();
        var near = new[] { Piece(scene, mat, 1, 2), Piece(scene, mat, 5, 7) };
        var far = new[] { Piece(scene, mat, 301, 0), Piece(scene, mat, 305, 0) };
        // A MeshFilter with no renderer is left out: the combined mesh below still has only the
        // eight vertices of the two near pieces.
        new GameObject("no renderer") { transform = { parent = scene.transform } }.AddComponent<MeshFilter>().sharedMesh = new Mesh();
        var pivot = new GameObject("pivot").transform;
        new GameObject("camera").AddComponent<CameraFollow>().cameraPivot = pivot;
        // With auto binding on, the combiner tracks the CameraFollow pivot, as the move to x 300
        // below shows, without followPlayer being set.
        scene.AddComponent<DymMeshCombiner>().bAutoBindToCharactorControl = true;
        Frames(3);

        // Near pieces at x 1 and 5 fall in block (0,0) and far pieces at 301 and 305 in block
        // (10,0) with 30-unit blocks, so only the area around the origin pivot is built.
        Transform area = Assert.Single(Children(GameObject.Find("Dym Root _Town").transform));
        Assert.Equal("Area (0,0)", area.name);
        Transform combined = Assert.Single(Children(area));
        Assert.Equal("My mesh 0", combined.name);
        Mesh mesh = combined.GetComponent<MeshFilter>().sharedMesh;
        // Two four-vertex pieces give 8 vertices, and the vertex set is just the two piece
        // positions because each piece's vertices sit at its origin.
        Assert.Equal(8, mesh.vertexCount);
        Assert.Equal(new HashSet<Vector3> { new Vector3(1, 0, 2), new Vector3(5, 0, 7) }, mesh.vertices.ToHashSet());
        Assert.Equal((Vector3.forward, new Vector4(0, 0, 1, -1), new Color32(1, 2, 3, 4)), (mesh.normals.Distinct().Single(), mesh.tangents.Distinct().Single(), mesh.colors32.Distinct().Single()));
        // Renderers baked into the combined mesh are disabled; renderers outside the built area
        // stay on.
        Assert.All(near, r => Assert.False(r.enabled));
        Assert.All(far, r => Assert.True(r.enabled));

        // Moving the pivot to x 300 puts it in block (300 / 30 = 10, 0): the old area is destroyed
        // and its renderers re-enabled, and the far pieces are combined into Area (10,0).
        pivot.position = new Vector3(300, 0, 0);
        Frames(3);
        Assert.True(area == null);
        Assert.All(near, r => Assert.True(r.enabled));
        Assert.All(far, r => Assert.False(r.enabled));
        Assert.Equal("Area (10,0)", Assert.Single(Children(GameObject.Find("Dym Root _Town").transform)).name);
        // Removing the combiner destroys its whole root after one frame.
        UnityEngine.Object.Destroy(scene.GetComponent<DymMeshCombiner>());
        Frames(1);
        Assert.Null(GameObject.Find("Dym Root _Town"));
    }

    [Fact]
    public void AreasQueuedBeyondTheFirstTenAreAllCombined()
    {
        var scene = new GameObject("Wide");
        var mat = new Material();
        // Two pieces in each of 18 blocks: columns -1..1 around the origin and 9..11 around x 300,
        // rows -1..1.
        foreach (int bx in new[] { -1, 0, 1, 9, 10, 11 })
        {
            for (int bz = -1; bz <= 1; bz++)
            {
                Piece(scene, mat, bx * 30 + 1, bz * 30 + 1);
                Piece(scene, mat, bx * 30 + 2, bz * 30 + 2);
            }
        }
        var pivot = new GameObject("pivot").transform;
        scene.AddComponent<DymMeshCombiner>().followPlayer = pivot;
        // One frame at the origin starts the nine areas there; after the move, all nine areas
        // around block (10,0) must exist after 20 frames and none around the origin.
        Frames(1);
        pivot.position = new Vector3(300, 0, 0);
        Frames(20);

        var expected = from bx in new[] { 9, 10, 11 } from bz in new[] { -1, 0, 1 } select $"Area ({bx},{bz})";
        Assert.Equal(expected.OrderBy(n => n), Children(GameObject.Find("Dym Root _Wide").transform).Select(a => a.name).OrderBy(n => n));
    }

    [Fact]
    public void MeshesOverTheVertexLimitAreSplitOversizedOnesGoAloneLoneOnesAreLeft()
    {
        var pivot = new GameObject("pivot").transform;
        var mat = new Material();
        var lone = new List<MeshRenderer>();
        // Each running type gets its own scene with the same pieces: three 30000-vertex meshes, a
        // lone four-vertex piece at x -20 in block (-1,0), and one 70000-vertex mesh.
        foreach (var type in new[] { DymMeshCombiner.RunningType.NORMAL, DymMeshCombiner.RunningType.SMALL_MAX_SIZE })
        {
            var scene = new GameObject(type.ToString());
            for (int i = 0; i < 3; i++)
            {
                Piece(scene, mat, i, 0, 30000);
            }
            lone.Add(Piece(scene, mat, -20, 0));
            Piece(scene, mat, 3, 0, 70000);
            var combiner = scene.AddComponent<DymMeshCombiner>();
            combiner.followPlayer = pivot;
            combiner.mRunningType = type;
        }
        Frames(6);

        // Vertex counts of the combined meshes in the single area under a scene's root, in child
        // order.
        int[] Counts(string name) => Children(Assert.Single(Children(GameObject.Find("Dym Root _" + name).transform)))
            .Select(m => m.GetComponent<MeshFilter>().sharedMesh.vertexCount).ToArray();
        // NORMAL packs two 30000 meshes into 60000 and starts a new mesh for the third, while the
        // 70000 mesh goes alone; SMALL_MAX_SIZE keeps each 30000 mesh separate.
        Assert.Equal(new[] { 70000, 60000, 30000 }, Counts("NORMAL"));
        Assert.Equal(new[] { 70000, 30000, 30000, 30000 }, Counts("SMALL_MAX_SIZE"));
        // The lone piece has no other renderer in its block, no area is built for it, and it stays
        // enabled.
        Assert.All(lone, r => Assert.True(r.enabled));
    }

    [Fact]
    public void NegativeBlocksHaveTheirOwnKeys()
    {
        var a = new LGrid2d<int>();
        var b = new LGrid2d<int>();
        // (-0.5, -31) floors to block (-1, -2) with 30-unit blocks, so it must land on the key a
        // separate grid computes for that block.
        b.Add(7, -0.5f, -31f);
        int key = a.GetKeyByBlock(-1, -2);
        Assert.Equal(new[] { 7 }, b.cells[key]);
        Assert.Equal("(-1,-2)", b.GetDebugKeyInfor(key));
        // Flipping either sign must give a different key, so all four keys are distinct.
        Assert.Equal(4, new[] { key, a.GetKeyByBlock(1, 2), a.GetKeyByBlock(-1, 2), a.GetKeyByBlock(1, -2) }.Distinct().Count());
    }
}

public class VendorTests : World
{
    /// <summary>
    /// Boots, lets one frame pass and clears notices and the SDK call log so each test sees only
    /// its own traffic, then reads GameLuaMain's private vendor field by reflection.
    /// </summary>
    VendorDradeTec StartGame()
    {
        GameLuaMain main = Boot();
        Frames(1);
        notices.Clear();
        XLSDKCall.calls.Clear();
        return (VendorDradeTec)typeof(GameLuaMain).GetField("vendor", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(main);
    }

    /// <summary>
    /// Each recorded SDK call as its name plus comma-joined arguments, formatted with the invariant
    /// culture so 4.99 prints with a dot on any locale.
    /// </summary>
    static string[] Sdk() => XLSDKCall.calls
        .Select(c => c.Key + " " + string.Join(",", c.Value.Select(a => Convert.ToString(a, CultureInfo.InvariantCulture)))).ToArray();

    /// <summary>
    /// Payloads of DRADETEC_EVENT notices with the type dropped, joined by spaces.
    /// </summary>
    string[] Events() => notices.Where(n => n[0] is GameLuaMain.NotifyType.DRADETEC_EVENT)
        .Select(n => string.Join(" ", n.Skip(1))).ToArray();

    [Fact]
    public void CallsAreHandedToTheSdk()
    {
        var vendor = StartGame();
        vendor.doGameStart("acc", "ch", "s1", "Ann", "{}");
        // Share JSON maps to Type, ImgPath, LinkUrl and Caption in that order, followed by a
        // trailing empty argument.
        vendor.doShare("{\"Type\":2,\"ImgPath\":\"a.png\",\"LinkUrl\":\"http://x/\",\"Caption\":\"c\"}");
        // batteryLevel is shared state on SysUtil.Instance, so it is set back to 100 after the
        // read.
        SysUtil.Instance.batteryLevel = 42;
        int battery = vendor.getBattery();
        SysUtil.Instance.batteryLevel = 100;

        Assert.Equal(new[] { "API_GameStart acc,ch,s1,Ann,{}", "API_FBShare 2,a.png,http://x/,c," }, Sdk());
        Assert.Equal(42, battery);
    }

    [Fact]
    public void EventTagsPickTheirSdkCallAndPricesKeepTheirCents()
    {
        var vendor = StartGame();
        // levelup and purchaseCheckout have dedicated SDK calls; any other tag, here bossKilled,
        // goes to API_EventLog with log_id, args and login_platform.
        vendor.gameEventLog("levelup", "{\"lv\":12}");
        vendor.gameEventLog("purchaseCheckout", "{\"price\":4.99,\"IAPID\":\"gem1\",\"currency\":\"USD\"}");
        vendor.gameEventLog("bossKilled", "{\"log_id\":7,\"args\":\"boss=3\",\"login_platform\":\"fb\"}");

        Assert.Equal(new[] { "API_EventLog_levelup 12", "API_EventLog_purchase_checkout 4.99,gem1,USD", "API_EventLog 7,boss=3,fb" }, Sdk());
        // The price is passed as a float, not as text, so 4.99 keeps its cents.
        Assert.Equal(4.99f, XLSDKCall.calls[1].Value[0]);
    }

    [Fact]
    public void LoginAnswerReachesLuaOnTheNextUpdate()
    {
        var vendor = StartGame();
        // Nothing is delivered during login(); the answer arrives on the next frame as three
        // fields led by getLoginData and the device id.
        vendor.login();
        Assert.Empty(Events());
        Frames(1);

        string[] login = Assert.Single(Events()).Split(' ');
        Assert.Equal(3, login.Length);
        Assert.Equal(new[] { "getLoginData", vendor.getDeviceId() }, login[..2]);
    }

    [Fact]
    public void GalleryResultsReachLua()
    {
        var vendor = StartGame();
        string shot = Path.Combine(dir, "shot.png");
        File.WriteAllBytes(shot, new byte[] { 1 });
        // The missing path is saved first so the failure results come before the success ones.
        vendor.savePictureToGallery(Path.Combine(dir, "missing.png"));
        vendor.doGetImagePath(0, 0);
        vendor.savePictureToGallery(shot);
        vendor.doGetImagePath(0, 0);
        Frames(1);

        string saved = Path.Combine(Application.persistentDataPath, "Gallery", "shot.png");
        // Results arrive in call order, and a saved picture is copied under
        // persistentDataPath/Gallery with its file name, which the following image request
        // returns.
        Assert.Equal(new[] { "saveGalleryResult False", "onGetImagePathFailed", "saveGalleryResult True", "onGetImagePathSuccess " + saved }, Events());
    }

    [Fact]
    public void StorageDataIsCopiedBeforeTheNativeBufferGoes()
    {
        StartGame();
        IntPtr buffer = Marshal.AllocHGlobal(3);
        Marshal.Copy(new byte[] { 7, 8, 9 }, 0, buffer, 3);
        // The listener gets a native pointer and a length, and the buffer is freed before the
        // frame that delivers the event, so the bytes must have been copied on receipt.
        XLSDKCall.listener.CSStorageCloud(2, 1, buffer, 3);
        Marshal.FreeHGlobal(buffer);
        Frames(1);

        object[] notice = Assert.Single(notices);
        Assert.Equal(new object[] { GameLuaMain.NotifyType.DRADETEC_EVENT, "storageCloud", 2, 1 }, notice[..4]);
        Assert.Equal(new byte[] { 7, 8, 9 }, (byte[])notice[4]);
    }

    [Fact]
    public void CallbackDuringDeliveryWaitsForTheNextUpdate()
    {
        StartGame();
        // Replaces the notice handler so a pause callback is raised from inside delivery of the
        // first notice.
        GameLuaMain.OnLuaNotify = args =>
        {
            notices.Add(args);
            if (notices.Count == 1)
            {
                XLSDKCall.listener.CSNotifyPause();
            }
        };
        XLSDKCall.listener.CSNotifyResume();
        Frames(1);
        // The pause raised during delivery is held back and only arrives on the next frame.
        Assert.Equal(new[] { "notifyResume" }, Events());
        Frames(1);
        Assert.Equal(new[] { "notifyResume", "notifyPause" }, Events());
    }
}

public class CameraAccelerateTests : World
{
    public override void Dispose()
    {
        // Input.acceleration is static, so it is zeroed after each test.
        Input.acceleration = Vector3.zero;
        base.Dispose();
    }

    [Fact]
    public void TiltTurnsTheCameraFromItsRestingPose()
    {
        // The first reading is taken as the resting pose, so 40 frames at constant tilt leave the
        // angles at 10 and 20.
        Input.acceleration = new Vector3(0.1f, 0.2f, 0);
        var cam = new GameObject("cam");
        cam.transform.eulerAngles = new Vector3(10, 20, 0);
        cam.AddComponent<CameraAccelerate>();
        Frames(40);
        Assert.Equal(10, cam.transform.eulerAngles.x, 0.01);
        Assert.Equal(20, cam.transform.eulerAngles.y, 0.01);

        // A change of (0.2, 0.4) from rest settles after 100 frames at pitch 8 and yaw 19.
        Input.acceleration = new Vector3(0.3f, 0.6f, 0);
        Frames(100);
        Assert.Equal(8, cam.transform.eulerAngles.x, 0.01);
        Assert.Equal(19, cam.transform.eulerAngles.y, 0.01);
    }

    [Fact]
    public void ShakeFiresOnceWithinTheInterval()
    {
        var cam = new GameObject("cam").AddComponent<CameraAccelerate>();
        int shakes = 0;
        cam.shakeEvent += () => shakes++;
        Frames(80);
        // A single z jump to 0.5 is not a shake; 30 frames swinging z between -1 and 1 fire the
        // event once, not once per swing.
        Input.acceleration = new Vector3(0, 0, 0.5f);
        Frames(1);
        Assert.Equal(0, shakes);
        for (int i = 0; i < 30; i++)
        {
            Input.acceleration = new Vector3(0, 0, i % 2 == 0 ? -1 : 1);
            Frames(1);
        }
        Assert.Equal(1, shakes);
    }
}

public class EffectTests : World
{
    public EffectTests()
    {
        // The pool and the ended-particle list are static, so each test starts from empty.
        EffectProxy.Clear();
        EventCenter.particleEnds.Clear();
    }

    [Fact]
    public void TimedOutProxyAndEffectAreQueuedThenFreeRecyclesTheProxy()
    {
        var holder = new GameObject("holder");
        GameObject proxy = EffectProxy.Create(false, 0.5f);
        proxy.transform.parent = holder.transform;
        proxy.transform.localPosition = new Vector3(0, 1, 0);
        var fx = new GameObject("fx");
        var trail = fx.AddComponent<TrailRenderer>();
        trail.AddPosition(Vector3.one);
        var ep = proxy.GetComponent<EffectProxy>();
        // Binding the effect moves it under the proxy's parent at the proxy's local position,
        // clears its trail and gives it an A2EffectControl.
        ep.SetFXObj(fx);
        Assert.Same(holder.transform, fx.transform.parent);
        Assert.Equal(new Vector3(0, 1, 0), fx.transform.localPosition);
        Assert.Equal(0, trail.positionCount);
        Assert.NotNull(fx.GetComponent<A2EffectControl>());

        // After 12 frames nothing has ended; by 18 the proxy and its effect are both reported in
        // particleEnds.
        Frames(12);
        Assert.Empty(EventCenter.particleEnds);
        Frames(6);
        Assert.Equal(new[] { proxy, fx }.ToHashSet(), EventCenter.particleEnds.ToHashSet());

        // Free takes the proxy out of particleEnds but leaves the effect, detaches the effect and
        // parks the inactive proxy under the recycle bin with id -1.
        ep.Free();
        Assert.Equal(new[] { fx }, EventCenter.particleEnds);
        Assert.Null(fx.transform.parent);
        Assert.False(proxy.activeSelf);
        Assert.Same(ResMgr.RecycleBin, proxy.transform.parent);
        Assert.Equal(-1, ep.GetUId());
        Assert.False(ep.IsActive());
    }

    [Fact]
    public void PoolKeepsTwentyFiveAndRecycledProxiesGetNewIds()
    {
        // 26 proxies are freed at once; after a frame only the 26th is destroyed, so the pool
        // keeps 25.
        var proxies = Enumerable.Range(0, 26).Select(i => EffectProxy.Create(true, -1).GetComponent<EffectProxy>()).ToList();
        int[] ids = proxies.Select(p => p.GetUId()).ToArray();
        proxies.ForEach(p => p.Free());
        Frames(1);
        Assert.Equal(new[] { 25 }, Enumerable.Range(0, 26).Where(i => proxies[i] == null));

        // Create reuses the most recently pooled proxy, index 24, and gives it a fresh id.
        EffectProxy again = EffectProxy.Create(false, 0.5f).GetComponent<EffectProxy>();
        Assert.Same(proxies[24], again);
        Assert.True(again.IsActive());
        Assert.NotEqual(ids[24], again.GetUId());
        Assert.NotEqual(-1, again.GetUId());

        var fx = new GameObject("fx");
        again.SetFXObj(fx);
        // The reused proxy times out like a new one and reports itself and its effect after 18
        // frames.
        Frames(18);
        Assert.Equal(new[] { again.gameObject, fx }.ToHashSet(), EventCenter.particleEnds.ToHashSet());
    }

    [Fact]
    public void ResetClearsTrailsOnlyOnActiveEffects()
    {
        var fx = new GameObject("fx");
        var trail = fx.AddComponent<TrailRenderer>();
        var withTrails = fx.AddComponent<ParticleSystem>();
        var trails = withTrails.trails;
        trails.enabled = true;
        var child = new GameObject("child");
        child.transform.parent = fx.transform;
        var plain = child.AddComponent<ParticleSystem>();
        var hidden = new GameObject("hidden");
        var hiddenTrail = hidden.AddComponent<TrailRenderer>();
        hidden.SetActive(false);
        trail.AddPosition(Vector3.one);
        hiddenTrail.AddPosition(Vector3.one);
        // The trail-enabled system, the child system without trails and the inactive object's
        // trail each hold content before Reset.
        withTrails.Emit(4);
        plain.Emit(4);

        fx.AddComponent<A2EffectControl>().Reset();
        hidden.AddComponent<A2EffectControl>().Reset();
        // Reset clears the active trail and the trail-enabled system, keeps the child system's 4
        // particles and leaves the inactive object's trail at 1 point.
        Assert.Equal((0, 0, 4, 1), (trail.positionCount, withTrails.particleCount, plain.particleCount, hiddenTrail.positionCount));
    }

    [Fact]
    public void EffectWithoutParticlesEndsAfterItsLifeTime()
    {
        Frames(30);
        var go = new GameObject("fx");
        var control = go.AddComponent<NoPSEffectControl>();
        control.lifeTime = 0.5f;
        var alive = new List<bool>();
        for (int i = 0; i < 16; i++)
        {
            Frames(1);
            alive.Add(control.DoUpdate());
        }
        // With lifeTime 0.5, DoUpdate still reports alive after the 14th frame and not after the
        // 16th.
        Assert.True(alive[13]);
        Assert.False(alive[15]);

        // Disabling and re-enabling the object restarts its lifetime.
        go.SetActive(false);
        go.SetActive(true);
        Frames(1);
        Assert.True(control.DoUpdate());
    }

    [Fact]
    public void ParticleObjectIsDestroyedOnceItStops()
    {
        var go = new GameObject("ps");
        var ps = go.AddComponent<ParticleSystem>();
        go.AddComponent<AutoDestructParticleSystem>();
        Frames(2);
        Assert.True(go != null);
        // The object survives while its system plays and is destroyed one frame after Stop.
        ps.Stop();
        Frames(1);
        Assert.True(go == null);
    }
}
