/*
 * Connects the game's IVendor interface to the XLSDK native SDK. Calls from the game go straight
 * to static XLSDKCall methods, and several interface methods have empty bodies. Results come back
 * on the nested VendorDradeTecCallBack, which turns native string pointers into managed strings
 * and queues each event as an argument array in the static _list. update() later hands each queued
 * array to GameLuaMain.LuaNotify as a DRADETEC_EVENT with an event name. init() must run first,
 * because it creates both _list and cbInstance, and the gallery, image-path and questionnaire
 * methods send their results through that same queue.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Assets.Script.UIComponent.ext;
using daldarel;
using LitJson;
using daldarel.ui;
using PlatformUtil;

namespace Vendor {
  public class VendorDradeTec : IVendor {

    /// <summary>
    /// Receives SDK callbacks and forwards each as a DRADETEC_EVENT message tagged with an event
    /// name the Lua side switches on.
    /// </summary>
    public class VendorDradeTecCallBack : XLSDKCallBackBase
    {
      public VendorDradeTecCallBack() : base()
      {
      }

        /// <summary>
        /// Each message is an argument list: the notify type, the event name, then the payload
        /// values. It is queued rather than sent, and it reaches Lua at the next update().
        /// </summary>
        private void SendMsgToLua(params object[] args)
        {
            VendorDradeTec.AddToList(args);
        }

        public void SaveGalleryResult(bool ret)
        {
            // ret is the result handed over by savePictureToGallery's delegate.
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "saveGalleryResult", ret);
        }

        public void GetImagePath(String path)
        {
            // A null or empty path becomes onGetImagePathFailed with no payload; any other path is
            // sent unchanged.
            if (!string.IsNullOrEmpty(path))
            {
                SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "onGetImagePathSuccess", path);
            }
            else
            {
                SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "onGetImagePathFailed");
            }
        }


        public void OnFinishQuestionnaire(String msg)
        {
            // The questionnaire message is queued like an SDK event, coming through
            // onFinishQuestionnaire on the vendor.
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "onFinishQuestionnaire", msg);
        }

        public override void CSAgeViewQuota(IntPtr _kQuota, IntPtr _kOrderKey) {
            // PtrToStringAnsi reads each pointer up to its first zero byte, and a null pointer
            // reaches Lua as null.
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "ageViewQuota", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kQuota), System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kOrderKey));
        }

        public override void CSAgreeViewOK() {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "agreeViewOk");
        }

        public override void CSFirstViewFinish(IntPtr _kGroup, int _nCloseCmd) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "firstViewFinish", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kGroup), _nCloseCmd);
        }

        public override void CSFloatBallHideCB() {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "floatBallHide");
        }

        public override void CSGetFBInviteData(IntPtr _kFBIDList) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "getFBInviteData", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kFBIDList));
        }

        public override void CSGetFBLogined() {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "getFBLogined");
        }

        public override void CSGetFBLogout() {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "getFBLogout");
        }

        public override void CSGetLoginData(IntPtr _kLoginID, IntPtr _kLoginToken) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "getLoginData", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kLoginID), System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kLoginToken));
        }

        public override void CSGVoiceEvents(IntPtr _kEventID, int _nSuccess, IntPtr _kEventData) {
            // _nSuccess stays an int rather than a bool, so Lua receives the raw value.
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "gVoiceEvents", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kEventID), _nSuccess, System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kEventData));
        }

        public override void CSIAPConsumeFail(IntPtr _kMsg) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "iAPConsumeFail", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kMsg));
        }

        public override void CSIAPConsumeSuccess(IntPtr _kPayload) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "iAPConsumeSuccess", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kPayload));
        }

        public override void CSIAPPurchaseFail(IntPtr _kMsg) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "iAPPurchaseFail", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kMsg));
        }

        public override void CSIAPPurchaseSuccess(IntPtr _kReceipt, IntPtr _kPayload) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "iAPPurchaseSuccess", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kReceipt), System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kPayload));
        }

        public override void CSIAPPurchaseSuccessiOS(IntPtr _kReceipt, IntPtr _kPayload, IntPtr _kTransID, int _nReceiptLen) {
            // The receipt is read up to its first zero byte; _nReceiptLen is forwarded as a
            // separate value and does not limit that read.
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "iAPPurchaseSuccessiOS", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kReceipt), System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kPayload), System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kTransID), _nReceiptLen);
        }

        public override void CSNetworkState(int _nType, int _nSignal) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "networkState", _nType, _nSignal);
        }

        public override void CSNotifyPause() {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "notifyPause");
        }

        public override void CSNotifyResume() {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "notifyResume");
        }

        public override void CSOtherEvents(IntPtr _kEventID, IntPtr _kEventData) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "otherEvents", System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kEventID), System.Runtime.InteropServices.Marshal.PtrToStringAnsi(_kEventData));
        }

        public override void CSBatteryState(int _nState, float _fLevel) {
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "batteryState", _nState, _fLevel);
        }

        public override void CSStorageCloud(int _nMode, int _nSuccess, IntPtr _kData, int _nSize) {
            // The pointer means nothing once the callback returns, so a copy of its bytes is queued.
            byte[] data = new byte[_nSize];
            // With a null pointer the array stays all zeros, so Lua still gets _nSize bytes along
            // with the size argument.
            if (_kData != IntPtr.Zero)
            {
                System.Runtime.InteropServices.Marshal.Copy(_kData, data, 0, _nSize);
            }
            SendMsgToLua(GameLuaMain.NotifyType.DRADETEC_EVENT, "storageCloud", _nMode, _nSuccess, data, _nSize);
        }
    }

    public void exit() {
      // Ends the SDK session; _list and cbInstance are left as they are.
      XLSDKCall.API_Destroy();
    }

    public void init() {
      // The queue is created here, before API_Init runs. AddToList has no list to add to until
      // this line has run.
      _list = new List<object[]>();
      // XLSDKCallBackBase is a ScriptableObject, so the receiver is made with CreateInstance
      // rather than new.
      cbInstance = ScriptableObject.CreateInstance<VendorDradeTecCallBack>();
      XLSDKCall.API_Init();
    }

    public bool isInitDone() {
      // Reports ready at once, whatever the state of init or the SDK.
      return true;
    }

    public void login() {
      XLSDKCall.API_Login();
    }

    public void logout() {
      XLSDKCall.API_Logout();
    }

    /// <summary>
    /// Empty body: extend data is not passed to this SDK.
    /// </summary>
    public void submitExtendData(string dataType, string dataStr) {
    }

    public void getProductsList() {
    }

    /// <summary>
    /// Empty body; purchases in this class go through iapOrderStart and webPayOrderStart.
    /// </summary>
    public void doPay(string goodsName, int goodsNumber, string goodsId,
      string goodsRegisterId, double goodsPrice, string customparams, string goodsDescribe) {

    }

    public void doPromotingPay(string goodsName, int goodsNumber, string goodsId,
      string goodsRegisterId, double goodsPrice, string customparams, string goodsDescribe) {

    }

    /// <summary>
    /// The battery level comes from PlatformUtil.SysUtil, not from the SDK.
    /// </summary>
    public int getBattery()
      {
          return PlatformUtil.SysUtil.Instance.getBattery();
      }

    public void doInvestigation() {

    }

    //问卷完成回调
    public void onFinishQuestionnaire(String msg)
      {
           // Goes through the callback object so that the message reaches Lua through the queue;
           // cbInstance must have been set by init.
           cbInstance.OnFinishQuestionnaire(msg);
      }
    // 分享
    public void doShare(string data)
      {
          // Missing keys give 0 or an empty string through the helpers below.
          JsonData jsonData = JsonMapper.ToObject(data);
          int type = getIntFormKey(jsonData, "Type");
          string ImgPath = getStringFormKey(jsonData, "ImgPath");
          string LinkUrl = getStringFormKey(jsonData, "LinkUrl");
          string Caption = getStringFormKey(jsonData, "Caption");
          string Description = getStringFormKey(jsonData, "Description");
          Debug.Log(string.Format("API_FBShare: {0} {1} {2} {3} {4}", type, ImgPath, LinkUrl, Caption, Description));
          XLSDKCall.API_FBShare(type, ImgPath, LinkUrl, Caption, Description);
        }

    public void doOpenRequestReview() {
    }

    public void changeAccount() {
    }

    public void openUserCenter() {
    }

    public string getDeviceId() {
        return XLSDKCall.API_GetDeviceID();
    }

    public string getChannel() {
      return XLSDKCall.API_GetChannel();
    }

    public void setExtData(string data, String type) {
    }

    public void regLocalPushMsg(int Id, string Title, string Content, string Date, string Hour, string Min, bool Daily) {
      // Date, hour and minute are passed to the SDK as strings, exactly as given.
      XLSDKCall.API_LocalPushAdd(Id, Title, Content, Date, Hour, Min, Daily);
    }

    public void regLocalPushMsgByTimeStamp(int _nPushID, string _kTitle, string _kContent, string _kTimeStamp, bool _bDaily) {
      XLSDKCall.API_LocalPushAddByTimeStamp(_nPushID, _kTitle, _kContent, _kTimeStamp, _bDaily);
    }

    public void clearLocalPushMsgById(int _nPushID) {
      XLSDKCall.API_LocalPushClear(_nPushID);
    }

    public void clearLocalPushMsg() {
      XLSDKCall.API_LocalPushClearAll();
    }

    public void enablePush() {
      XLSDKCall.API_EnablePush();
    }

    public void disablePush() {
      XLSDKCall.API_DisablePush();
    }

    public bool isPushEnable() {
      return XLSDKCall.API_IsPushEnable();
    }

    public void savePictureToGallery(string path)
    {
        // The delegate runs when the save finishes and queues saveGalleryResult for Lua.
        PlatformUtil.Save2Gallery.Instance.doSave2Gallery(path, delegate (bool result) {
               Debug.Log("doSave2Gallery result is: " + result.ToString());
               cbInstance.SaveGalleryResult(result);
            });
    }

    public void doGetImagePath(int type, int fromType)
    {
        // The path is routed through GetImagePath, which picks the success or failure event by
        // whether the path is empty.
        PlatformUtil.Save2Gallery.Instance.getImagePath(type, fromType, delegate (string path)
        {
            Debug.Log("doGetImagePath result is: " + path);
            cbInstance.GetImagePath(path);
        });
    }

    /// <summary>
    /// Empty body; openWebView below is the web view call that reaches the SDK.
    /// </summary>
    public void callWebView(String title, int fullscreen_flag, int title_flag, String action, String customparams) {
    }

    public void customerSerivce() {
    }

    public void customerIm() {
    }

    public void doStartRecord() {
    }

    public void doStopRecord() {
    }

    public void doStartQRLogin() {
    }

    public void doGameStart(string _kAccountId, string _kCharacterId, string _kServerId, string _kCharacterName, string _kJsonOthers) {
      XLSDKCall.API_GameStart(_kAccountId, _kCharacterId, _kServerId, _kCharacterName, _kJsonOthers);
    }

    public void autoLogin() {
      // Always passes 0 as the SDK's single argument.
      XLSDKCall.API_AutoLogin(0);
    }

    public void firstView() {
      XLSDKCall.API_FirstView();
    }

    public void firstViewPatched() {
      XLSDKCall.API_FirstViewPatched();
    }

    public void firstViewLogined() {
      XLSDKCall.API_FirstViewLogined();
    }

    public void payRuleView() {
      XLSDKCall.API_PayRuleView();
    }

    public void showAgreeView() {
      XLSDKCall.API_ShowAgreeView();
    }

    public void showAgeView(string _kPaychannel, string _kProductId, string _kLevel) {
      // The fourth SDK argument is always an empty string.
      XLSDKCall.API_ShowAgeView(_kPaychannel, _kProductId, _kLevel, "");
    }

    public void showFloatBall(int _nValue, int _nPos) {
      XLSDKCall.API_ShowFloatingBall(_nValue, _nPos);
    }

    public bool isFloatingBallShow() {
      return XLSDKCall.API_IsFloatingBallShow();
    }

    public void openWebView(string _kUrl) {
      XLSDKCall.API_OpenWebView(_kUrl);
    }

    public void openStoreComment(bool _bInApp) {
      XLSDKCall.API_OpenStoreComment(_bInApp);
    }

    public bool iapOrderStart(string _kItem, string _kPayload, int _nSubsType) {
      return XLSDKCall.API_IAP_OrderStart(_kItem, _kPayload, _nSubsType);
    }

    public void iapOrderFinish(string _kItem, string _kPayload) {
      XLSDKCall.API_IAP_OrderFinish(_kItem, _kPayload);
    }

    public void iapOrderRetry() {
      XLSDKCall.API_IAP_OrderRetry();
    }

    public bool webPayOrderStart(string _kProductName, string _kProductID, string _kPayload) {
      return XLSDKCall.API_WebPay_OrderStart(_kProductName, _kProductID, _kPayload);
    }

    public void webPayOrderFinish(string _kItem, string _kPayload) {
      XLSDKCall.API_WebPay_OrderFinish(_kItem, _kPayload);
    }

    public void webPayOrderRetry() {
      XLSDKCall.API_WebPay_OrderRetry();
    }

    public void webPayOrderVerify() {
      XLSDKCall.API_WebPay_OrderVerify();
    }

    public void setSubmittal(int _nSubmittal) {
      XLSDKCall.API_SetSubmittal(_nSubmittal);
    }

    public int getNetworkType() {
      return XLSDKCall.API_GetNetworkType();
    }

    public void setNetworkStateListener(bool _bEnable) {
      XLSDKCall.API_SetNetworkStateListener(_bEnable);
    }

    public void showLoadingProgress(string _kMsg) {
      XLSDKCall.API_ShowLoadingProgress(_kMsg);
    }

    public void setLoadingProgressMsg(string _kMsg) {
      XLSDKCall.API_SetLoadingProgressMsg(_kMsg);
    }

    public void hideLoadingProgressMsg() {
      XLSDKCall.API_HideLoadingProgress();
    }

    private string getStringFormKey(JsonData json,string key)
    {
        // A present key is cast straight to string; a missing key gives an empty string.
        if (json.Keys.Contains(key))
        {
            return (string)json[key];
        }
        else
        {
            return "";
        }
    }

    private int getIntFormKey(JsonData json, string key)
    {
        // A present key is cast to int; a missing key gives 0.
        if (json.Keys.Contains(key))
        {
            return (int)json[key];
        }
        else
        {
            return 0;
        }
    }

    /// <summary>
    /// Reads the number as it stands, so a JSON price may be 4.99 or 5.
    /// </summary>
    private float getFloatFormKey(JsonData json, string key)
    {
        if (json.Keys.Contains(key))
        {
            // IsDouble picks the cast: 4.99 is stored as a double and becomes 4.99f, while 5 is
            // stored as an int and becomes 5f.
            return json[key].IsDouble ? (float)(double)json[key] : (int)json[key];
        }
        else
        {
            return 0.0f;
        }
    }

    public void gameEventLog(string tag,string _json_str) {
        // The string is parsed before the switch, so it is parsed even for tags that read no
        // fields.
        JsonData json = JsonMapper.ToObject(_json_str);
        // Each known tag maps to its own SDK event call and reads only the keys that event takes;
        // any other tag falls to the generic log in default.
        switch (tag) {
          case "tapToStart":
            XLSDKCall.API_EventLog_TapToStart();
            break;
          case "showAnnounce":
            XLSDKCall.API_EventLog_ShowAnnounce();
            break;
          case "showServerList":
            XLSDKCall.API_EventLog_ShowServerList();
            break;
          case "selectServer":
            XLSDKCall.API_EventLog_SelectServer();
            break;
          case "clickEnterWorld":
              string server_id = getStringFormKey(json,"server_id");
                XLSDKCall.API_EventLog_ClickEnterWorld(server_id);
            break;
          case "getCharacterList":
            XLSDKCall.API_EventLog_GetCharacterList();
            break;
          case "clickCreateCharacter":
            XLSDKCall.API_EventLog_ClickCreateCharacter();
            break;
          case "createCharacterSucceed":
                string raceType = getStringFormKey(json,"racetype");
                string headPortrait = getStringFormKey(json, "head_portrait");
                XLSDKCall.API_EventLog_CreateCharacterSucceed(raceType, headPortrait);
            break;
          case "enterMainScene":
            XLSDKCall.API_EventLog_EnterMainScene();
            break;
          case "tutorialBegin":
                string beginId = getStringFormKey(json,"tuto_id");
                XLSDKCall.API_EventLog_xlTutorial_begin(beginId);
            break;
          case "tutorialComplete":
                string completeId = getStringFormKey(json,"tuto_id");
                XLSDKCall.API_EventLog_xlTutorial_complete(completeId);
            break;
          case "levelup":
                int lv = getIntFormKey(json,"lv");
                XLSDKCall.API_EventLog_levelup(lv);
            break;
          case "spentCredits":
                int consumeNum = getIntFormKey(json, "gem"); 
                string eventId = getStringFormKey(json, "gem_event_id");
                string itemId = getStringFormKey(json, "item_id");
                XLSDKCall.API_EventLog_SpentCredits(consumeNum, eventId, itemId);
            break;
          case "purchaseShowlist":
            XLSDKCall.API_EventLog_purchase_showlist(getStringFormKey(json, "fromm"));
            break;
          case "purchaseCheckout":
                // The price goes through getFloatFormKey, so both whole and decimal JSON numbers
                // are accepted.
                float price = getFloatFormKey(json,"price");
                string iapId = getStringFormKey(json, "IAPID");
                string currency = getStringFormKey(json, "currency");
                XLSDKCall.API_EventLog_purchase_checkout(price, iapId, currency);
            break;
          case "purchaseComplete":
                float complete_price = getFloatFormKey(json, "price");
                string complete_iapId = getStringFormKey(json, "IAPID");
                string complete_currency = getStringFormKey(json, "currency");
                XLSDKCall.API_EventLog_purchase_complete(complete_price, complete_iapId, complete_currency);
            break;
          case "patchStart":
            // patchStart reports twice: the typed patch event, then a generic string event with an
            // empty second argument. args is only written to the Unity log.
            XLSDKCall.API_EventLog_patch_start(getStringFormKey(json, "patch_type"));
                var patchArgs = getStringFormKey(json, "args");
                var patchPlatform = getStringFormKey(json, "login_platform");
                XLSDKCall.API_EventLogS("patch_start", "", patchPlatform);
                daldarel.Service.Log.UnityLine($"[VendorDradetec] patchStart {patchPlatform} {patchArgs}");
            break;
          case "patchError":
                string errorType = getStringFormKey(json, "patch_type");
                string fileName = getStringFormKey(json, "file_name");
                string errType = getStringFormKey(json, "error_type");
                XLSDKCall.API_EventLog_patch_error(errorType, fileName, errType);
            break;
          case "patchEnd":
                string endType = getStringFormKey(json, "patch_type");
                // count and size are read as strings and passed on as strings.
                string count = getStringFormKey(json, "count");
                string size = getStringFormKey(json, "size");
                XLSDKCall.API_EventLog_patch_end(endType, count, size);
                // As with patchStart, a generic string event follows the typed one, and args only
                // goes to the log.
                var patchEndArgs = getStringFormKey(json, "args");
                var patchEndPlatform = getStringFormKey(json, "login_platform");
                XLSDKCall.API_EventLogS("patch_end", "", patchEndPlatform);
                daldarel.Service.Log.UnityLine($"[VendorDradetec] patchEnd {patchEndPlatform} {patchEndArgs}");
            break;
          default:
                // Unknown tags rely on log_id in the JSON; without it the event is sent with id 0.
                int logId = getIntFormKey(json, "log_id");
                var args = getStringFormKey(json, "args");
                var loginPlatform = getStringFormKey(json, "login_platform");
                XLSDKCall.API_EventLog(logId, args, loginPlatform);
            break;
        }
      }

    public void playVideo(string _kFile, int _nSkipMode, bool _bLoop, string _kSubTitleFile) {
      XLSDKCall.API_PlayVideo(_kFile, _nSkipMode, _bLoop, _kSubTitleFile);
    }

    public void playVideoRect(string _kFile, int _nSkipMode, bool _bLoop, int _nX, int _nY, int _nWidth, int _nHeight, string _kSubTitleFile) {
      XLSDKCall.API_PlayVideoRect(_kFile, _nSkipMode, _bLoop, _nX, _nY, _nWidth, _nHeight, _kSubTitleFile);
    }

    public void stopVideo() {
      XLSDKCall.API_StopVideo();
    }

    public void update() {
      // When nothing is queued, there is no work and no new list is made.
      if (_list.Count == 0) {
        return;
      }

      // A fresh list takes what arrives during delivery, for the next update.
      List<object[]> pending = _list;
      _list = new List<object[]>();
      foreach (object[] args in pending) {
        // Each array becomes LuaNotify's whole argument list, notify type first. If
        // GameLuaMain.Instance is null, the batch is skipped, and because pending is dropped, it
        // is lost.
        GameLuaMain.Instance?.LuaNotify(args);
      }
    }

    private static void AddToList(params object[] args) {
      // Needs init to have run, since _list is null until then.
      _list.Add(args);
    }

    /// <summary>
    /// Static, so one queue is shared by every vendor instance and every callback object.
    /// </summary>
    static List<object[]> _list = null;
    /// <summary>
    /// Set by init; the vendor methods that report to Lua route their results through it.
    /// </summary>
    static VendorDradeTecCallBack cbInstance = null;
  }
}
