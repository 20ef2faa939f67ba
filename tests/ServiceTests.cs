/*
 * Checks per-frame services driven by the World harness: ObjMoveMgr movement and turning,
 * ResLoader job queues, scene mechanism and quality controls, and ResolutionMgr scene scale,
 * screen size and brightness. Unity log messages are collected into logs for the lifetime of each
 * test instance, so tests can assert on logged text and exception types. ResLoader is fed small
 * coroutines: Steps logs around a set number of frames, Gate holds until the instance's open flag
 * is set, and Broken throws after one frame. Resolution tests create a main and a UI camera, set a
 * known window brightness and call ResolutionMgr.Init before each test.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using daldarel;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

public class ServiceTests : World
{
    readonly List<(string text, LogType type)> logs = new List<(string, LogType)>();
    bool open;

    public ServiceTests()
    {
        // Subscribed per instance and removed in Dispose so later tests do not write into this
        // list.
        Application.logMessageReceived += OnLog;
    }

    void OnLog(string text, string stack, LogType type) => logs.Add((text, type));

    public override void Dispose()
    {
        Application.logMessageReceived -= OnLog;
        base.Dispose();
    }

    /// <summary>
    /// Boots and registers a new transform with ObjMoveMgr, returning its id and the transform.
    /// </summary>
    static (int id, Transform t) Mover()
    {
        Boot();
        Transform t = new GameObject("unit").transform;
        return (ObjMoveMgr.Inst.AddObj(t), t);
    }

    static IEnumerator Steps(List<string> log, string name, int frames)
    {
        log.Add(name);
        for (int i = 0; i < frames; i++)
        {
            yield return null;
        }
        log.Add(name + " end");
    }

    IEnumerator Gate(List<string> log, int extra)
    {
        // Because of short-circuiting, extra counts down only once open is true, so a gate with
        // extra 1 yields one more frame after opening before logging L.
        while (!open || extra-- > 0)
        {
            yield return null;
        }
        log.Add("L");
    }

    static IEnumerator Broken()
    {
        yield return null;
        throw new InvalidOperationException("broken");
    }

    [Fact]
    public void MoveReachesTargetOverTimeWithShadow()
    {
        var (id, t) = Mover();
        Transform shadow = new GameObject("shadow").transform;
        var target = new Vector3(2.3f, -1.7f, 0.9f);
        ObjMoveMgr.Inst.SetShadow(id, shadow);
        ObjMoveMgr.Inst.SetMove(id, target.x, target.y, target.z, 0.5f);
        // Six frames of 0.05 cover 0.3 of the 0.5 duration, putting x at 60% of 2.3; five more
        // pass 0.5 and land exactly on target.
        Frames(6, 0.05f);
        Assert.Equal(2.3f * 0.6f, t.position.x, 3);
        Frames(5, 0.05f);
        Assert.Equal(target, t.position);
        // The shadow follows at an offset of (0, 0.1, 0.1) from the mover.
        Assert.Equal(target + new Vector3(0, 0.1f, 0.1f), shadow.position);
        // A duration of 0.03, shorter than one 0.05 frame, reaches the target in that frame.
        ObjMoveMgr.Inst.SetMove(id, -0.7f, 0.4f, 2f, 0.03f);
        Frames(1, 0.05f);
        Assert.Equal(new Vector3(-0.7f, 0.4f, 2f), t.position);
    }

    [Fact]
    public void TurnBlendsForwardOverItsTime()
    {
        var (id, t) = Mover();
        // Half of the 0.1 turn time leaves forward halfway from +z to +x, about (0.707, 0, 0.707);
        // two more frames finish the turn.
        ObjMoveMgr.Inst.SetForward(id, 1, 0, 0, 0.1f);
        Frames(1, 0.05f);
        Assert.Equal(0.707f, t.forward.x, 2);
        Assert.Equal(0.707f, t.forward.z, 2);
        Frames(2, 0.05f);
        Assert.Equal(1f, t.forward.x, 3);
    }

    [Fact]
    public void StopSnapsAndDeletedObjectsStayPut()
    {
        var (id, t) = Mover();
        Transform other = new GameObject("other").transform;
        int otherId = ObjMoveMgr.Inst.AddObj(other);
        ObjMoveMgr.Inst.SetMove(id, 4, 0, 0, 1f);
        ObjMoveMgr.Inst.SetForward(id, 1, 0, 0, 1f);
        ObjMoveMgr.Inst.SetMove(otherId, 5, 5, 5, 1f);
        Frames(1);
        // Stop snaps position and facing to their targets at once and no further movement follows;
        // a deleted object keeps its position.
        ObjMoveMgr.Inst.Stop(id);
        ObjMoveMgr.Inst.DelObj(otherId);
        Assert.Equal(new Vector3(4, 0, 0), t.position);
        Assert.Equal(1f, t.forward.x, 3);
        Vector3 at = other.position;
        Frames(3);
        Assert.Equal(new Vector3(4, 0, 0), t.position);
        Assert.Equal(at, other.position);
        ObjMoveMgr.Inst.DelObj(otherId);
        // Deleting an id a second time logs DelObj Failed.
        Assert.Contains(logs, l => l.text == "DelObj Failed ");
        other.position = Vector3.zero;
        // The same transform can be registered again under a new id and moves normally.
        int again = ObjMoveMgr.Inst.AddObj(other);
        ObjMoveMgr.Inst.SetMove(again, 1, 0, 0, 1f);
        Frames(15);
        Assert.Equal(0.5f, other.position.x, 2);
    }

    [Fact]
    public void LoadJobRunsOverFramesAndCallsBackWithIt()
    {
        Boot();
        var log = new List<string>();
        IEnumerator job = Steps(log, "a", 3), done = null;
        // The callback fires only after the job's last step and receives the job itself.
        ResLoader.Instance.StartAsyncLoad(job, "a", r => done = r);
        Frames(2);
        Assert.Null(done);
        Until(() => done != null);
        Assert.Same(job, done);
        Assert.Equal(new[] { "a", "a end" }, log);
    }

    [Fact]
    public void QueuedJobsAreNamedAndUnloadsWaitForLoadsThenGoFirst()
    {
        Boot();
        var log = new List<string>();
        // Twenty gated loads, every other one with an extra frame, queue ahead of late load and
        // old unload.
        for (int i = 0; i < 20; i++)
        {
            ResLoader.Instance.StartAsyncLoad(Gate(log, i % 2));
        }
        ResLoader.Instance.StartAsyncLoad(Steps(log, "late", 0), "late load");
        ResLoader.Instance.StartUnloadRes(Steps(log, "unload", 0), "old unload");
        ResLoader.Instance.DiagnoseJobQueue();
        // DiagnoseJobQueue logs each queued job by the name it was given.
        Assert.Contains(logs, l => l.text == "loadTask loading :late load");
        Assert.Contains(logs, l => l.text == "unloadTask loading :old unload");
        Frames(2);
        open = true;
        Until(() => !ResLoader.Instance.HasLoadTask() && !ResLoader.Instance.HasUnLoadTask());
        // The unload waits until the twenty loads finish and then runs before late load, which was
        // queued before it.
        Assert.Equal(Enumerable.Repeat("L", 20).Concat(new[] { "unload", "unload end", "late", "late end" }), log);
    }

    [Fact]
    public void FailingJobsAreLoggedLoadsStillCallBackUnloadsEnd()
    {
        Boot();
        IEnumerator done = null;
        ResLoader.Instance.StartAsyncLoad(Broken(), null, r => done = r);
        Until(() => done != null);
        // An exception in a load is logged as LogType.Exception and the callback still gets the
        // job; a throwing unload still leaves the unload queue.
        Assert.Contains(logs, l => l.type == LogType.Exception && l.text.Contains("broken"));
        ResLoader.Instance.StartUnloadRes(Broken());
        Until(() => !ResLoader.Instance.HasUnLoadTask());
    }

    [Fact]
    public void CloseAllJobStopsRunningJobsAndLoadsGoOn()
    {
        Boot();
        var log = new List<string>();
        ResLoader.Instance.StartAsyncLoad(Steps(log, "a", 2));
        ResLoader.Instance.CloseAllJob();
        Frames(4);
        IEnumerator done = null;
        ResLoader.Instance.StartAsyncLoad(Steps(log, "b", 2), null, r => done = r);
        Until(() => done != null);
        // CloseAllJob stopped a after its first step, so there is no "a end", while the later load
        // runs and calls back.
        Assert.Equal(new[] { "a", "b", "b end" }, log);
    }

    [Fact]
    public void MechanismAnimatesOnFirstControllerContact()
    {
        var door = new GameObject("door");
        var anim = door.AddComponent<Animator>();
        var mech = door.AddComponent<SceneMechanismCtrl>();
        mech.animHost = anim;
        var bare = new GameObject("bare").AddComponent<SceneMechanismCtrl>();
        Frames(1);
        // The animator starts disabled, and a control with no animHost deactivates its own object.
        Assert.False(anim.enabled);
        Assert.False(bare.gameObject.activeSelf);
        // A plain collider is ignored; a CharacterController enables the animator and disables the
        // control, so only the first contact counts.
        door.SendMessage("OnTriggerEnter", new GameObject("rock").AddComponent<Collider>());
        Assert.False(anim.enabled);
        door.SendMessage("OnTriggerEnter", new GameObject("hero").AddComponent<CharacterController>());
        Assert.True(anim.enabled);
        Assert.False(mech.enabled);
    }

    [Fact]
    public void SceneObjectsBelowQualityLevelAreDestroyed()
    {
        // The quality level is global, so it is restored in finally.
        int level = QualitySettings.GetQualityLevel();
        try
        {
            QualitySettings.SetQualityLevel(1);
            GameObject low = new GameObject("low").AddComponent<SceneQualityCtrl>().gameObject;
            QualitySettings.SetQualityLevel(2);
            GameObject high = new GameObject("high").AddComponent<SceneQualityCtrl>().gameObject;
            Frames(1);
            // The object added at level 1 is destroyed once the level is 2, while the one added at
            // level 2 stays active.
            Assert.True(low == null);
            Assert.True(high != null && high.activeSelf);
        }
        finally
        {
            QualitySettings.SetQualityLevel(level);
        }
    }
}

public class ResolutionTests : World
{
    readonly Camera main, ui;
    /// <summary>
    /// Window attributes of the current activity, where the brightness is read and written.
    /// </summary>
    readonly AndroidJavaObject attributes = new AndroidJavaClass("com.unity3d.player.UnityPlayer")
        .GetStatic<AndroidJavaObject>("currentActivity").Call<AndroidJavaObject>("getWindow").Call<AndroidJavaObject>("getAttributes");

    public ResolutionTests()
    {
        var cam = new GameObject("Main Camera") { tag = "MainCamera" };
        main = cam.AddComponent<Camera>();
        ui = new GameObject("UICamera").AddComponent<Camera>();
        // A known brightness set before Init gives ResetBrightness a value to return to.
        attributes.Set("screenBrightness", 0.8f);
        ResolutionMgr.Init();
    }

    [Fact]
    public void SceneRendersAtReducedSizeThroughUiCamera()
    {
        int w = main.pixelWidth, h = main.pixelHeight;
        ResolutionMgr.SetSceneResolution(0.5f);
        // Setting the same scale twice still leaves one command buffer with one draw.
        ResolutionMgr.SetSceneResolution(0.5f);
        RenderTexture rt = main.targetTexture;
        // At 0.5 the main camera renders into a half-size texture that the UI camera draws as a
        // four-vertex quad before opaque geometry.
        Assert.Equal((w / 2, h / 2), (rt.width, rt.height));
        CommandBuffer buffer = Assert.Single(ui.GetCommandBuffers(CameraEvent.BeforeForwardOpaque));
        var draw = Assert.Single(buffer.draws);
        Assert.Same(rt, draw.material.GetTexture("_MainTex"));
        Assert.Equal(4, draw.mesh.vertices.Length);
        // 0 and 1.5 are ignored: the scale stays 0.5 and the same texture stays bound.
        ResolutionMgr.SetSceneResolution(0f);
        ResolutionMgr.SetSceneResolution(1.5f);
        Assert.Equal(0.5f, ResolutionMgr.Scale);
        Assert.Same(rt, main.targetTexture);
        ResolutionMgr.SetSceneResolution(0.75f);
        // 0.75 rebuilds the texture at (int)(w * 0.75) by (int)(h * 0.75) and still leaves a
        // single draw.
        Assert.Equal(((int)(w * 0.75f), (int)(h * 0.75f)), (main.targetTexture.width, main.targetTexture.height));
        Assert.Single(Assert.Single(ui.GetCommandBuffers(CameraEvent.BeforeForwardOpaque)).draws);
        // 1 removes the target texture and the UI command buffer.
        ResolutionMgr.SetSceneResolution(1f);
        Assert.Null(main.targetTexture);
        Assert.Empty(ui.GetCommandBuffers(CameraEvent.BeforeForwardOpaque));
    }

    [Fact]
    public void UiCameraMadeAfterInitStillGetsTheQuad()
    {
        UnityEngine.Object.Destroy(ui.gameObject);
        Frames(1);
        // Clearing the private static screenQuad lets Init run again with no UI camera present.
        typeof(ResolutionMgr).GetField("screenQuad", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        ResolutionMgr.Init();
        ResolutionMgr.SetSceneResolution(0.5f);
        // Without a UI camera the scale stays 1; once one exists, the next call attaches the quad.
        Assert.Equal(1f, ResolutionMgr.Scale);
        Camera later = new GameObject("UICamera").AddComponent<Camera>();
        ResolutionMgr.SetSceneResolution(0.5f);
        Assert.Equal(4, Assert.Single(Assert.Single(later.GetCommandBuffers(CameraEvent.BeforeForwardOpaque)).draws).mesh.vertices.Length);
        ResolutionMgr.SetSceneResolution(1f);
    }

    [Fact]
    public void ScreenScalesFromTheFirstSize()
    {
        int w = Screen.width, h = Screen.height;
        // Each scale is taken from the size at first use, so 0.75 after 0.5 gives three quarters
        // of the original size, not of the halved one.
        ResolutionMgr.SetScreenResolution(0.5f);
        Assert.Equal((w / 2, h / 2), (Screen.width, Screen.height));
        ResolutionMgr.SetScreenResolution(0.75f);
        Assert.Equal((w * 3 / 4, h * 3 / 4), (Screen.width, Screen.height));
        ResolutionMgr.SetScreenResolution(1f);
        Assert.Equal((w, h), (Screen.width, Screen.height));
    }

    [Fact]
    public void BrightnessIsSetOnTheWindowAndReset()
    {
        ResolutionMgr.SetScreenBrightness(0.3f);
        Assert.Equal(0.3f, attributes.Get<float>("screenBrightness"));
        // ResetBrightness returns to the 0.8 set before Init.
        ResolutionMgr.ResetBrightness();
        Assert.Equal(0.8f, attributes.Get<float>("screenBrightness"));
    }
}
