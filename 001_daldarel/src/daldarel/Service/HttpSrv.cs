/*
 * Starts HTTP requests as Unity coroutines on GameLuaMain.Instance and reports their outcome
 * through the shared events list rather than through callbacks. Each public request method takes
 * the next session number, starts its coroutine and returns the number at once, before any network
 * work happens. The coroutine later appends HttpEvent records tagged with that number: optional
 * Progress events, then one Succeed or Error. Nothing here removes entries, so a consumer must
 * read and clear events and match them by session. The report and text-message posts add no events
 * and only log their outcome.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace daldarel.Service
{
    public static class HttpSrv
    {
        /// <summary>
        /// Progress cadence in polled frames: an unfinished request adds one Progress event on
        /// every 1000th frame it is polled, then the counter starts again.
        /// </summary>
        private const int NOT_DONE_CNT = 1000;
        private const string NATIVE_DLL = "unity_ar";

        public enum HttpEventType
        {
            Succeed,
            Error,
            Progress
        }
        /// <summary>
        /// Field meaning depends on type: Progress sets data1 to bytes downloaded so far and data2
        /// to null; Succeed sets data1 to 100 and data2 to the response bytes; Error sets data1 to
        /// -1 and data2 to the UTF-8 error text.
        /// </summary>
        public struct HttpEvent
        {
            public int session;
            public HttpEventType type;
            public int data1;
            public byte[] data2;

            public HttpEvent(int s, HttpEventType t, int d1, byte[] d2)
            {
                session = s;
                type = t;
                data1 = d1;
                data2 = d2;
            }
        }
        /// <summary>
        /// JsonUtility serializes these fields by name in _post_to_dev_svr, so renaming a field
        /// changes the JSON keys the server receives.
        /// </summary>
        private struct LogInfo
        {
            public string user_id;
            public string user_name;
            public string platform;
            public string crashid;
            public string type;
            public string content;
            public string branch;
            public string scriptID;
            public string appVersion;
            public string clientVersion;
        }
        /// <summary>
        /// Post-incremented by every request method except the report and text-message posts, so
        /// the first request gets 0, the next 1, and so on.
        /// </summary>
        static int session = 0;
        /// <summary>
        /// Coroutines append here as requests progress; for one session, Progress entries always
        /// come before its single Succeed or Error entry.
        /// </summary>
        public static List<HttpEvent> events = new List<HttpEvent>(10);

        // ----------------------------------------------------------------------
        // public techs
        // ----------------------------------------------------------------------
        [DllImport(NATIVE_DLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern int daldarel_md5_signature(byte[] data, int sz, byte[] sig);

        /// <summary>
        /// The returned number is the only link between this call and the events that the coroutine
        /// adds later.
        /// </summary>
        public static int http_get(string url)
        {
            int s = session++;
            GameLuaMain.Instance.StartCoroutine(_http_get(url, s));
            return s;
        }

        /// <summary>
        /// headers is a flat array of name, value pairs, e.g. {"Accept", "text/plain"} sets one
        /// header.
        /// </summary>
        public static int http_get_with_header(string url, string[] headers)
        {
            int s = session++;
            GameLuaMain.Instance.StartCoroutine(_http_get_with_header(url, headers, s));
            return s;
        }

        /// <summary>
        /// paramters holds form field name, value pairs; it is also logged in full before sending.
        /// </summary>
        public static int http_post(string url, string[] paramters)
        {
            int s = session++;
            GameLuaMain.Instance.StartCoroutine(_http_post(url, s, paramters));
            return s;
        }

        public static int http_post_bytes(string url, string body, string[] headers)
        {
            int s = session++;
            GameLuaMain.Instance.StartCoroutine(_http_post_bytes(url, s, body, headers));
            return s;
        }

        /// <summary>
        /// Takes no session number and adds no events, so callers cannot observe the result.
        /// </summary>
        public static void http_post_to_xuanxuan(string url, string[] paramters)
        {
            GameLuaMain.Instance.StartCoroutine(_post_to_xuanxuan(url, paramters));
        }

        /// <summary>
        /// This path yields on the request directly, so it never adds Progress events.
        /// </summary>
        public static int http_post_custom_form(string url, WWWForm form, Dictionary<string, string> header)
        {
            int s = session ++;
            GameLuaMain.Instance.StartCoroutine(_http_post_custom_form(s, url, form, header));
            return s;
        }

        // ----------------------------------------------------------------------
        // implements
        // ----------------------------------------------------------------------
        static IEnumerator _http_get_with_header(string url, string[] headers, int session)
        {
            // The WWWForm is never sent; it only provides a prefilled headers dictionary that the
            // caller's pairs extend or overwrite.
            WWWForm form = new WWWForm();
            Dictionary<string, string> header = form.headers;
            // Pairs are read two at a time, so an odd-length array makes headers[i + 1] go out of
            // range on the last name.
            if (headers != null)
                for (int i = 0; i < headers.Length; i += 2)
                    header[headers[i]] = headers[i + 1];

            Log.UnityLine("HTTP GET WITH HEADER");
            Log.UnityLine("GET URL" + url);
            Log.UnityLine("GET HEADER:");

            foreach (KeyValuePair<string, string> pair in header)
                Log.UnityLine(string.Format("HEADER:key = {0}  value = {1}", pair.Key, pair.Value));

            int notDoneCnt = 0;
            // A null body with a header dictionary makes this a GET that carries custom headers.
            WWW www = new WWW(url, null, header);

            // The loop stops as soon as the request finishes or reports an error, and yields once
            // per frame so the main thread is not blocked.
            while (!www.isDone && www.error == null)
            {
                if (++notDoneCnt >= NOT_DONE_CNT)
                {
                    notDoneCnt = 0;
                    events.Add(new HttpEvent(session, HttpEventType.Progress, www.bytesDownloaded, null));
                }
                yield return null;
            }

            // The loop checks error for null, but this check treats an empty error string as
            // success.
            if(!string.IsNullOrEmpty(www.error))
            {
                Log.UnityWarning(string.Format("<color=red>http got err: {0}</color>", www.error));
                events.Add(new HttpEvent(session, HttpEventType.Error, -1, Encoding.UTF8.GetBytes(www.error)));
            }
            else
            {
                events.Add(new HttpEvent(session, HttpEventType.Succeed, 100, www.bytes));
            }

            // Disposed only after the outcome event has been queued.
            www.Dispose();
        }

        static IEnumerator _http_get(string url, int session)
        {
            int notDoneCnt = 0;
            Log.UnityLine("HTTP GET");
            Log.UnityLine("GET URL" + url);

            // Unlike the header variant, only the URL is passed, so Unity's default headers are
            // used.
            WWW www = new WWW(url);
            while (!www.isDone && www.error == null)
            {
                if (++notDoneCnt >= NOT_DONE_CNT)
                {
                    notDoneCnt = 0;
                    events.Add(new HttpEvent(session, HttpEventType.Progress, www.bytesDownloaded, null));
                }
                yield return null;
            }


            if (!string.IsNullOrEmpty(www.error))
            {
                Log.UnityWarning("<color=red>http [" + url + "] got err: " + www.error + "</color>");
                events.Add(new HttpEvent(session, HttpEventType.Error, -1, Encoding.UTF8.GetBytes(www.error)));
            }
            else
            {
                events.Add(new HttpEvent(session, HttpEventType.Succeed, 100, www.bytes));
            }

            Log.UnityLine("SUC GET URL" + url);

            www.Dispose();
        }

        static IEnumerator _http_post(string url, int session, string[] paramsters)
        {

            Log.UnityLine("HTTP POST");
            Log.UnityLine("POST URL" + url);
            Log.UnityLine("POST PARAMETER:");
            foreach (string p in paramsters)
            {
                Log.UnityLine(p);
            }
            // Each name, value pair becomes a form field; the form's own encoding and content type
            // are sent with it.
            WWWForm form = new WWWForm();
            for (int i = 0; i < paramsters.Length; i += 2)
                form.AddField(paramsters[i], paramsters[i + 1]);

            WWW www = new WWW(url, form);
            int notDoneCnt = 0;

            while (!www.isDone && www.error == null)
            {
                if (++notDoneCnt >= NOT_DONE_CNT)
                {
                    notDoneCnt = 0;
                    events.Add(new HttpEvent(session, HttpEventType.Progress, www.bytesDownloaded, null));
                }
                yield return null;
            }

            if (!string.IsNullOrEmpty(www.error))
            {
                Log.UnityWarning(string.Format("<color=red>http post err: {0}</color>", www.error));
                events.Add(new HttpEvent(session, HttpEventType.Error, -1, Encoding.UTF8.GetBytes(www.error)));
            }
            else
            {
                events.Add(new HttpEvent(session, HttpEventType.Succeed, 100, www.bytes));
            }

            www.Dispose();
        }

        /// <summary>
        /// The body is sent as raw UTF-8 bytes, not form-encoded, with any caller headers merged
        /// over the form defaults.
        /// </summary>
        static IEnumerator _http_post_bytes(string url, int session, string body, string[] headers = null)
        {
            WWWForm form = new WWWForm();
            Dictionary<string, string> header = form.headers;
            if (headers != null)
                for (int i = 0; i < headers.Length; i += 2)
                    header[headers[i]] = headers[i + 1];

            WWW www = new WWW(url, Encoding.UTF8.GetBytes(body), header);
            int notDoneCnt = 0;

            while (!www.isDone && www.error == null)
            {
                if (++notDoneCnt >= NOT_DONE_CNT)
                {
                    notDoneCnt = 0;
                    events.Add(new HttpEvent(session, HttpEventType.Progress, www.bytesDownloaded, null));
                }
                yield return null;
            }

            if (!string.IsNullOrEmpty(www.error))
            {
                Log.UnityWarning(string.Format("<color=red>http post err: {0}</color>", www.error));
                events.Add(new HttpEvent(session, HttpEventType.Error, -1, Encoding.UTF8.GetBytes(www.error)));
            }
            else
            {
                events.Add(new HttpEvent(session, HttpEventType.Succeed, 100, www.bytes));
            }

            www.Dispose();
        }

        /// <summary>
        /// The caller builds the form and headers; only form.data is sent, so the custom header
        /// dictionary replaces the form's own headers.
        /// </summary>
        static IEnumerator _http_post_custom_form(int session, string url, WWWForm form, Dictionary<string, string> header)
        {
            WWW www = new WWW(url, form.data, header);
            // Yielding the WWW waits until it completes, with no per-frame polling.
            yield return www;
            if (!string.IsNullOrEmpty(www.error))
            {
                Log.UnityWarning(string.Format("<color=red>http post err: {0}</color>", www.error));
                events.Add(new HttpEvent(session, HttpEventType.Error, -1, Encoding.UTF8.GetBytes(www.error)));
            }
            else
            {
                events.Add(new HttpEvent(session, HttpEventType.Succeed, 100, www.bytes));
            }

            www.Dispose();
        }


        // 远程日志路径
        static string error_srv_url2 = "http://trace.example/dl/M1/create";

        /// <summary>
        /// The null-conditional drops the report silently when no GameLuaMain instance exists yet.
        /// </summary>
        public static void SendSthToSvr(string type, string data)
        {
            GameLuaMain.Instance?.StartCoroutine(_post_to_dev_svr(type, data));
        }

        /// <summary>
        /// One 32-byte buffer is shared by every report; this is fine because each coroutine fills
        /// and reads it without yielding between the two steps.
        /// </summary>
        static byte[] md5Tmp = new byte[32];

        static IEnumerator _post_to_dev_svr(string type, string data)
        {
            // A null payload ends the coroutine before anything is built or sent.
            if (data == null)
                yield break;

            WWWForm form = new WWWForm();

            LogInfo logInfo = new LogInfo();
            logInfo.user_name = DaldarelGlobal.GetPlayerName();
            logInfo.user_id = DaldarelGlobal.GetPlayerUUID();
            logInfo.platform = DaldarelGlobal.Platform;
            logInfo.branch = DaldarelGlobal.Branch;
            logInfo.scriptID = DaldarelGlobal.scriptID;
            logInfo.type = type;
            logInfo.appVersion = "4";
            logInfo.clientVersion = UnityEngine.Application.version;
            byte[] crashData = Encoding.UTF8.GetBytes(data);
            // The native call fills md5Tmp from the UTF-8 content bytes, and all 32 bytes are then
            // Base64-encoded into crashid.
            daldarel_md5_signature(crashData, crashData.Length, md5Tmp);
            logInfo.crashid = Convert.ToBase64String(md5Tmp);
            logInfo.content = data;

            // The whole LogInfo record travels as JSON inside a single form field named data.
            string postData = JsonUtility.ToJson(logInfo);
            form.AddField("data", postData);

            // POST
            WWW www = new WWW(error_srv_url2, form);
            // The outcome is not checked; the request is only awaited and then disposed.
            yield return www;
            Debug.Log("[Log] post sth to debug svr");

            www.Dispose();
        }

        static IEnumerator _post_to_xuanxuan(string url, string[] paramsters)
        {
            // Only paramsters[0] is used; LitJson escapes it, so the body stays valid JSON.
            string p = LitJson.JsonMapper.ToJson(new { msgtype = "text", text = new { content = paramsters[0] } });

            Dictionary<string, string> header = new Dictionary<string, string>();
            // The body is raw JSON bytes, not a form, so the content type has to be set
            // explicitly.
            header["Content-Type"] = "application/json";

            WWW www = new WWW(url, Encoding.UTF8.GetBytes(p), header);
            yield return www;

            // Failure is only logged; callers of http_post_to_xuanxuan get no event.
            if (!string.IsNullOrEmpty(www.error))
                Log.UnityLine("Failed to post to dingding:" + www.error);
            else
                Debug.Log("[Log] post sth to dingding succeed");

            www.Dispose();
        }

    }
}
