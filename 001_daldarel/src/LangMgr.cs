/*
 * Holds the user-facing status and error texts about version checks, downloads, unpacking and
 * repair, keyed by LangTable, with Traditional Chinese defaults that SetLang can replace from a
 * JSON object. Callers read a text through GetLang, which falls back to an empty string for a key
 * missing from the dictionary.
 */
using UnityEngine;
using System.Collections.Generic;
using LitJson;

/// <summary>
/// 翻译表
/// </summary>
public class LangMgr
{
    /// <summary>
    /// SetLang matches JSON keys against these member names case-sensitively, so renaming a member
    /// stops existing overrides for it from applying, while the dictionary itself is keyed by the
    /// enum values.
    /// </summary>
    public enum LangTable
    {
        MsgTitle,
        MsgContent,
        InitDown,
        NoUpdate,
        Init,
        InitRes,
        CheckVersion,
        CheckUpdate,
        CopyUpdatePkg,
        DownloadNewVersion,
        CheckResUpdate,
        DownloadingScript,
        DownloadingCfg,
        DownloadingSproto,
        DownloadingResPkg,
        EnterGame,
        RestartGame,
        Ok,
        Cancel,
        Failed,
        TryAgain,
        BeginDownload,
        ErrMsg1,
        ErrMsg2,
        ErrMsg3,
        ErrMsg4,
        ErrMsg5,
        ErrMsg6,
        ErrMsg7,
        ErrMsg8,
        ErrMsg9,
        InfoMsg1,
        InfoMsg2,
        InfoMsg3,
        InfoMsg4,
        InfoMsg5,
        ShowMsg1,
        ResCompressMsg1,
        ResCompressMsg2,
        ResCompressMsg3,
        ResCompressMsg4,
        UnpackPatch,
        CollectUpdateProgress,
        CheckBundle,
        DownloadABFailed,
        /// <summary>
        /// 热更新自检失败
        /// </summary>
        LoadBundleOrAssetFailed,
        /// <summary>
        /// 自检失败后确认是否重启
        /// </summary>
        RestartWithFix,
    }

    /// <summary>
    /// Public, static and mutable; every LangTable member has a default entry here, and SetLang
    /// changes entries in place.
    /// </summary>
    public static Dictionary<LangTable, string> lang = new Dictionary<LangTable, string>
    {
        {   LangTable.MsgTitle          ,"親愛的冒險者："                   },
        {   LangTable.MsgContent        ,"　　開拓一片大陸，還是創造一段歷史？期待與你一同親歷，一同見證。"},
        {   LangTable.InitDown          ,"初始化完成"                       },
        {   LangTable.NoUpdate          ,"不更新版本，直接進入遊戲..."      },
        {   LangTable.Init              ,"初始化"                           },
        {   LangTable.InitRes           ,"初始化資源"                       },
        {   LangTable.CheckVersion      ,"開始檢查版本..."                  },
        {   LangTable.CheckUpdate       ,"開始檢查更新..."                  },
        {   LangTable.CopyUpdatePkg     ,"拷貝更新包："                     },
        {   LangTable.DownloadNewVersion,"當前遊戲版本過低，請下載最新版本" },
        {   LangTable.CheckResUpdate    ,"開始檢查資源更新..."              },
        {   LangTable.DownloadingScript ,"下載腳本"                         },
        {   LangTable.DownloadingCfg    ,"下載配置"                         },
        {   LangTable.DownloadingSproto ,"下載協議檔"                       },
        {   LangTable.DownloadingResPkg ,"下載資源更新包："                 },
        {   LangTable.EnterGame         ,"正在進入遊戲……"                  },
        {   LangTable.RestartGame       ,"正在重啟遊戲……"                  },
        {   LangTable.Ok                ,"確認"                             },
        {   LangTable.Cancel            ,"取消"                             },
        {   LangTable.Failed            ,"失敗"                             },
        {   LangTable.TryAgain          ,"再次嘗試"                         },
        {   LangTable.BeginDownload     ,"開始下載"                         },
        {   LangTable.ErrMsg1           ,"獲取bundle內的引導腳本失敗"       },
        {   LangTable.ErrMsg2           ,"無法連接伺服器，請檢查網路\n錯誤: {0}失敗 {1}"      },
        {   LangTable.ErrMsg3           ,"解析引導腳本失敗"                 },
        {   LangTable.ErrMsg4           ,"當前遊戲版本過低，請下載最新版本\n當前版本[{0}]\nAPP版本[{1}]"},
        {   LangTable.ErrMsg5           ,"獲取更新失敗,點擊確定重試"        },
        {   LangTable.ErrMsg6           ,"更新出錯"                         },
        {   LangTable.ErrMsg7           ,"無法連接伺服器，請檢查網路。\n錯誤碼：{0}"  },
        {   LangTable.ErrMsg8           ,"{0}\n錯誤:{1}--{2}\nurl:{3}"      },
        {   LangTable.ErrMsg9           ,"無法連接伺服器，請檢查網路"       },
        {   LangTable.InfoMsg1          ,"讀取bundle"                       },
        {   LangTable.InfoMsg2          ,"下載初始啟動腳本"                 },
        {   LangTable.InfoMsg3          ,"獲取版本資訊"                     },
        {   LangTable.InfoMsg4          ,"獲取設定檔"                       },
        {   LangTable.InfoMsg5          ,"獲取資源設定檔"                   },
        {   LangTable.ShowMsg1          ,"是否消耗流量下載 {0}更新\n點擊按鈕開始下載"           },
        {   LangTable.ResCompressMsg1   ,"讀取資源設定檔"                   },
        {   LangTable.ResCompressMsg2   ,"讀取資源設定檔 {0}/{1}"           },
        {   LangTable.ResCompressMsg3   ,"首次運行解壓資源(不消耗流量):{0}/{1}"    },
        {   LangTable.ResCompressMsg4   ,"解壓資源完成"                     },
        {   LangTable.UnpackPatch       ,"正在解壓縮軟體："                 },
        {   LangTable.CollectUpdateProgress     ,"數據檢查中：{0} ({1}/{2})"      },
        {   LangTable.CheckBundle       ,"正在檢查資源{0}"                    },
        {   LangTable.DownloadABFailed  ,"網絡异常，無法加載資源，請重試"       },
        {   LangTable.LoadBundleOrAssetFailed,          "檢測到資源已損壞。 要嘗試修復嗎？"       },
        {   LangTable.RestartWithFix,                     "請確認是否開啓修復模式？"                },
    };

    /// <summary>
    /// _lang: JSON object of LangTable names to texts; each replaces or adds that entry, unknown names are skipped
    /// </summary>
    public static void SetLang(string _lang)
    {
        // The whole text is parsed before any entry changes, so JSON that fails to parse throws
        // here and leaves the table as it was.
        JsonData data = JsonMapper.ToObject(_lang);
        foreach (string key in data.Keys)
        {
            // Enum.IsDefined with a string checks member names only, so a numeric key such as "3"
            // is skipped instead of being taken as a value.
            if (System.Enum.IsDefined(typeof(LangTable), key))
            {
                // Entries not named in the JSON keep their current text, so successive SetLang
                // calls accumulate.
                lang[(LangTable)System.Enum.Parse(typeof(LangTable), key)] = data[key].ToString();
            }
        }
    }

    public static string GetLang(LangTable i)
    {
        // Returning "" spares callers a KeyNotFoundException when an entry has been removed from
        // the public dictionary.
        if (lang.ContainsKey(i))
        {
            return lang[i];
        }
        return "";
    }
}
