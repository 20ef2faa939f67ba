// Stand-in for the XLSDK vendor SDK (sign-in, purchase, push, event log, video) and its native
// bridge. It records every API_ call, keeps the little state later calls read, and answers through
// the listener the way the SDK would. Billing always answers unpaid; nothing makes a purchase succeed.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine;

public static class XLSDKCall
{
    /// <summary>Every API_ call in order: its name and the arguments as passed.</summary>
    public static readonly List<KeyValuePair<string, object[]>> calls = new List<KeyValuePair<string, object[]>>();

    public static XLSDKCallBackBase listener;

    static readonly string deviceId = Guid.NewGuid().ToString();
    static bool pushEnabled;
    static bool floatingBallShown;

    static void Rec(string name, params object[] args)
    {
        calls.Add(new KeyValuePair<string, object[]>(name, args));
    }

    /// <summary>
    /// Hands each text to the callback as a native ANSI string, freed once the callback returns.
    /// </summary>
    static void Answer(Action<IntPtr[]> callback, params string[] texts)
    {
        IntPtr[] ptrs = new IntPtr[texts.Length];
        try
        {
            for (int i = 0; i < texts.Length; i++)
            {
                ptrs[i] = Marshal.StringToHGlobalAnsi(texts[i]);
            }
            callback(ptrs);
        }
        finally
        {
            foreach (IntPtr p in ptrs)
            {
                if (p != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(p);
                }
            }
        }
    }

    // Lifecycle and sign-in
    public static void API_Init() { Rec(nameof(API_Init)); }
    public static void API_Destroy() { Rec(nameof(API_Destroy)); }
    public static void API_Logout() { Rec(nameof(API_Logout)); }
    public static void API_AutoLogin(int a) { Rec(nameof(API_AutoLogin), a); }

    public static void API_Login()
    {
        Rec(nameof(API_Login));
        XLSDKCallBackBase l = listener;
        if (l != null)
        {
            Answer(p => l.CSGetLoginData(p[0], p[1]), deviceId, Guid.NewGuid().ToString());
        }
    }

    public static string API_GetDeviceID() { Rec(nameof(API_GetDeviceID)); return deviceId; }

    // No channel on this machine.
    public static string API_GetChannel() { Rec(nameof(API_GetChannel)); return ""; }

    public static void API_GameStart(string a, string b, string c, string d, string e) { Rec(nameof(API_GameStart), a, b, c, d, e); }
    public static void API_FBShare(int a, string b, string c, string d, string e) { Rec(nameof(API_FBShare), a, b, c, d, e); }

    // Push
    public static void API_LocalPushAdd(int a, string b, string c, string d, string e, string f, bool g) { Rec(nameof(API_LocalPushAdd), a, b, c, d, e, f, g); }
    public static void API_LocalPushAddByTimeStamp(int a, string b, string c, string d, bool e) { Rec(nameof(API_LocalPushAddByTimeStamp), a, b, c, d, e); }
    public static void API_LocalPushClear(int a) { Rec(nameof(API_LocalPushClear), a); }
    public static void API_LocalPushClearAll() { Rec(nameof(API_LocalPushClearAll)); }
    public static void API_EnablePush() { Rec(nameof(API_EnablePush)); pushEnabled = true; }
    public static void API_DisablePush() { Rec(nameof(API_DisablePush)); pushEnabled = false; }
    public static bool API_IsPushEnable() { Rec(nameof(API_IsPushEnable)); return pushEnabled; }

