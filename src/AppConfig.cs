/*
 * Loads launcher settings from the application's appSettings and derives every path and URL the
 * updater uses from them. Load fills the fields once, but the properties recompute from the
 * current field values on every read. Assigning the fields directly therefore works without Load,
 * which is how the tests build a config.
 */
using System;
using System.Configuration;
using System.IO;

namespace EltaVik
{
    /// <summary>設定：EltaVik.exe.config 的 appSettings。</summary>
    public class AppConfig
    {
        /// <summary>更新伺服器的根網址（patchlist.txt、公告、更新檔都在底下）</summary>
        public string PatchUrl = "";
        /// <summary>公告檔名；空白表示這個啟動器不顯示公告</summary>
        public string NoticeName = "";
        /// <summary>遊戲資料夾（更新檔解壓到這裡）</summary>
        public string GameRoot = "";
        /// <summary>保留下載的 ZIP</summary>
        public bool KeepZip;

        /// <summary>讀 EltaVik.exe.config；GameRoot 空白時用 EltaVik.exe 所在的資料夾。</summary>
        public static AppConfig Load()
        {
            AppConfig cfg = new AppConfig();
            cfg.PatchUrl = ConfigurationManager.AppSettings["PatchUrl"] ?? "";
            cfg.NoticeName = ConfigurationManager.AppSettings["NoticeName"] ?? "";
            cfg.GameRoot = ConfigurationManager.AppSettings["GameRoot"] ?? "";
            // A blank or whitespace-only GameRoot falls back to the executable's folder, so
            // LauncherDir becomes that folder plus "Launcher".
            if (cfg.GameRoot.Trim().Length == 0) cfg.GameRoot = AppDomain.CurrentDomain.BaseDirectory;
            bool keep;
            // A missing or unparsable KeepZip leaves the default false; TryParse accepts "true" or
            // "false" in any letter case.
            if (bool.TryParse(ConfigurationManager.AppSettings["KeepZip"], out keep)) cfg.KeepZip = keep;
            return cfg;
        }

        /// <summary>patch.log 與 patch_tmp 所在</summary>
        public string LauncherDir { get { return Path.Combine(GameRoot, "Launcher"); } }
        public string VersionFilePath { get { return Path.Combine(LauncherDir, "version.txt"); } }
        public string PatchListUrl { get { return PatchUrl + "patchlist.txt"; } }
        public string NoticeUrl { get { return PatchUrl + NoticeName; } }

        public string PatchFileUrl(string fileName)
        {
            return PatchUrl + fileName;
        }
    }
}
