/*
 * Downloads a key=value text file that describes the latest release and fills four properties from
 * it. It compares that version with the running executable's file version and, when the remote one
 * is newer, replaces the executable in place and restarts. CheckForUpdate reads only what
 * FetchUpdateInfoAsync stored, so the fetch must run first, and ApplyUpdateAsync chains both
 * before it swaps files. Progress and errors go out through OnStatusUpdate instead of being
 * thrown, and every public method returns false on failure.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;

namespace BTSOU_Plus
{
    public class UpdateManager
    {
        private const string UpdateInfoUrl = "https://updates.example/u/Updata/BTSOU_Plus/UpData.txt";
        
        /// <summary>
        /// These stay empty until a fetch fills them, and CheckForUpdate treats an empty Version or
        /// DownloadUrl as no update.
        /// </summary>
        public string Version { get; private set; } = "";
        public string DownloadUrl { get; private set; } = "";
        public string UpdatePageUrl { get; private set; } = "";
        public string YamlApiUrl { get; private set; } = "";
        
        public event Action<string> OnStatusUpdate;
        /// <summary>
        /// Raised only by CheckForUpdate once the comparison completes, with whether the remote
        /// version is newer and the remote version text.
        /// </summary>
        public event Action<bool, string> OnUpdateCheckComplete;

        public async Task<bool> FetchUpdateInfoAsync()
        {
            try
            {
                OnStatusUpdate?.Invoke("正在检查更新...");
                
                string result;
                using (var client = new WebClient())
                {
                    client.Encoding = System.Text.Encoding.UTF8;
                    result = await client.DownloadStringTaskAsync(UpdateInfoUrl);
                }
                
                // Robust parsing - handle both one-line (with embedded \r\n) and multi-line formats
                Version = MidStrEx(result, "版本号=", "\r\n");
                DownloadUrl = MidStrEx(result, "链接=", "\r\n");
                UpdatePageUrl = MidStrEx(result, "更新=", "\r\n");
                YamlApiUrl = MidStrEx(result, "YamlAPI=", "\r\n");
                
                // If MidStrEx didn't work (no CRLF line ends, or no YamlAPI), try line-by-line
                if (string.IsNullOrEmpty(YamlApiUrl) || !result.Contains("\r\n"))
                {
                    // Splitting on both CR and LF with empty entries dropped handles LF-only and
                    // CRLF text alike. A key found here overwrites the value MidStrEx gave, and a
                    // missing key keeps it.
                    var lines = result.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var line in lines)
                    {
                        if (line.StartsWith("版本号=")) Version = line.Substring("版本号=".Length).Trim();
                        else if (line.StartsWith("链接=")) DownloadUrl = line.Substring("链接=".Length).Trim();
                        else if (line.StartsWith("更新=")) UpdatePageUrl = line.Substring("更新=".Length).Trim();
                        else if (line.StartsWith("YamlAPI=")) YamlApiUrl = line.Substring("YamlAPI=".Length).Trim();
                    }
                }
                
                OnStatusUpdate?.Invoke($"获取配置成功 (版本: {Version})");
                // Success needs both a version and a download link, while the update page and YAML
                // API values may stay empty.
                return !string.IsNullOrEmpty(Version) && !string.IsNullOrEmpty(DownloadUrl);
            }
            catch (Exception ex)
            {
                OnStatusUpdate?.Invoke($"获取配置失败: {ex.Message}");
                return false;
            }
        }

        public bool CheckForUpdate()
        {
            try
            {
                if (string.IsNullOrEmpty(Version) || string.IsNullOrEmpty(DownloadUrl))
                    return false;

                // A missing FileVersion falls back to "1.0.0". A malformed string on either side
                // makes the Version constructor throw, which the catch turns into false. For
                // example, remote "1.2.0" against local "1.1.5" compares greater, so hasUpdate is
                // true.
                var currentVersion = new Version(
                    FileVersionInfo.GetVersionInfo(Process.GetCurrentProcess().MainModule.FileName).FileVersion ?? "1.0.0");
                var remoteVersion = new Version(Version);

                var hasUpdate = remoteVersion.CompareTo(currentVersion) > 0;
                OnUpdateCheckComplete?.Invoke(hasUpdate, Version);
                return hasUpdate;
            }
            catch (Exception ex)
            {
                OnStatusUpdate?.Invoke($"版本检查失败: {ex.Message}");
                return false;
            }
        }

        public async Task<bool> ApplyUpdateAsync()
        {
            try
            {
                if (!await FetchUpdateInfoAsync())
                {
                    OnStatusUpdate?.Invoke("获取更新信息失败");
                    return false;
                }

                if (!CheckForUpdate())
                {
                    OnStatusUpdate?.Invoke("当前已是最新版本");
                    return false;
                }

                OnStatusUpdate?.Invoke($"发现新版本 {Version}，正在更新...");

                var currentProcessPath = Process.GetCurrentProcess().MainModule.FileName;
                // The running file is moved to the ".old" path so the download can take its exact
                // path, and the catch block moves that copy back.
                var oldFilePath = currentProcessPath + ".old";
                var newFilePath = currentProcessPath + ".new";

                // Removes a ".old" file left by an earlier update, because File.Move fails when
                // the destination already exists.
                await CleanOldFileAsync(oldFilePath);

                File.Move(currentProcessPath, oldFilePath);

                using (var client = new WebClient())
                {
                    await client.DownloadFileTaskAsync(DownloadUrl, newFilePath);
                }

                // The new file takes the original name only after the download finishes, so a
                // failed download leaves that path empty for the catch to restore.
                File.Move(newFilePath, currentProcessPath);

                OnStatusUpdate?.Invoke("更新完成，即将重启...");

                // Starts the replaced executable, then ends this process with exit code 0.
                Process.Start(currentProcessPath);
                System.Environment.Exit(0);

                return true;
            }
            catch (Exception ex)
            {
                OnStatusUpdate?.Invoke($"更新失败: {ex.Message}");
                
                // Errors while restoring are swallowed so the method still returns false after
                // reporting the first failure.
                try
                {
                    var oldPath = Process.GetCurrentProcess().MainModule.FileName + ".old";
                    if (File.Exists(oldPath))
                        File.Move(oldPath, Process.GetCurrentProcess().MainModule.FileName);
                }
                catch { }
                
                return false;
            }
        }
        
        /// <summary>
        /// Tries the delete up to maxRetries times and waits retryDelayMs after each failure. With
        /// the defaults that is 5 attempts over about 5 seconds, and if all fail it returns without
        /// raising and leaves the file.
        /// </summary>
        private async Task CleanOldFileAsync(string oldFilePath, int maxRetries = 5, int retryDelayMs = 1000)
        {
            if (!File.Exists(oldFilePath))
                return;
            
            int retryCount = 0;
            while (retryCount < maxRetries)
            {
                try
                {
                    File.Delete(oldFilePath);
                    OnStatusUpdate?.Invoke("已清理旧版本文件");
                    break;
                }
                catch
                {
                    retryCount++;
                    await Task.Delay(retryDelayMs);
                }
            }
        }

        /// <summary>
        /// Returns the text between the first start and the next end after it, or the rest of
        /// source when end is absent. It returns empty for empty source or a missing start. For
        /// example, "a=1\r\nb=2" with start "b=" finds 5, moves to 7, finds no CRLF and returns
        /// "2".
        /// </summary>
        private string MidStrEx(string source, string start, string end)
        {
            if (string.IsNullOrEmpty(source))
                return string.Empty;

            var startIndex = source.IndexOf(start, StringComparison.Ordinal);
            if (startIndex == -1)
                return string.Empty;

            startIndex += start.Length;
            var endIndex = source.IndexOf(end, startIndex, StringComparison.Ordinal);
            if (endIndex == -1)
                return source.Substring(startIndex);

            return source.Substring(startIndex, endIndex - startIndex);
        }
    }
}
