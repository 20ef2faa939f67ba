// Stand-in for Unity's WWW and WWWForm: real HTTP through System.Net.Http, and file:// URLs read
// from disk. A coroutine that yields a WWW waits until it is done.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class WWW : IDisposable
    {
        static readonly HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false });

        readonly Task task;
        byte[] data = new byte[0];
        Texture2D tex;
        string err;
        volatile int downloaded;

        public WWW(string url) : this(url, (byte[])null, null) { }

        public WWW(string url, WWWForm form) : this(url, form.data, form.headers) { }

        /// <summary>POSTs the data when there is any, else GETs; the headers go with either.</summary>
        public WWW(string url, byte[] postData, Dictionary<string, string> headers)
        {
            task = url.StartsWith("file://") ? Task.Run(() => ReadFile(url)) : Fetch(url, postData, headers);
        }

        public bool isDone => task.IsCompleted;
        public string error => isDone ? err : null;
        public byte[] bytes => isDone ? data : new byte[0];
        public string text => Encoding.UTF8.GetString(bytes);
        public int size => bytes.Length;
        public int bytesDownloaded => downloaded;
        public Dictionary<string, string> responseHeaders { get; } = new Dictionary<string, string>();
        /// <summary>
        /// Each read of texture in this stub gives back the same Texture2D, decoded from the bytes
        /// on the first read; Unity makes a new texture every time the property is read.
        /// </summary>
        public Texture2D texture => tex ??= Texture2D.Decode(bytes);

        void ReadFile(string url)
        {
            string path = "/" + url.Substring("file://".Length).TrimStart('/');
            try
            {
                data = File.ReadAllBytes(path);
                downloaded = data.Length;
            }
            catch (Exception e)
            {
                err = "Couldn't open file " + path + ": " + e.Message;
            }
        }

        async Task Fetch(string url, byte[] postData, Dictionary<string, string> headers)
        {
            try
            {
                var req = new HttpRequestMessage(postData == null ? HttpMethod.Get : HttpMethod.Post, url);
                if (postData != null)
                {
                    req.Content = new ByteArrayContent(postData);
                }
                foreach (KeyValuePair<string, string> h in headers ?? new Dictionary<string, string>())
                {
                    if (!req.Headers.TryAddWithoutValidation(h.Key, h.Value))
                    {
                        req.Content?.Headers.TryAddWithoutValidation(h.Key, h.Value);
                    }
                }
                using HttpResponseMessage resp = await client.SendAsync(req, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false);
                responseHeaders["STATUS"] = $"HTTP/{resp.Version} {(int)resp.StatusCode} {resp.ReasonPhrase}";
                foreach (var h in resp.Headers.Concat(resp.Content.Headers))
                {
                    responseHeaders[h.Key.ToUpperInvariant()] = string.Join(", ", h.Value);
                }
                using Stream body = await resp.Content.ReadAsStreamAsync().ConfigureAwait(false);
                var buffer = new MemoryStream();
                var chunk = new byte[16384];
                int n;
                while ((n = await body.ReadAsync(chunk, 0, chunk.Length).ConfigureAwait(false)) > 0)
                {
                    buffer.Write(chunk, 0, n);
                    downloaded += n;
                }
                data = buffer.ToArray();
                if (!resp.IsSuccessStatusCode)
                {
                    err = $"{(int)resp.StatusCode} {resp.ReasonPhrase}";
                }
            }
            catch (Exception e)
            {
                err = e.Message;
            }
        }

        /// <summary>
        /// Dispose does nothing in this stub, so a request still in progress keeps running. Unity's
        /// Dispose stops the request and frees it.
        /// </summary>
        public void Dispose() { }
    }

    public class WWWForm
    {
        readonly List<string> fields = new List<string>();

        public void AddField(string fieldName, string value) =>
            fields.Add(Uri.EscapeDataString(fieldName) + "=" + Uri.EscapeDataString(value));

        public byte[] data => Encoding.UTF8.GetBytes(string.Join("&", fields));

        /// <summary>A new dictionary each time, holding the form's content type.</summary>
        public Dictionary<string, string> headers => new Dictionary<string, string> { ["Content-Type"] = "application/x-www-form-urlencoded" };
    }
}