    // Views
    public static void API_FirstView() { Rec(nameof(API_FirstView)); }
    public static void API_FirstViewPatched() { Rec(nameof(API_FirstViewPatched)); }
    public static void API_FirstViewLogined() { Rec(nameof(API_FirstViewLogined)); }
    public static void API_PayRuleView() { Rec(nameof(API_PayRuleView)); }
    public static void API_ShowAgreeView() { Rec(nameof(API_ShowAgreeView)); }
    public static void API_ShowAgeView(string a, string b, string c, string d) { Rec(nameof(API_ShowAgeView), a, b, c, d); }
    public static void API_OpenWebView(string a) { Rec(nameof(API_OpenWebView), a); }
    public static void API_OpenStoreComment(bool a) { Rec(nameof(API_OpenStoreComment), a); }
    public static void API_ShowLoadingProgress(string a) { Rec(nameof(API_ShowLoadingProgress), a); }
    public static void API_SetLoadingProgressMsg(string a) { Rec(nameof(API_SetLoadingProgressMsg), a); }
    public static void API_HideLoadingProgress() { Rec(nameof(API_HideLoadingProgress)); }

    public static void API_ShowFloatingBall(int value, int pos)
    {
        Rec(nameof(API_ShowFloatingBall), value, pos);
        bool wasShown = floatingBallShown;
        floatingBallShown = value != 0;
        XLSDKCallBackBase l = listener;
        if (wasShown && !floatingBallShown && l != null)
        {
            l.CSFloatBallHideCB();
        }
    }

    public static bool API_IsFloatingBallShow() { Rec(nameof(API_IsFloatingBallShow)); return floatingBallShown; }

    // Billing: always answers unpaid.
    const string BillingUnavailable = "billing is not available on this machine";

    static void PurchaseFail()
    {
        XLSDKCallBackBase l = listener;
        if (l != null)
        {
            Answer(p => l.CSIAPPurchaseFail(p[0]), BillingUnavailable);
        }
    }

    public static bool API_IAP_OrderStart(string a, string b, int c)
    {
        Rec(nameof(API_IAP_OrderStart), a, b, c);
        PurchaseFail();
        return false;
    }

    public static bool API_WebPay_OrderStart(string a, string b, string c)
    {
        Rec(nameof(API_WebPay_OrderStart), a, b, c);
        PurchaseFail();
        return false;
    }

    public static void API_IAP_OrderFinish(string a, string b) { Rec(nameof(API_IAP_OrderFinish), a, b); }
    public static void API_IAP_OrderRetry() { Rec(nameof(API_IAP_OrderRetry)); }
    public static void API_WebPay_OrderFinish(string a, string b) { Rec(nameof(API_WebPay_OrderFinish), a, b); }
    public static void API_WebPay_OrderRetry() { Rec(nameof(API_WebPay_OrderRetry)); }
    public static void API_WebPay_OrderVerify() { Rec(nameof(API_WebPay_OrderVerify)); }
    public static void API_SetSubmittal(int a) { Rec(nameof(API_SetSubmittal), a); }

    // Network
    public static int API_GetNetworkType()
    {
        Rec(nameof(API_GetNetworkType));
        return System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable() ? 1 : 0;
    }

    public static void API_SetNetworkStateListener(bool a) { Rec(nameof(API_SetNetworkStateListener), a); }

