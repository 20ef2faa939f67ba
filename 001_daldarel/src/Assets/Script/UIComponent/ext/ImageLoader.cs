using System.Collections;
using System.Collections.Generic;
using daldarel;
using UnityEngine;
using UnityEngine.UI;

namespace Assets.Script.UIComponent.ext
{
    /// <summary>
    /// Loads images from a local path, a disk cache or the network, merging requests for the same
    /// URL.
    /// </summary>
    public class ImageLoader
    {
        static Dictionary<string, List<Image>> LoadingListMap = new Dictionary<string, List<Image>>();
        static string CachePath = "imgCache";

        /// <summary>
        /// If the URL is already loading, the image only joins the waiting list and no second load
        /// starts.
        /// </summary>
        public static void SetAsyncImage(Image img, string imgUrl)
        {
            List<Image> ImageList = null;
            if (LoadingListMap.TryGetValue(imgUrl, out ImageList))
            {
                ImageList.Add(img);
            }
            else
            {
                ImageList = new List<Image>();
                ImageList.Add(img);
                LoadingListMap[imgUrl] = ImageList;

                // A string that exists as a file is loaded directly; otherwise the cache is tried
                // before downloading.
                if (System.IO.File.Exists(imgUrl))
                {
                    DaldarelGlobal.stageMgr.StartCoroutine(LoadLocalImage(imgUrl));  
                }
                else
                {
                    if (System.IO.File.Exists(GetImgCacheDir(imgUrl)))
                    {
                        DaldarelGlobal.stageMgr.StartCoroutine(LoadLocalCacheImage(imgUrl));
                    }
                    else
                    {
                        DaldarelGlobal.stageMgr.StartCoroutine(DownloadImage(imgUrl));
                    }
                }
                
            }
        }

        static IEnumerator DownloadImage(string imgUrl)
        {
            WWW w = new WWW(imgUrl);
            yield return w;

            // On error the waiting images keep their old sprites and Lua receives false with size
            // 0.
            if (w.error != null)
            {
                GameLuaMain.Instance?.LuaNotify(GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "DownloadImage", imgUrl, false, 0);
                LoadingListMap[imgUrl].Clear();
                LoadingListMap.Remove(imgUrl);
            }
            else
            {
                Texture2D tex = w.texture;
                string type = w.responseHeaders["CONTENT-TYPE"];
                type = type.ToLower();

                // Only image content types are cached and applied; for any other type the entry is
                // never removed, so later requests for that URL only queue up.
                if (type.IndexOf("jpg") != -1 ||
                    type.IndexOf("jpeg") != -1 ||
                    type.IndexOf("png") != -1 ||
                    type.IndexOf("gif") != -1)
                {

                    // Everything is stored re-encoded as PNG, whatever the source format.
                    byte[] bytes = tex.EncodeToPNG();

                    string path = GetImgCachePath(imgUrl);

                    if (!System.IO.Directory.Exists(path))
                    {
                        System.IO.Directory.CreateDirectory(path);
                    }
                    System.IO.File.WriteAllBytes(GetImgCacheDir(imgUrl), bytes);

                    List<Image> ImageList = LoadingListMap[imgUrl];
                    for (int i = 0; i < ImageList.Count; i++)
                    {
                        Image img = ImageList[i];
                        // Disabled images are skipped but are still dropped from the waiting list.
                        if (img.enabled)
                        {
                            // Each image gets its own sprite over the whole texture, with a
                            // centred pivot.
                            Sprite sprite = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                            img.sprite = sprite;
                        }
                    }

                    GameLuaMain.Instance?.LuaNotify(GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "DownloadImage", imgUrl, true, w.size);
                    LoadingListMap[imgUrl].Clear();
                    LoadingListMap.Remove(imgUrl);
                }
            }
        }

        static IEnumerator LoadLocalImage(string imgUrl)
        {
            string httpStr = "file:///" + imgUrl;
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
            
            GameLuaMain.Instance?.LuaNotify(GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "LoadLocalImage", imgUrl, true, w.size);
            LoadingListMap[imgUrl].Clear();
            LoadingListMap.Remove(imgUrl);
        }

        static IEnumerator LoadLocalCacheImage(string imgUrl)
        {
            string httpStr = "file:///" + GetImgCacheDir(imgUrl);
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
            GameLuaMain.Instance?.LuaNotify(GameLuaMain.NotifyType.IMG_DOWNLOAD_DONE, "LoadLocalCacheImage", imgUrl, true, w.size);
            LoadingListMap[imgUrl].Clear();
            LoadingListMap.Remove(imgUrl);
        }

        /// <summary>
        /// Returns the cache file path, not a directory. Example: hash "-123456789" gives folder
        /// "67/89" and file name "-123456789".
        /// </summary>
        static string GetImgCacheDir(string imgUrl)
        {
            // string.GetHashCode may differ between runtimes or runs, so cache hits across
            // launches are not guaranteed. Fewer than four digits makes Substring throw.
            string hashStr = imgUrl.GetHashCode().ToString();
            string hashStr1 = hashStr.Substring(hashStr.Length - 4, 2);
            string hashStr2 = hashStr.Substring(hashStr.Length - 2, 2);
            return GetHeadPath() + "/" + CachePath + "/" + hashStr1 + "/" + hashStr2 + "/" + hashStr;
        }

        /// <summary>
        /// Returns the folder that contains the file GetImgCacheDir names; both must compute the
        /// hash the same way.
        /// </summary>
        static string GetImgCachePath(string imgUrl)
        {
            string hashStr = imgUrl.GetHashCode().ToString();
            string hashStr1 = hashStr.Substring(hashStr.Length - 4, 2);
            string hashStr2 = hashStr.Substring(hashStr.Length - 2, 2);
            return GetHeadPath() + "/" + CachePath + "/" + hashStr1 + "/" + hashStr2 + "/";
        }

        static string GetHeadPath()
        {
            return Application.temporaryCachePath;
        }
    }

}
