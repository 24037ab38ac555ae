/*
 * Checks a patch list on the server, then downloads and applies every newer ZIP in ascending
 * version order. Each ZIP is extracted over the game root, and the new version number is written
 * locally after each one. Work runs on one background thread started by Start, or by StartNotice
 * to fetch only the notice. Progress goes into the shared UpdateState, and Changed is raised from
 * that worker thread after each change. Because the version file is written only after a ZIP is
 * fully extracted, a failure leaves that patch pending for the next run. All errors end in Run's
 * catch, which shows a short player-facing message and logs the full exception to patch.log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Text;
using System.Threading;

namespace EltaVik
{
    /// <summary>一筆更新紀錄：version|檔名|旗標</summary>
    public class PatchEntry
    {
        /// <summary>
        /// Compared with the local version number; only entries with a greater value are
        /// downloaded.
        /// </summary>
        public int Version;
        /// <summary>
        /// Used both as the path under the temp folder and as the argument to PatchFileUrl.
        /// </summary>
        public string FileName;
        /// <summary>
        /// Taken from the optional third field; stays 0 when that field is missing or is not an
        /// integer.
        /// </summary>
        public int Flag;
    }

    /// <summary>
    /// Written only by the worker thread and read by whoever handles Changed, with no locking.
    /// Readers should treat the last Notify as the moment the values are consistent.
    /// </summary>
    public class UpdateState
    {
        public string Status = L10n.T("檢查更新中…", "Checking for updates…");
        /// <summary>
        /// Stays at 99 or below while patches are applied; it becomes 100 only when up to date or
        /// fully finished.
        /// </summary>
        public int Percent;
        public bool ShowProgress;
        /// <summary>
        /// Set on both success and failure; Failed and UpToDate tell the outcomes apart.
        /// </summary>
        public bool Finished;
        public bool Failed;
        public bool UpToDate;
        public int LocalVersion;
        public int ServerVersion;
        /// <summary>
        /// Holds the raw trimmed exception message, while Status holds the shortened text from
        /// FriendlyError.
        /// </summary>
        public string FailureDetail = "";
        public string NoticeText = "";
        public string DownloadedFile = "";
    }

    /// <summary>啟動封包</summary>
    public class Updater
    {
        public readonly UpdateState State = new UpdateState();
        /// <summary>
        /// Invoked on the worker thread, not the caller's thread; any exception it throws is
        /// swallowed by Notify.
        /// </summary>
        public Action Changed;
        private readonly AppConfig _cfg;
        private Thread _thread;

        public Updater(AppConfig cfg)
        {
            _cfg = cfg;
            try
            {
                // A missing file counts as version 0; unparsable text or a read error leaves
                // LocalVersion at 0.
                string text = File.Exists(cfg.VersionFilePath) ? File.ReadAllText(cfg.VersionFilePath).Trim() : "0";
                int v;
                if (int.TryParse(text, out v)) State.LocalVersion = v;
            }
            catch { }
        }

        public bool Running { get { return _thread != null && _thread.IsAlive; } }

        public void Start()
        {
            // Start and StartNotice share _thread, so while either worker is alive the other call
            // does nothing.
            if (Running) return;
            _thread = new Thread(Run);
            // Background thread, so closing the program does not wait for a download to finish.
            _thread.IsBackground = true;
            _thread.Name = "midabex-patcher";
            _thread.Start();
        }

        /// <summary>只抓公告，不比版本、不下載。</summary>
        public void StartNotice()
        {
            if (Running) return;
            _thread = new Thread(FetchNotice);
            _thread.IsBackground = true;
            _thread.Name = "midabex-notice";
            _thread.Start();
        }

        private void FetchNotice()
        {
            try
            {
                // An empty NoticeName means this interface shows no notice, so no request is made.
                if (string.IsNullOrEmpty(_cfg.NoticeName)) return;        // 這個介面不顯示公告
                string raw = HttpGetText(_cfg.NoticeUrl);
                raw = raw.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
                // Unlike Run, an empty notice is still assigned here, which clears any earlier
                // text.
                if (raw.Length > 700) raw = raw.Substring(0, 700);
                State.NoticeText = raw;
                Notify();
            }
            catch { }
        }

        /// <summary>
        /// Keeps a failing UI handler from aborting the update or notice fetch.
        /// </summary>
        private void Notify() { try { if (Changed != null) Changed(); } catch { } }

        /// <summary>
        /// Records the text, writes it to the log, then notifies, so the log always holds every
        /// status shown.
        /// </summary>
        private void SetStatus(string s) { State.Status = s; Log(s); Notify(); }

        private void Log(string message)
        {
            try
            {
                // Appends a timestamped UTF-8 line without a BOM; any failure is ignored so
                // logging never stops an update.
                Directory.CreateDirectory(_cfg.LauncherDir);
                File.AppendAllText(Path.Combine(_cfg.LauncherDir, "patch.log"),
                    string.Format("[{0:yyyy-MM-dd HH:mm:ss}] {1}\r\n", DateTime.Now, message), new UTF8Encoding(false));
            }
            catch { }
        }

        private void Run()
        {
            try
            {
                // 公告
                try
                {
                    // The notice has its own catch, so an unreachable notice never blocks the
                    // update check.
                    string nt = HttpGetText(_cfg.NoticeUrl);
                    nt = nt.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
                    if (nt.Length > 0)
                    {
                        if (nt.Length > 700) nt = nt.Substring(0, 700);
                        State.NoticeText = nt;
                        Notify();
                    }
                }
                catch { }

                SetStatus(L10n.T("檢查更新中…", "Checking for updates…"));
                string text = HttpGetText(_cfg.PatchListUrl);
                List<PatchEntry> list = ParsePatchList(text);
                // The message contains "patchlist", which FriendlyError maps to the update-list
                // failure text.
                if (list.Count == 0) throw new Exception("patchlist.txt 為空或格式不正確");

                State.ServerVersion = 0;
                // ServerVersion is the highest version listed, even if the entries are not a
                // continuous sequence.
                foreach (PatchEntry e in list) if (e.Version > State.ServerVersion) State.ServerVersion = e.Version;
                Notify();

                int local = ReadLocalVersion();
                State.LocalVersion = local;

                List<PatchEntry> pending = new List<PatchEntry>();
                // Re-read rather than taken from the constructor, so changes to the file since
                // then are picked up. Several entries with the same version are all applied.
                foreach (PatchEntry e in list) if (e.Version > local) pending.Add(e);
                // 依版本由舊到新套用
                pending.Sort(delegate(PatchEntry a, PatchEntry b) { return a.Version.CompareTo(b.Version); });

                // Nothing newer exists: Finished and UpToDate are set without touching the temp
                // folder.
                if (pending.Count == 0)
                {
                    State.UpToDate = true;
                    State.Finished = true;
                    State.Percent = 100;
                    State.Status = L10n.F("已為最新版本  v{0}", "Up to date  v{0}", local);
                    Log("無需更新");
                    Notify();
                    return;
                }

                string tmpDir = Path.Combine(_cfg.LauncherDir, "patch_tmp");
                Directory.CreateDirectory(tmpDir);
                string tmpRoot = Path.GetFullPath(tmpDir);
                // The trailing separator makes the prefix check below reject a sibling folder such
                // as patch_tmp2 that shares the same leading text.
                if (!tmpRoot.EndsWith(Path.DirectorySeparatorChar.ToString())) tmpRoot += Path.DirectorySeparatorChar;
                int total = pending.Count;

                for (int i = 0; i < total; i++)
                {
                    PatchEntry entry = pending[i];
                    string url = _cfg.PatchFileUrl(entry.FileName);
                    string zipPath = Path.GetFullPath(Path.Combine(tmpRoot, entry.FileName));
                    // Rejects list file names containing ".." or rooted paths that resolve outside
                    // the temp folder.
                    if (zipPath.IndexOf(tmpRoot, StringComparison.OrdinalIgnoreCase) != 0)
                        throw new Exception(L10n.T("更新清單內含非法路徑：", "Illegal path in update list: ") + entry.FileName);

                    // Example with 3 pending patches: for i=1, basePct=33 and span=ceil(33.3)=34.
                    // Half downloaded shows 33+17=50, and extraction shows min(99, 66)=66. For the
                    // last patch (basePct=66), a full download would reach 100 but is capped at
                    // 99.
                    int basePct = (int)(i * 100.0 / total);
                    int span = (int)Math.Ceiling(100.0 / total);

                    State.ShowProgress = true;
                    SetStatus(L10n.F("更新中  下載 {0}/{1}", "Updating  Downloading {0}/{1}", i + 1, total));
                    DownloadFile(url, zipPath, delegate(long read, long totalBytes)
                    {
                        // ContentLength is -1 when the server omits it, and then the percentage
                        // does not move during the download.
                        if (totalBytes > 0)
                        {
                            int p = basePct + (int)(span * (read * 1.0 / totalBytes));
                            if (p > 99) p = 99;
                            State.Percent = p;
                            Notify();
                        }
                    });

                    // Catches non-ZIP bodies that passed the content-type check. The file is
                    // deleted so it is not left in the temp folder. The message contains "not a
                    // valid ZIP", which FriendlyError maps to "no update file".
                    if (!IsZip(zipPath))
                    {
                        try { File.Delete(zipPath); } catch { }
                        throw new Exception(L10n.T(string.Format("更新檔 {0} 不是有效的 ZIP（伺服器可能回傳了網頁或檔案尚未上傳）", entry.FileName),
                                                  string.Format("Update file {0} is not a valid ZIP (the server may have returned a web page, or the file is not uploaded yet)", entry.FileName)));
                    }

                    SetStatus(L10n.F("更新中  解壓 {0}/{1}", "Updating  Extracting {0}/{1}", i + 1, total));
                    State.Percent = Math.Min(99, basePct + (span - 1));
                    Notify();
                    // Throws if any file could not be written, so the version below is not
                    // recorded and this patch is applied again next run.
                    ExtractZip(zipPath, _cfg.GameRoot);
                    if (!_cfg.KeepZip) { try { File.Delete(zipPath); } catch { } }

                    // Recorded after each patch rather than at the end, so a later failure keeps
                    // the progress already made.
                    WriteLocalVersion(entry.Version);
                    State.LocalVersion = entry.Version;
                    SetStatus(L10n.T("更新中  完成", "Updating  Done"));
                }

                State.Percent = 100;
                State.Finished = true;
                State.Status = L10n.F("更新完成  v{0}", "Update complete  v{0}", State.LocalVersion);
                Log("全部更新完成，本機版本 " + State.LocalVersion);
                Notify();
            }
            catch (Exception ex)
            {
                // Every failure path ends here; ShowProgress is cleared so the UI hides the bar.
                State.Failed = true;
                State.Finished = true;
                State.ShowProgress = false;
                State.FailureDetail = (ex.Message ?? "").Trim();
                State.Status = L10n.T("更新失敗：", "Update failed: ") + FriendlyError(ex);
                Log("更新失敗：" + ex);
                Notify();
            }
        }

        /// <summary>把實際錯誤翻成玩家看得懂的說明（詳細訊息本來就會寫進 patch.log）。</summary>
        private static string FriendlyError(Exception ex)
        {
            string msg = ex.Message ?? "";
            // Matches substrings of the messages thrown in this file, in either language, because
            // L10n decides which text was used. The first match wins, so the extraction failure is
            // checked before generic network words. Anything unmatched falls through to
            // ShortMessage.
            if (msg.IndexOf("替換檔案失敗", StringComparison.Ordinal) >= 0 || msg.IndexOf("Failed to replace", StringComparison.OrdinalIgnoreCase) >= 0) return L10n.T("更新檔解壓／替換失敗", "Failed to extract / replace update files");
            if (msg.IndexOf("不是有效的 ZIP", StringComparison.Ordinal) >= 0 || msg.IndexOf("not a valid ZIP", StringComparison.OrdinalIgnoreCase) >= 0 || msg.IndexOf("回傳網頁", StringComparison.Ordinal) >= 0) return L10n.T("伺服器上沒有更新檔", "No update file on the server");
            if (msg.IndexOf("HTTP", StringComparison.Ordinal) >= 0 || msg.IndexOf("遠端", StringComparison.Ordinal) >= 0
                || msg.IndexOf("連線", StringComparison.Ordinal) >= 0 || msg.IndexOf("名稱解析", StringComparison.Ordinal) >= 0) return L10n.T("無法連線更新伺服器", "Cannot reach the update server");
            if (msg.IndexOf("patchlist", StringComparison.OrdinalIgnoreCase) >= 0) return L10n.T("更新清單讀取失敗", "Failed to read the update list");
            if (msg.IndexOf("非法路徑", StringComparison.Ordinal) >= 0 || msg.IndexOf("illegal path", StringComparison.OrdinalIgnoreCase) >= 0) return L10n.T("更新檔路徑異常", "Invalid path in the update file");
            return ShortMessage(ex);
        }

        /// <summary>去掉 .NET 例外的類別名稱（例：System.IO.IOException: ...）。</summary>
        private static string ShortMessage(Exception ex)
        {
            string m = ex.Message;
            // Strips a leading type prefix only when "Exception:" appears within the first 30
            // characters. For example, "System.IO.IOException: disk full" becomes "disk full". The
            // result is then cut to 70 characters plus an ellipsis.
            int idx = m.IndexOf("Exception:", StringComparison.OrdinalIgnoreCase);
            if (idx >= 0 && idx < 30) m = m.Substring(idx + "Exception:".Length).Trim();
            if (m.Length > 70) m = m.Substring(0, 70) + "…";
            return m;
        }

        // ---------- patchlist.txt ----------

        /// <summary>解析 patchlist.txt：每行 版本|檔名|旗標 ; # [ 開頭視為註解</summary>
        public static List<PatchEntry> ParsePatchList(string text)
        {
            // For example, "12|p12.zip|1" gives Version 12, FileName "p12.zip", Flag 1. Lines with
            // fewer than two fields, a non-integer version or an empty file name are skipped
            // without error. Null or empty input returns an empty list.
            List<PatchEntry> list = new List<PatchEntry>();
            if (string.IsNullOrEmpty(text)) return list;
            string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
            foreach (string raw in lines)
            {
                string line = raw.Trim();
                if (line.Length == 0) continue;
                if (line.StartsWith(";") || line.StartsWith("#") || line.StartsWith("[")) continue;
                string[] parts = line.Split('|');
                if (parts.Length < 2) continue;
                int version;
                if (!int.TryParse(parts[0].Trim(), System.Globalization.NumberStyles.Integer,
                                  System.Globalization.CultureInfo.InvariantCulture, out version)) continue;
                string file = parts[1].Trim();
                if (file.Length == 0) continue;
                PatchEntry e = new PatchEntry();
                e.Version = version;
                e.FileName = file;
                if (parts.Length >= 3)
                {
                    int flag;
                    if (int.TryParse(parts[2].Trim(), out flag)) e.Flag = flag;
                }
                list.Add(e);
            }
            return list;
        }

        // ---------- 本機版本 ----------

        private int ReadLocalVersion()
        {
            try
            {
                // Same rules as the constructor: a missing, unreadable or non-numeric file means
                // 0.
                if (!File.Exists(_cfg.VersionFilePath)) return 0;
                string text = File.ReadAllText(_cfg.VersionFilePath).Trim();
                int v;
                if (int.TryParse(text, out v)) return v;
            }
            catch { }
            return 0;
        }

        private void WriteLocalVersion(int version)
        {
            // Creates the folder if needed and overwrites the file with invariant-culture digits.
            // An exception here reaches Run's catch even though the files were already extracted.
            Directory.CreateDirectory(Path.GetDirectoryName(_cfg.VersionFilePath));
            File.WriteAllText(_cfg.VersionFilePath, version.ToString(System.Globalization.CultureInfo.InvariantCulture), new UTF8Encoding(false));
        }

        // ---------- 下載 ----------

        private static void DownloadFile(string url, string targetPath, Action<long, long> progress)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.UserAgent = "EltaVik/1.0";
            // The connect timeout is 30 s and each read is allowed 60 s, so a slow but steady
            // download is not cut off at 30 s in total.
            req.Timeout = 30000;
            req.ReadWriteTimeout = 60000;
            req.AllowAutoRedirect = true;
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            {
                // Any status other than 200 that reaches this line is raised with "HTTP" in its
                // message, which FriendlyError reports as a connection problem.
                if (resp.StatusCode != HttpStatusCode.OK) throw new Exception("HTTP " + (int)resp.StatusCode + "：" + url);
                // 伺服器沒有這個檔時有些主機會回 200 + HTML；text/ 類型在這裡先擋掉，其餘交給後續的 ZIP 檢查
                string ct = resp.ContentType == null ? "" : resp.ContentType.ToLowerInvariant();
                // This message contains the text FriendlyError maps to "no update file on the
                // server".
                if (ct.StartsWith("text/")) throw new Exception("伺服器回傳網頁而不是更新檔：" + Path.GetFileName(targetPath));
                long total = resp.ContentLength;
                using (Stream input = resp.GetResponseStream())
                using (FileStream output = new FileStream(targetPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[8192];
                    long read = 0;
                    int n;
                    // Copies in 8 KB chunks and reports cumulative bytes after each chunk;
                    // FileMode.Create replaces any earlier partial file.
                    while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, n);
                        read += n;
                        if (progress != null) progress(read, total);
                    }
                }
            }
        }

        private static bool IsZip(string path)
        {
            try
            {
                byte[] head = new byte[4];
                using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    // Files shorter than four bytes, or that cannot be opened, count as not a ZIP.
                    if (fs.Length < 4) return false;
                    fs.Read(head, 0, 4);
                }
                return head[0] == 0x50 && head[1] == 0x4B && ((head[2] == 0x03 && head[3] == 0x04) || (head[2] == 0x05 && head[3] == 0x06));
            }
            catch { return false; }
        }

        // ---------- 解壓 ----------

        /// <summary>解壓 ZIP 到遊戲根目錄；回傳成功寫出的檔案數。
        /// 任何一個檔案因為「檔案被佔用／資料夾是唯讀／硬碟滿」而無法覆蓋 →
        /// 整個更新就失敗，絕不默默跳過（跳過會讓遊戲用到一半新一半舊的混合檔）。</summary>
        public static int ExtractZip(string zipPath, string destDir)
        {
            Encoding encoding = Encoding.UTF8;
            // A first pass opens the archive as UTF-8 only to inspect names. If any name contains
            // the replacement character U+FFFD, the archive is reopened with code page 936,
            // because the encoding is fixed when the archive is opened.
            using (ZipArchive probe = ZipFile.Open(zipPath, ZipArchiveMode.Read, encoding))
            {
                foreach (ZipArchiveEntry e in probe.Entries)
                {
                    if (e.FullName.IndexOf('\uFFFD') >= 0) { encoding = Encoding.GetEncoding(936); break; }
                }
            }

            string root = Path.GetFullPath(destDir);
            // The trailing separator keeps the containment check from accepting a sibling folder
            // whose name starts with the root's name.
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString())) root += Path.DirectorySeparatorChar;
            int written = 0, failed = 0, total = 0;
            string firstBad = "", firstReason = "";

            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Read, encoding))
            {
                total = archive.Entries.Count;
                foreach (ZipArchiveEntry entry in archive.Entries)
                {
                    // Separators are normalised and leading ones removed. Entries with an empty
                    // Name are folder records and are skipped.
                    string name = entry.FullName.Replace('\\', '/').Replace('/', Path.DirectorySeparatorChar).TrimStart(Path.DirectorySeparatorChar);
                    if (name.Length == 0 || name.EndsWith("\\") || entry.Name.Length == 0) continue;

                    string target = Path.GetFullPath(Path.Combine(root, name));
                    // A path escaping the root aborts at once, unlike write failures, which are
                    // counted while the loop continues.
                    if (target.IndexOf(root, StringComparison.OrdinalIgnoreCase) != 0)
                        throw new Exception(L10n.T("更新檔內含非法路徑：", "Illegal path in update file: ") + entry.FullName);
                    try
                    {
                        string dir = Path.GetDirectoryName(target);
                        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                        if (File.Exists(target))
                        {   // 清掉唯讀屬性再覆蓋（遊戲／安裝程式有可能設過）
                            try { File.SetAttributes(target, FileAttributes.Normal); } catch { }
                        }
                        entry.ExtractToFile(target, true);
                        written++;
                    }
                    catch (Exception ex)
                    {
                        // Every failing entry is counted, but only the first one's name and reason
                        // are kept for the message.
                        failed++;
                        if (firstReason.Length == 0) { firstBad = name; firstReason = ReasonFor(ex); }
                    }
                }
            }

            // For example, 3 failures out of 40 entries gives "Failed to replace 3/40: x.bin (+2
            // more files) - reason". Files written before the throw stay in place.
            if (failed > 0)
            {
                string extra = failed > 1 ? L10n.F("（另外還有 {0} 個檔案）", " (+{0} more files)", failed - 1) : "";
                throw new IOException(L10n.F("替換檔案失敗 {0}/{1}：{2}{3} - {4}", "Failed to replace {0}/{1}: {2}{3} - {4}", failed, total, firstBad, extra, firstReason));
            }
            return written;
        }

        private static bool ContainsAny(string text, params string[] keys)
        {
            // The match is case-insensitive; null text never matches.
            if (text == null) return false;
            foreach (string k in keys) if (text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>把底層錯誤翻成「為什麼不能覆蓋」的玩家看得懂的說明（詳細原文寫在 patch.log）。</summary>
        private static string ReasonFor(Exception ex)
        {
            string msg = ex.Message ?? "";
            // The groups list OS messages in Traditional, Simplified and English wording. The
            // first group that matches decides the reason, so the in-use check takes priority.
            if (ContainsAny(msg, "正在使用", "正由另一", "另一进程", "另一程序", "另一個程式", "另一處理程序", "being used", "another process", "in use", "無法存取", "cannot access"))
                return L10n.T("檔案被其他程式佔用（遊戲還開著，或防毒／雲端同步正在掃描），請完全關閉遊戲後再更新", "File is in use by another program (game still running, or antivirus / cloud sync scanning). Close the game completely and retry");
            if (ContainsAny(msg, "拒絕存取", "拒绝访问", "訪問被拒絕", "访问被拒绝", "存取被拒", "Access is denied", "UnauthorizedAccess"))
                return L10n.T("沒有寫入權限（試試以系統管理員身分執行，或確認防毒沒有封鎖、目標位置不是資料夾）", "No write permission (run as administrator, and check that antivirus is not blocking or the target is not a folder)");
            if (ContainsAny(msg, "空間不足", "disk space", "Not enough")) return L10n.T("磁碟空間不足", "Not enough disk space");
            if (ContainsAny(msg, "找不到路徑", "Could not find", "路徑太長")) return L10n.T("路徑不存在或太長", "Path does not exist or is too long");
            // Unrecognised messages are passed through, cut to 90 characters.
            if (msg.Length > 90) msg = msg.Substring(0, 90) + "…";
            return msg;
        }

        // ---------- HTTP 文字 ----------

        private static string HttpGetText(string url)
        {
            // Appends a tick-based t= parameter so caches return fresh content, using & when the
            // URL already has a query.
            string bust = url + (url.IndexOf('?') >= 0 ? "&" : "?") + "t=" + DateTime.Now.Ticks;
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(bust);
            req.UserAgent = "EltaVik/1.0";
            req.Timeout = 15000;
            req.ReadWriteTimeout = 15000;
            req.Headers.Add("Accept-Language", "zh-TW,zh;q=0.9,en;q=0.8");
            using (HttpWebResponse resp = (HttpWebResponse)req.GetResponse())
            using (Stream stream = resp.GetResponseStream())
            using (MemoryStream ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                string body = DecodeText(ms.ToArray());
                // A body starting with '<' is treated as an HTML page, not a data file. Its
                // message contains "HTTP", so FriendlyError reports a connection problem.
                if (body.TrimStart().StartsWith("<")) throw new Exception("伺服器回傳網頁而非資料檔：" + url);
                return body;
            }
        }

        /// <summary>優先當 UTF-8 解（檔案存 UTF-8 才直接正確）；不是合法 UTF-8 才當 GB18030。
        /// 這樣「補上 UTF-8 編碼頭」只需改伺服器上的檔，客戶端不必發版就會直接正確。</summary>
        private static string DecodeText(byte[] bytes)
        {
            try
            {
                // Strict decoding throws on invalid bytes, which triggers the GB18030 fallback. A
                // leading BOM is removed from valid UTF-8 text.
                UTF8Encoding utf8 = new UTF8Encoding(false, true);
                string s = utf8.GetString(bytes);
                return s.TrimStart('\uFEFF');
            }
            catch
            {
                // If GB18030 is unavailable on this system, the text is decoded as lenient UTF-8
                // instead.
                try { return Encoding.GetEncoding("GB18030").GetString(bytes); }
                catch { return Encoding.UTF8.GetString(bytes); }   // 多半會顯示「�」
            }
        }
    }
}