    // Event log
    public static void API_EventLog_TapToStart() { Rec(nameof(API_EventLog_TapToStart)); }
    public static void API_EventLog_ShowAnnounce() { Rec(nameof(API_EventLog_ShowAnnounce)); }
    public static void API_EventLog_ShowServerList() { Rec(nameof(API_EventLog_ShowServerList)); }
    public static void API_EventLog_SelectServer() { Rec(nameof(API_EventLog_SelectServer)); }
    public static void API_EventLog_ClickEnterWorld(string a) { Rec(nameof(API_EventLog_ClickEnterWorld), a); }
    public static void API_EventLog_GetCharacterList() { Rec(nameof(API_EventLog_GetCharacterList)); }
    public static void API_EventLog_ClickCreateCharacter() { Rec(nameof(API_EventLog_ClickCreateCharacter)); }
    public static void API_EventLog_CreateCharacterSucceed(string a, string b) { Rec(nameof(API_EventLog_CreateCharacterSucceed), a, b); }
    public static void API_EventLog_EnterMainScene() { Rec(nameof(API_EventLog_EnterMainScene)); }
    public static void API_EventLog_xlTutorial_begin(string a) { Rec(nameof(API_EventLog_xlTutorial_begin), a); }
    public static void API_EventLog_xlTutorial_complete(string a) { Rec(nameof(API_EventLog_xlTutorial_complete), a); }
    public static void API_EventLog_levelup(int a) { Rec(nameof(API_EventLog_levelup), a); }
    public static void API_EventLog_SpentCredits(int a, string b, string c) { Rec(nameof(API_EventLog_SpentCredits), a, b, c); }
    public static void API_EventLog_purchase_showlist(string a) { Rec(nameof(API_EventLog_purchase_showlist), a); }
    public static void API_EventLog_purchase_checkout(float a, string b, string c) { Rec(nameof(API_EventLog_purchase_checkout), a, b, c); }
    public static void API_EventLog_purchase_complete(float a, string b, string c) { Rec(nameof(API_EventLog_purchase_complete), a, b, c); }
    public static void API_EventLog_patch_start(string a) { Rec(nameof(API_EventLog_patch_start), a); }
    public static void API_EventLog_patch_error(string a, string b, string c) { Rec(nameof(API_EventLog_patch_error), a, b, c); }
    public static void API_EventLog_patch_end(string a, string b, string c) { Rec(nameof(API_EventLog_patch_end), a, b, c); }
    public static void API_EventLogS(string a, string b, string c) { Rec(nameof(API_EventLogS), a, b, c); }
    public static void API_EventLog(int a, string b, string c) { Rec(nameof(API_EventLog), a, b, c); }

    // Video
    public static void API_PlayVideo(string a, int b, bool c, string d) { Rec(nameof(API_PlayVideo), a, b, c, d); }
    public static void API_PlayVideoRect(string a, int b, bool c, int d, int e, int f, int g, string h) { Rec(nameof(API_PlayVideoRect), a, b, c, d, e, f, g, h); }
    public static void API_StopVideo() { Rec(nameof(API_StopVideo)); }
}

/// <summary>
/// Receives the SDK callbacks; string arguments arrive as native ANSI pointers valid only during
/// the call. Creating one makes it the SDK's listener.
/// </summary>
public class XLSDKCallBackBase : ScriptableObject
{
    public XLSDKCallBackBase()
    {
        XLSDKCall.listener = this;
    }

    public virtual void CSAgeViewQuota(IntPtr _kQuota, IntPtr _kOrderKey) { }
    public virtual void CSAgreeViewOK() { }
    public virtual void CSFirstViewFinish(IntPtr _kGroup, int _nCloseCmd) { }
    public virtual void CSFloatBallHideCB() { }
    public virtual void CSGetFBInviteData(IntPtr _kFBIDList) { }
    public virtual void CSGetFBLogined() { }
    public virtual void CSGetFBLogout() { }
    public virtual void CSGetLoginData(IntPtr _kLoginID, IntPtr _kLoginToken) { }
    public virtual void CSGVoiceEvents(IntPtr _kEventID, int _nSuccess, IntPtr _kEventData) { }
    public virtual void CSIAPConsumeFail(IntPtr _kMsg) { }
    public virtual void CSIAPConsumeSuccess(IntPtr _kPayload) { }
    public virtual void CSIAPPurchaseFail(IntPtr _kMsg) { }
    public virtual void CSIAPPurchaseSuccess(IntPtr _kReceipt, IntPtr _kPayload) { }
    public virtual void CSIAPPurchaseSuccessiOS(IntPtr _kReceipt, IntPtr _kPayload, IntPtr _kTransID, int _nReceiptLen) { }
    public virtual void CSNetworkState(int _nType, int _nSignal) { }
    public virtual void CSNotifyPause() { }
    public virtual void CSNotifyResume() { }
    public virtual void CSOtherEvents(IntPtr _kEventID, IntPtr _kEventData) { }
    public virtual void CSBatteryState(int _nState, float _fLevel) { }
    public virtual void CSStorageCloud(int _nMode, int _nSuccess, IntPtr _kData, int _nSize) { }
}
