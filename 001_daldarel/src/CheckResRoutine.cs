/*
 * Requests each bootstrap URL in order, stops at the first response that parses into a Bootstrap
 * for the current app version, stores it through DaldarelGlobal.SetBootCfg, and sends Lua one
 * success or failure notification.
 */
using LitJson;
using daldarel;
using daldarel.Service;
using System;
using System.Collections;
using UnityEngine;

public static class CheckResRoutine
{
    //加载bootstrap配置
    public static IEnumerator SetBootstrapFromUrl
    (
        string[] urls
    )
    {
        bool optSuc = false;
        foreach (var url in urls)
        {
            Bootstrap boot = null;
            // The timestamp query gives each attempt a distinct URL, e.g. url?timestamp=100 for a
            // request made at second 100.
            string requestUrl = CheckResUtil.AppendRandomUrlSuffix(url);
            Log.UnityLine(string.Format("Request bootstrap : {0}", requestUrl));

            WWW www = new WWW( requestUrl);
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                Log.UnityLine(string.Format("Failed to get {0}:{1}", requestUrl, www.error));
            }
            else
            {
                try
                {
                    // A parse exception is logged and leaves boot null, so the loop moves on to
                    // the next URL instead of ending the coroutine.
                    boot = Bootstrap.CreateFromJson( www.text, Application.version);
                }
                catch (Exception e)
                {
                    Log.UnityLine(string.Format("Parse bootstrap string failed: {0} | {1}", e.ToString(), www.text));
                }
            }

            if (boot != null)
            {
                //anyone success,stop fallback
                DaldarelGlobal.SetBootCfg(boot);
                optSuc = true;
                break;
            }
        }
        // Exactly one notification is sent: success after the first stored bootstrap, failure if
        // every URL errored or failed to parse, including when the array is empty.
        if (optSuc)
        {
            GameLuaMain.Instance.LuaNotify(GameLuaMain.NotifyType.CHECKRES_EVENT,"BOOTSTRAP_UPDATE_SUC");
        }
        else
        {
            GameLuaMain.Instance.LuaNotify(GameLuaMain.NotifyType.CHECKRES_EVENT,"BOOTSTRAP_UPDATE_FAIL"); 
        }
    }
}
