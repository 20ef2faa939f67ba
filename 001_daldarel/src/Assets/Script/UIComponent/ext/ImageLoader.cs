/*
 * Puts an image from a local file, a disk cache or the web onto UI Image components, and loads
 * each URL only once however many images ask for it while that load is running. SetAsyncImage
 * records the image under its URL. Only the first request for a URL starts a coroutine on
 * DaldarelGlobal.stageMgr. That coroutine sets the texture on each waiting image, reports to Lua
 * through LuaNotify with IMG_DOWNLOAD_DONE, and removes the URL's entry. Downloads are re-encoded
 * as PNG into folders under Application.temporaryCachePath keyed by the URL's MD5, so a later
 * request for the same URL can be read from disk.
 */
using System.Collections;
using System.Collections.Generic;
using daldarel;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Script.UIComponent.ext
{
    public class ImageLoader
    {
        /// <summary>
        /// Maps each URL to the images waiting on it. An entry exists only while a load runs, and
        /// its presence is what makes a second request join the first instead of starting another
        /// coroutine.
        /// </summary>
        static Dictionary<string, List<Image>> LoadingListMap = new Dictionary<string, List<Image>>();
        /// <summary>
        /// Default subfolder, used by the two-argument overload.
        /// </summary>
        static string CachePath = "imgCache";

        public static void SetAsyncImage(Image img, string imgUrl)
        {
            SetAsyncImage(img, imgUrl, CachePath);
        }

        /// <summary>
        /// Caches the downloaded image under the cacheFolder given.
        /// </summary>
        public static void SetAsyncImage(Image img, string imgUrl, string cacheFolder)
        {
            List<Image> ImageList = null;
            // A URL already in the map has a coroutine running, so the image only joins the list.
            // This call's cacheFolder is then ignored, and the first caller's folder decides where
            // the file goes.
            if (LoadingListMap.TryGetValue(imgUrl, out ImageList))
            {
                ImageList.Add(img);
            }
            else
            {
                ImageList = new List<Image>();
                ImageList.Add(img);
                // The entry is stored before the coroutine starts, so any request made before the
                // load ends joins it.
                LoadingListMap[imgUrl] = ImageList;

                // Sources are tried in order: an existing local file path is loaded directly, then
                // a cached copy, and only then the network.
                if (System.IO.File.Exists(imgUrl))
                {
                    DaldarelGlobal.stageMgr.StartCoroutine(LoadLocalImage(imgUrl));  
                }
                else
                {
                    if (System.IO.File.Exists(GetImgCacheFile(imgUrl, cacheFolder)))
                    {
                        DaldarelGlobal.stageMgr.StartCoroutine(LoadLocalCacheImage(imgUrl, cacheFolder));
                    }
                    else
                    {
                        DaldarelGlobal.stageMgr.StartCoroutine(DownloadImage(imgUrl, cacheFolder));
                    }
                }
                
            }
        }

        static IEnumerator DownloadImage(string imgUrl, string cacheFolder)
        {
            WWW w = new WWW(imgUrl);
            yield return w;

            // On a network error the waiting images keep their current sprites, and Lua gets a
            // failure with size 0.
            if (w.error != null)
            {
                GameLuaMain.Instance?.LuaNotify(GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "DownloadImage", imgUrl, false, 0);
                LoadingListMap[imgUrl].Clear();
                LoadingListMap.Remove(imgUrl);
            }
            else
            {
                Texture2D tex = w.texture;
                string type;
                w.responseHeaders.TryGetValue("CONTENT-TYPE", out type);
                type = (type ?? "").ToLower();

                // Only image content types are cached and applied; any other type ends as a failed
                // download does.
                if (type.IndexOf("jpg") != -1 ||
                    type.IndexOf("jpeg") != -1 ||
                    type.IndexOf("png") != -1 ||
                    type.IndexOf("gif") != -1)
                {

                    // Whatever format was served, the cache stores PNG bytes, which
                    // LoadLocalCacheImage later reads back; the cache file has no extension.
                    byte[] bytes = tex.EncodeToPNG();

                    string path = GetImgCacheFolder(imgUrl, cacheFolder);

                    if (!System.IO.Directory.Exists(path))
                    {
                        System.IO.Directory.CreateDirectory(path);
                    }
                    System.IO.File.WriteAllBytes(GetImgCacheFile(imgUrl, cacheFolder), bytes);

                    List<Image> ImageList = LoadingListMap[imgUrl];
                    for (int i = 0; i < ImageList.Count; i++)
                    {
                        Image img = ImageList[i];
                        // Disabled images are skipped but still dropped from the list below, so
                        // they never get this texture. An image hidden through
                        // ImageWrapper.Visible stays enabled and does get it.
                        if (img.enabled)
                        {
                            // Each image gets its own Sprite over the same texture, covering the
                            // whole texture with a centred pivot.
                            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                            img.sprite = sprite;
                        }
                    }

                    // The size reported is w.size, the downloaded byte count, not the size of the
                    // PNG written to disk.
                    GameLuaMain.Instance?.LuaNotify(GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "DownloadImage", imgUrl, true, w.size);
                    LoadingListMap[imgUrl].Clear();
                    LoadingListMap.Remove(imgUrl);
                }
                else
                {
                    GameLuaMain.Instance?.LuaNotify(GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "DownloadImage", imgUrl, false, 0);
                    LoadingListMap[imgUrl].Clear();
                    LoadingListMap.Remove(imgUrl);
                }
            }
        }

        static IEnumerator LoadLocalImage(string imgUrl)
        {
            // The local path is turned into a file URL so that WWW can read it.
            string httpStr = "file:///" + imgUrl;
            WWW w = new WWW(httpStr);
            yield return w;

            Texture2D tex = w.texture;
            // Sets sprites and reports success as DownloadImage does, but writes no cache file.
            List<Image> ImageList = LoadingListMap[imgUrl];
            for (int i = 0; i < ImageList.Count; i++)
            {
                Image img = ImageList[i];
                if (img.enabled)
                {
                    Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    img.sprite = sprite;
                }
            }
            
            GameLuaMain.Instance?.LuaNotify(GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "LoadLocalImage", imgUrl, true, w.size);
            LoadingListMap[imgUrl].Clear();
            LoadingListMap.Remove(imgUrl);
        }

        static IEnumerator LoadLocalCacheImage(string imgUrl, string cacheFolder)
        {
            // Reads the PNG written by DownloadImage from the hashed path, while the
            // LoadingListMap key stays the original URL.
            string httpStr = "file:///" + GetImgCacheFile(imgUrl, cacheFolder);
            WWW w = new WWW(httpStr);
            yield return w;

            Texture2D tex = w.texture;
            List<Image> ImageList = LoadingListMap[imgUrl];
            for (int i = 0; i < ImageList.Count; i++)
            {
                Image img = ImageList[i];
                if (img.enabled)
                {
                    Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    img.sprite = sprite;
                }
            }
            // Each loader passes its own name as the third argument, so a cache hit is reported
            // under a different name from a download.
            GameLuaMain.Instance?.LuaNotify(GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "LoadLocalCacheImage", imgUrl, true, w.size);
            LoadingListMap[imgUrl].Clear();
            LoadingListMap.Remove(imgUrl);
        }

        /// <summary>
        /// Example: hash "9e10...4c2d" gives folder "4c/2d" and file name "9e10...4c2d".
        /// </summary>
        static string GetImgCacheFile(string imgUrl, string cacheFolder)
        {
            // The folder path already ends with a slash, so the hash is appended as the file name.
            return GetImgCacheFolder(imgUrl, cacheFolder) + GetImgHash(imgUrl);
        }

        /// <summary>
        /// The MD5 of the URL in hex: the same on every run, and always 32 digits long.
        /// </summary>
        static string GetImgHash(string imgUrl)
        {
            // The UTF-8 bytes of the URL are hashed, so the same URL string always maps to the
            // same folder and file.
            byte[] md5 = System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(imgUrl));
            // ToHexString gives uppercase digits; they are lowered so every folder and file name
            // is lowercase.
            return System.Convert.ToHexString(md5).ToLower();
        }

        /// <summary>
        /// Returns the folder that contains the file GetImgCacheFile names.
        /// </summary>
        static string GetImgCacheFolder(string imgUrl, string cacheFolder)
        {
            string hashStr = GetImgHash(imgUrl);
            // The last four hex digits make two folder levels: a hash ending in a07f gives
            // imgCache/a0/7f/ under the head path. Because the hash always has 32 digits, these
            // substrings stay in range.
            string hashStr1 = hashStr.Substring(hashStr.Length - 4, 2);
            string hashStr2 = hashStr.Substring(hashStr.Length - 2, 2);
            return GetHeadPath() + "/" + cacheFolder + "/" + hashStr1 + "/" + hashStr2 + "/";
        }

        static string GetHeadPath()
        {
            // Every cache folder lives under Unity's temporary cache path.
            return Application.temporaryCachePath;
        }
    }

}
