/*
 * Polls a server on a timer for deploy jobs, downloads each job's media into a media folder beside
 * the config file, and unpacks HTML packages. It then writes the job's schedule and a combined
 * plan cache to disk and pushes the current playlist and pages into the app settings. A second
 * timer re-reads the plan cache every 30 seconds, works out which schedule slot is current, and
 * rewrites the settings unless the plan version and current slot match the pair it last applied.
 * The two timers share _isProcessing, so an apply is skipped while a poll is running. They also
 * share _lastAppliedKey, which a finished job clears so the next apply writes again. Failed jobs
 * are kept in the retry fields and re-run by a later poll after a growing wait, and a "superseded"
 * reply to any progress report stops the job before settings change.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// Both timers start in the constructor and keep running until Stop is called; there is no
    /// separate start method.
    /// </summary>
    public class DeployJobService
    {
        /// <summary>
        /// Only DeviceId, AuthToken and ApiBaseUrl are read from this instance; playlist and page
        /// writes reload the settings from _configPath just before saving instead of using this
        /// copy.
        /// </summary>
        private readonly AppSettings _settings;
        private readonly string _configPath;
        private readonly System.Threading.Timer _pollTimer;
        private readonly System.Threading.Timer _scheduleApplyTimer;
        private readonly string _mediaFolder;
        private readonly string _installRoot;
        private readonly string _scheduleFile;
        private readonly string _planCacheFile;
        private readonly string _planPullStateFile;
        /// <summary>
        /// Set for the whole of PollJobsAsync, including any job it runs. It stops overlapping poll
        /// ticks and makes TryApplyFromPlanCache skip its tick while a job may be rewriting the
        /// cache and settings.
        /// </summary>
        private bool _isProcessing;

        /// <summary>
        /// Zero means no retry is pending. ScheduleRetry sets it, ClearRetry resets it, and
        /// PollJobsAsync re-runs it only on a tick whose job list is empty.
        /// </summary>
        private int _retryJobId;
        /// <summary>
        /// Failures counted so far for _retryJobId; it indexes the 1, 2, 5, 10, 30 minute wait
        /// table in ScheduleRetry.
        /// </summary>
        private int _retryCount;
        /// <summary>
        /// Holds "plan_version|playlist id" from the last fully successful apply in
        /// TryApplyFromPlanCache. An empty value forces the next tick to write the settings.
        /// </summary>
        private string _lastAppliedKey = "";
        /// <summary>
        /// Earliest UTC time the pending retry may run; DateTime.MinValue when none is pending.
        /// </summary>
        private DateTime _retryAtUtc = DateTime.MinValue;

        /// <summary>
        /// One shared client for all media downloads, with a two-hour timeout so large files are
        /// not cut off by the default 100-second limit. Every other request creates and disposes
        /// its own client.
        /// </summary>
        private static readonly HttpClient MediaHttp = new HttpClient { Timeout = TimeSpan.FromHours(2) };

        /// <summary>
        /// Saved to plan_pull_state.json. It records the device-local day and the exact plan_to
        /// string of the last pull request, so the same request is not sent twice on one day.
        /// </summary>
        private sealed class PlanPullState
        {
            [System.Text.Json.Serialization.JsonPropertyName("last_pull_ymd")]
            public string LastPullYmd { get; set; } = "";
            [System.Text.Json.Serialization.JsonPropertyName("last_plan_to")]
            public string LastPlanTo { get; set; } = "";
        }

        /// <summary>
        /// Every file path is derived from the config file's directory, falling back to "." only
        /// when GetDirectoryName returns null. The media folder is created up front, and both
        /// timers start here, first firing on thread-pool threads after 10 and 15 seconds.
        /// </summary>
        public DeployJobService(AppSettings settings, string configPath)
        {
            _settings = settings;
            _configPath = configPath;
            var baseDir = Path.GetDirectoryName(configPath) ?? ".";
            _mediaFolder = Path.Combine(baseDir, "media");
            _installRoot = baseDir;
            _scheduleFile = Path.Combine(baseDir, "schedule.json");
            _planCacheFile = Path.Combine(baseDir, "plan_cache.json");
            _planPullStateFile = Path.Combine(baseDir, "plan_pull_state.json");

            if (!Directory.Exists(_mediaFolder))
            {
                Directory.CreateDirectory(_mediaFolder);
            }

            // ジョブポーリングは30秒間隔（初回は10秒後）
            _pollTimer = new System.Threading.Timer(async _ => await PollJobsAsync(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30));
            // 配信時刻の境界を過ぎて番組表を切り替えるチェックは 30 秒間隔（初回は15秒後）
            _scheduleApplyTimer = new System.Threading.Timer(_ => TryApplyFromPlanCache(), null, TimeSpan.FromSeconds(15), TimeSpan.FromSeconds(30));
        }

        /// <summary>
        /// One poll tick. It lists jobs for this device and runs at most one of them. When the list
        /// is empty, it runs the pending retry instead once its time has come.
        /// </summary>
        private async Task PollJobsAsync()
        {
            // The timer keeps firing every 30 seconds however long a job takes, so a tick that
            // lands during a job does nothing.
            if (_isProcessing) return;
            // Without a device id and token, nothing is requested, and a pending retry is not run
            // either.
            if (string.IsNullOrWhiteSpace(_settings.DeviceId) || string.IsNullOrWhiteSpace(_settings.AuthToken)) return;

            _isProcessing = true;
            try
            {
                // The base URL is trimmed and its trailing slashes are removed, so appending a
                // path that starts with "/" gives exactly one slash.
                var apiBaseUrl = (_settings.ApiBaseUrl ?? "https://device-portal.example").Trim().TrimEnd('/');

                var query = $"?device_id={Uri.EscapeDataString(_settings.DeviceId)}&auth_token={Uri.EscapeDataString(_settings.AuthToken)}";
                var url = $"{apiBaseUrl}/prisanex/device_api/deploy_jobs_list.php{query}";

                using var client = new HttpClient();
                var response = await client.GetAsync(url);
                var responseBody = await response.Content.ReadAsStringAsync();

                // On a non-2xx reply the body is logged and a server error is recorded; a pending
                // retry is left untouched for this tick.
                if (!response.IsSuccessStatusCode)
                {
                    Log($"[DEPLOY_POLL] ジョブ一覧取得失敗 HTTP {(int)response.StatusCode}: {responseBody}");
                    StatusRecorder.ServerError($"deploy_jobs_list HTTP {(int)response.StatusCode}");
                    return;
                }
                StatusRecorder.ServerOk();

                // Malformed JSON throws here and is caught below, where it is reported as a server
                // error.
                var doc = JsonDocument.Parse(responseBody);
                var root = doc.RootElement;

                // A reply without "status" counts as ok; only an explicit value other than "ok"
                // stops the tick.
                if (root.TryGetProperty("status", out var statusEl) && statusEl.GetString() != "ok")
                {
                    Log("[DEPLOY_POLL] ジョブ一覧取得エラー: " + responseBody);
                    return;
                }

                // A missing or empty "jobs" array is the only case in which a pending retry can
                // run.
                if (!root.TryGetProperty("jobs", out var jobsEl) || jobsEl.GetArrayLength() == 0)
                {
                    // ジョブが無くても、失敗ジョブの再試行時刻が来ていればそれを再実行する
                    if (_retryJobId > 0 && DateTime.UtcNow >= _retryAtUtc)
                    {
                        Log($"[DEPLOY_POLL] ジョブ {_retryJobId} を再試行（{_retryCount}回目）");
                        // ProcessJobAsync reschedules itself when it fails, so each failed retry
                        // raises _retryCount and lengthens the next wait.
                        await ProcessJobAsync(_retryJobId);
                    }
                    return;
                }
                // Any non-empty job list drops the pending retry, even when the failed job is not
                // in that list.
                ClearRetry(); // 新しいジョブが来たら再試行状態はリセット

                foreach (var job in jobsEl.EnumerateArray())
                {
                    // Entries without a positive job_id are skipped, and the loop moves on to the
                    // next entry.
                    var jobId = job.TryGetProperty("job_id", out var idEl) ? idEl.GetInt32() : 0;
                    if (jobId <= 0) continue;

                    Log($"[DEPLOY_POLL] ジョブ {jobId} を検出。詳細取得開始");
                    StatusRecorder.Deploy($"配信 {jobId} を受信中");
                    await ProcessJobAsync(jobId);
                    // Only the first valid job is handled per tick; the rest are picked up by
                    // later ticks at 30-second intervals.
                    break; // 1回のポーリングで1ジョブのみ処理（残りは次回ポーリング時に処理）
                }
                return;
            }
            catch (Exception ex)
            {
                // Network, parse and job-level exceptions that escape ProcessJobAsync all end up
                // here and are reported as server errors.
                Log("[DEPLOY_POLL] エラー: " + ex.Message);
                StatusRecorder.ServerError(ex.Message);
            }
            finally
            {
                // Always reset, so one failed tick does not block later ticks or the schedule
                // apply timer.
                _isProcessing = false;
            }
        }

        /// <summary>
        /// Runs one job in this order: report the start, fetch the details, download the media,
        /// unpack the HTML, save the schedule and plan cache, apply the playlist and pages, and
        /// report completion. Media and HTML failures and any thrown exception schedule a retry. A
        /// failed detail request or an error status only reports the error and schedules no retry,
        /// so such a job runs again only if the server lists it again.
        /// </summary>
        private async Task ProcessJobAsync(int jobId)
        {
            try
            {
                var apiBaseUrl = (_settings.ApiBaseUrl ?? "https://device-portal.example").Trim().TrimEnd('/');

                // ジョブ開始の進捗通知。配信中に新しいジョブが指示されていれば "superseded" が返る
                if (await NotifyProgressAsync(jobId, "downloading", 0, "ダウンロード開始"))
                {
                    Log($"[DEPLOY_JOB] ジョブ {jobId} は新しいジョブで置き換え済み。処理しない");
                    // A superseded job drops only its own pending retry; a retry pending for
                    // another job is kept.
                    if (_retryJobId == jobId) ClearRetry(); // 置き換え済みなら再試行は不要
                    return;
                }

                // ジョブ詳細取得
                var detailQuery = $"?job_id={jobId}&device_id={Uri.EscapeDataString(_settings.DeviceId)}&auth_token={Uri.EscapeDataString(_settings.AuthToken)}";
                var detailUrl = $"{apiBaseUrl}/prisanex/device_api/deploy_job_detail.php{detailQuery}";

                // This client is used only for the detail request; the downloads inside this block
                // go through MediaHttp.
                using (var client = new HttpClient())
                {
                    var detailResp = await client.GetAsync(detailUrl);
                    var detailBody = await detailResp.Content.ReadAsStringAsync();

                    if (!detailResp.IsSuccessStatusCode)
                    {
                        Log($"[DEPLOY_JOB] ジョブ詳細取得失敗 HTTP {(int)detailResp.StatusCode}: {detailBody}");
                        await NotifyProgressAsync(jobId, "error", null, $"ジョブ詳細取得失敗: HTTP {(int)detailResp.StatusCode}");
                        return;
                    }

                    var detailDoc = JsonDocument.Parse(detailBody);
                    var root = detailDoc.RootElement;

                    if (root.TryGetProperty("status", out var statusEl) && statusEl.GetString() != "ok")
                    {
                        Log("[DEPLOY_JOB] ジョブ詳細エラー: " + detailBody);
                        await NotifyProgressAsync(jobId, "error", null, "ジョブ詳細エラー");
                        return;
                    }

                    // メディアファイルダウンロード
                    var mediaFiles = root.TryGetProperty("media_files", out var mfEl) ? mfEl : default;
                    // A missing media_files property leaves a default JsonElement whose kind is
                    // Undefined, so the count is 0 and the download and HTML steps are skipped.
                    var totalFiles = mediaFiles.ValueKind == JsonValueKind.Array ? mediaFiles.GetArrayLength() : 0;
                    // downloadedCount covers both fresh downloads and files already present with a
                    // matching size. skippedCount counts entries dropped for a missing name or
                    // URL, and it is only reported in the completion message.
                    var downloadedCount = 0;
                    var skippedCount = 0;

                    if (totalFiles > 0)
                    {
                        foreach (var media in mediaFiles.EnumerateArray())
                        {
                            // The media id is used only in the skip log.
                            var mediaId = media.TryGetProperty("media_id", out var mid) ? mid.GetInt32() : 0;
                            var fileName = media.TryGetProperty("file_name", out var fn) ? fn.GetString() : null;
                            var downloadUrl = media.TryGetProperty("download_url", out var du) ? du.GetString() : null;
                            // The expected size is 0 when file_size is missing, is not a number,
                            // or does not fit in a long. A value of 0 turns off the existing-file
                            // size check and both size checks after download.
                            var expectedSize = media.TryGetProperty("file_size", out var fs) && fs.ValueKind == JsonValueKind.Number
                                ? (fs.TryGetInt64(out var len) ? len : 0L) : 0L;

                            // GetFileName strips any directory part, so a name like "../x/y.mp4"
                            // becomes "y.mp4" and is stored directly in the media folder.
                            var safeFileName = string.IsNullOrWhiteSpace(fileName) ? "" : Path.GetFileName(fileName.Trim());
                            if (string.IsNullOrWhiteSpace(safeFileName) || string.IsNullOrWhiteSpace(downloadUrl))
                            {
                                Log($"[DEPLOY_JOB] メディア情報不足。スキップ: media_id={mediaId}");
                                skippedCount++; // ダウンロード対象から落としたことを記録する（結果に反映）
                                continue;
                            }

                            // 相対URLなら絶対URLに変換
                            if (!downloadUrl.StartsWith("http"))
                            {
                                // A URL starting with "http" (including https) is used as-is.
                                // Otherwise no slash is inserted, so a relative URL needs a
                                // leading "/" to form a valid path.
                                downloadUrl = apiBaseUrl + downloadUrl;
                            }

                            var localPath = Path.Combine(_mediaFolder, safeFileName);

                            // 既にファイルが存在していても、サイズが一致しない場合は再ダウンロードします。
                            if (File.Exists(localPath))
                            {
                                // Expected 1000 bytes with a local file of 1000 bytes is skipped;
                                // a local file of 600 bytes is fetched again, and it is replaced
                                // only after the new copy is complete.
                                var localSize = new FileInfo(localPath).Length;
                                if (expectedSize <= 0 || localSize == expectedSize)
                                {
                                    Log("[DEPLOY_JOB] メディアファイル既存。スキップ: " + safeFileName);
                                    // Counting skipped files keeps the progress percentage moving
                                    // toward the total.
                                    downloadedCount++; // スキップした場合でも完了カウントに含める
                                    continue;
                                }
                                Log($"[DEPLOY_JOB] 既存ファイルのサイズ不一致（{localSize} / {expectedSize}）。取り直す: {safeFileName}");
                            }

                            // 1件ごとに数回リトライしながらダウンロード。失敗したら古い番組表のまま配信を止めず再試行する。
                            try
                            {
                                // This makes three attempts in all. If every attempt fails, the
                                // last exception reaches the catch below.
                                await DownloadWithRetryAsync(downloadUrl, localPath, expectedSize);
                            }
                            catch (Exception dlEx)
                            {
                                Log("[DEPLOY_JOB] メディアDL失敗: " + safeFileName + " - " + dlEx.Message);
                                // The retry is scheduled before the wait is computed, so waitMin
                                // reflects the new retry time. Just after a second failure, the
                                // remaining 1.99… minutes round up to 2.
                                ScheduleRetry(jobId);
                                var waitMin = (int)Math.Ceiling((_retryAtUtc - DateTime.UtcNow).TotalMinutes);
                                await NotifyProgressAsync(jobId, "error", null, $"メディアDL失敗: {safeFileName}（{waitMin}分後に再試行。それまで旧内容を再生）");
                                // Files already fetched stay in the media folder, and
                                // schedule.json, plan_cache.json and the settings keep their
                                // previous contents.
                                return;
                            }
                            downloadedCount++;

                            // 進捗通知（ダウンロード中）。新しいジョブで置き換え済みなら処理を打ち切る
                            var progress = (int)((double)downloadedCount / totalFiles * 100);
                            if (progress >= 100) progress = 99; // 完了通知は全体処理後
                            if (await NotifyProgressAsync(jobId, "downloading", progress, $"{downloadedCount}/{totalFiles} DL完了"))
                            {
                                // Files downloaded so far stay in the media folder; no schedule or
                                // settings are written.
                                Log($"[DEPLOY_JOB] ジョブ {jobId} はDL中に新しいジョブで置き換え。番組表は切り替えない");
                                if (_retryJobId == jobId) ClearRetry();
                                return;
                            }
                        }
                    }

                    // HTML コンテンツを展開し、使われなくなった展開ディレクトリを掃除する。
                    if (totalFiles > 0)
                    {
                        // Collects the names of the HTML packages that unpacked successfully. It
                        // is passed to HtmlPackageStore.Cleanup as the set to keep.
                        var keepHtml = new System.Collections.Generic.List<string>();
                        foreach (var media in mediaFiles.EnumerateArray())
                        {
                            // Only entries whose file_type is the string "html", in any letter
                            // case, are unpacked.
                            var ft = media.TryGetProperty("file_type", out var ftEl) && ftEl.ValueKind == JsonValueKind.String ? ftEl.GetString() : null;
                            if (!string.Equals(ft, "html", StringComparison.OrdinalIgnoreCase)) continue;
                            var fn = media.TryGetProperty("file_name", out var fnEl) ? fnEl.GetString() : null;
                            // The name is cleaned the same way as in the download loop, so
                            // localHtml points at the same file that was downloaded or kept above.
                            var safeFn = string.IsNullOrWhiteSpace(fn) ? "" : Path.GetFileName(fn.Trim());
                            if (safeFn == "") continue;
                            var localHtml = Path.Combine(_mediaFolder, safeFn);
                            try
                            {
                                // The returned directory is only logged.
                                var dir = HtmlPackageStore.EnsureExtracted(_installRoot, localHtml);
                                keepHtml.Add(safeFn);
                                Log("[DEPLOY_JOB] HTML コンテンツを展開: " + safeFn + " -> " + dir);
                            }
                            catch (Exception htmlEx)
                            {
                                Log("[DEPLOY_JOB] HTML コンテンツの展開に失敗: " + safeFn + " - " + htmlEx.Message);
                                // The downloaded file is deleted so the File.Exists check on the
                                // retry finds nothing and fetches the package again, instead of
                                // reusing a copy that failed to unpack.
                                try { File.Delete(localHtml); } catch { }
                                ScheduleRetry(jobId);
                                await NotifyProgressAsync(jobId, "error", null, "HTML コンテンツの展開に失敗: " + safeFn + "（再試行します。それまで旧内容を再生）");
                                return;
                            }
                        }
                        // Reached only when every HTML entry unpacked; the first failure returns
                        // before cleanup.
                        HtmlPackageStore.Cleanup(_installRoot, keepHtml);
                    }

                    // スケジュールファイルに保存
                    if (root.TryGetProperty("schedule", out var scheduleEl))
                    {
                        // The schedule is written on its own even when the plan cache below is
                        // not, for example when the playlist or page maps are missing.
                        var scheduleJson = JsonSerializer.Serialize(scheduleEl, new JsonSerializerOptions { WriteIndented = true });
                        AtomicFile.WriteAllText(_scheduleFile, scheduleJson);
                        Log("[DEPLOY_JOB] スケジュールJSONを保存: " + _scheduleFile);

                        // プランの残日数を確認（3日以内なら pull_request、それ以外は resolve）
                        await EvaluatePlanExpiryAndMaybePullAsync(scheduleEl);
                    }

                    // 番組表まるごとを plan_cache.json へ保存（予約切替の根拠・スケジュール境界で切替）
                    try
                    {
                        // The cache is only written when schedule, playlist_items_by_playlist and
                        // pages_by_playlist are all present. Otherwise the previous
                        // plan_cache.json stays, and the timer keeps applying from it.
                        if (root.TryGetProperty("schedule", out var schedEl)
                            && root.TryGetProperty("playlist_items_by_playlist", out var itemsByPl)
                            && root.TryGetProperty("pages_by_playlist", out var pagesByPl))
                        {
                            // JsonElement values serialize as their raw JSON, so the cache has the
                            // same three top-level properties that TryApplyFromPlanCache and the
                            // apply methods read.
                            var cacheJson = JsonSerializer.Serialize(
                                new { schedule = schedEl, playlist_items_by_playlist = itemsByPl, pages_by_playlist = pagesByPl },
                                new JsonSerializerOptions { WriteIndented = true });
                            AtomicFile.WriteAllText(_planCacheFile, cacheJson);
                            Log("[DEPLOY_JOB] plan_cache を保存: " + _planCacheFile);
                        }
                    }
                    catch (Exception pex) { Log("[DEPLOY_JOB] plan_cache 保存失敗: " + pex.Message); throw; }

                    _lastAppliedKey = ""; // 番組表を受け取ったので、ApplyFromPlanCache の差分判定をリセット（同じキーでも appsettings を反映させる）
                    // Both apply calls read the detail response here, not the cache file. Their
                    // results are ignored: a failed settings write is only logged, the job still
                    // reports completed, and the next timer tick retries it because
                    // _lastAppliedKey was just cleared.
                    ApplyPlaylistToAppsettings(root, jobId);
                    ApplyPagesToAppsettings(root, jobId);

                    // 最後までダウンロード・反映が終わってから「完了」を通知する
                    if (_retryJobId == jobId) ClearRetry();
                    Log($"[DEPLOY_JOB] ジョブ {jobId} 完了");
                    StatusRecorder.Deploy($"配信 {jobId} 完了");
                    // For example, 5 media entries with 2 of them dropped for missing information
                    // give the message saying 2 were excluded.
                    var doneMessage = totalFiles == 0
                        ? "完了（メディア0件）"
                        : (skippedCount > 0 ? $"完了（情報不足で{skippedCount}件を除外）" : "完了");
                    await NotifyProgressAsync(jobId, "completed", 100, doneMessage);
                }
            }
            catch (Exception ex)
            {
                // Catches anything thrown above, including malformed detail JSON and the rethrown
                // plan cache failure. It schedules a retry and reports the exception message as
                // the error.
                Log($"[DEPLOY_JOB] ジョブ {jobId} 処理エラー: {ex.Message}");
                StatusRecorder.Deploy($"配信 {jobId} エラー: {ex.Message}");
                ScheduleRetry(jobId);
                await NotifyProgressAsync(jobId, "error", null, ex.Message);
            }
        }

        /// <summary>
        /// Checks an item's valid_from and valid_to against today's date in Japan time. Both bounds
        /// are inclusive, so an item whose valid_to is today still plays. The comparison is an
        /// ordinal string comparison, so bounds must be "yyyy-MM-dd" strings, and empty or
        /// non-string bounds are ignored.
        /// </summary>
        private static bool IsItemInEffect(JsonElement item)
        {
            var now = GetNowJst();
            var todayStr = now.ToString("yyyy-MM-dd");
            if (item.TryGetProperty("valid_from", out var vf) && vf.ValueKind == JsonValueKind.String)
            {
                var s = vf.GetString() ?? "";
                if (!string.IsNullOrEmpty(s) && string.CompareOrdinal(todayStr, s) < 0)
                {
                    return false;
                }
            }
            if (item.TryGetProperty("valid_to", out var vt) && vt.ValueKind == JsonValueKind.String)
            {
                var s = vt.GetString() ?? "";
                if (!string.IsNullOrEmpty(s) && string.CompareOrdinal(todayStr, s) > 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Tries the IANA zone id first, then the Windows zone id, and falls back to the machine's
        /// local clock if neither zone is found.
        /// </summary>
        private static DateTime GetNowJst()
        {
            try
            {
                var tz = TimeZoneInfo.FindSystemTimeZoneById("Asia/Tokyo");
                return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
            }
            catch
            {
                try
                {
                    var tz = TimeZoneInfo.FindSystemTimeZoneById("Tokyo Standard Time");
                    return TimeZoneInfo.ConvertTimeFromUtc(DateTime.UtcNow, tz);
                }
                catch
                {
                    return DateTime.Now;
                }
            }
        }

        /// <summary>
        /// Rebuilds the top-level playlist from the items of the slot that is current now. It
        /// writes the playlist only when it differs from what is saved. If no slot is current, the
        /// playlist becomes empty. It returns false only when loading or saving the settings
        /// throws, and true in every other case, including when the required properties are missing
        /// and nothing is touched.
        /// </summary>
        private bool ApplyPlaylistToAppsettings(JsonElement root, int jobId)
        {
            if (!root.TryGetProperty("playlist_items_by_playlist", out var itemsByPl)
                || !root.TryGetProperty("schedule", out var scheduleEl))
            {
                return true;
            }

            var currentPlaylistId = GetCurrentPlaylistId(scheduleEl);
            var newPlaylist = new List<PlaylistItemForPlayer>();

            // Items are keyed by the playlist id as a string property name, so slot 12 is read
            // from the "12" property.
            if (currentPlaylistId.HasValue && itemsByPl.TryGetProperty(currentPlaylistId.Value.ToString(), out var itemsArr))
            {
                foreach (var pi in itemsArr.EnumerateArray())
                {
                    if (!IsItemInEffect(pi)) continue;
                    // A missing type defaults to "image". A missing duration_sec defaults to 0 for
                    // "video" and 5 for every other type.
                    var type = pi.TryGetProperty("type", out var tEl) ? (tEl.GetString() ?? "image") : "image";
                    var file = pi.TryGetProperty("file", out var fEl) ? (fEl.GetString() ?? "") : "";
                    var durationSec = pi.TryGetProperty("duration_sec", out var dEl) ? dEl.GetInt32() : (type == "video" ? 0 : 5);
                    // Items with an empty file are dropped without affecting the rest.
                    if (!string.IsNullOrEmpty(file))
                    {
                        newPlaylist.Add(new PlaylistItemForPlayer { Type = type!, File = file!, DurationSec = durationSec });
                    }
                }
            }

            try
            {
                // 書き込み直前に最新の appsettings を読み直す。
                var latestAppSettingsForPlaylist = AppSettings.Load(_configPath);
                // Skipping an equal playlist keeps the 30-second apply ticks from rewriting the
                // settings file every time.
                if (PlaylistEquals(latestAppSettingsForPlaylist.Playlist ?? new List<PlaylistItemForPlayer>(), newPlaylist))
                {
                    return true;
                }
                latestAppSettingsForPlaylist.Playlist = newPlaylist;
                latestAppSettingsForPlaylist.Save(_configPath);
                if (currentPlaylistId.HasValue)
                {
                    Log($"[DEPLOY_JOB] appsettings.playlist を更新: {newPlaylist.Count} 件 (playlist_id={currentPlaylistId.Value})");
                }
                else
                {
                    Log($"[DEPLOY_JOB] 現在枠なしのため appsettings.playlist を空に更新");
                }
            }
            catch (Exception ex)
            {
                Log("[DEPLOY_JOB] appsettings.playlist 書き込み失敗: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds the page layout for the current slot, with each page's frames, and writes it only
        /// when it differs from what is saved. Missing properties return true without touching
        /// settings, no current slot writes an empty page list, and false means the settings load
        /// or save threw.
        /// </summary>
        private bool ApplyPagesToAppsettings(JsonElement root, int jobId)
        {
            if (!root.TryGetProperty("pages_by_playlist", out var pagesByPl)
                || !root.TryGetProperty("schedule", out var scheduleEl))
            {
                return true;
            }

            var currentPlaylistId = GetCurrentPlaylistId(scheduleEl);
            var newPages = new List<AppSettings.PageForPlayer>();

            if (currentPlaylistId.HasValue && pagesByPl.TryGetProperty(currentPlaylistId.Value.ToString(), out var pagesArr))
            {
                foreach (var pageEl in pagesArr.EnumerateArray())
                {
                    var pageId = pageEl.TryGetProperty("page_id", out var pid) ? (pid.GetString() ?? "") : "";
                    var syncMode = pageEl.TryGetProperty("sync_mode", out var sm) ? (sm.GetString() ?? "simul") : "simul";
                    // Any sync_mode other than exactly "sync" is stored as "simul".
                    if (syncMode != "sync") syncMode = "simul";
                    // A page without page_duration_sec lasts 10 seconds.
                    var pageDurationSec = pageEl.TryGetProperty("page_duration_sec", out var pd) ? pd.GetInt32() : 10;

                    var frames = new List<AppSettings.PageFrameForPlayer>();
                    if (pageEl.TryGetProperty("frames", out var framesEl) && framesEl.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var frameEl in framesEl.EnumerateArray())
                        {
                            // Frames are filtered by their valid dates, but pages are kept
                            // whatever their own fields say.
                            if (!IsItemInEffect(frameEl)) continue;
                            var type = frameEl.TryGetProperty("type", out var ft) ? (ft.GetString() ?? "image") : "image";
                            var file = frameEl.TryGetProperty("file", out var ff) ? (ff.GetString() ?? "") : "";
                            var files = new List<string>();
                            // The files array is read only for "image_slideshow" frames.
                            // Non-string and empty names are skipped, and the single file is used
                            // when nothing else remains.
                            if (string.Equals(type, "image_slideshow", StringComparison.OrdinalIgnoreCase)
                                && frameEl.TryGetProperty("files", out var filesEl) && filesEl.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var fe in filesEl.EnumerateArray())
                                {
                                    var name = fe.ValueKind == JsonValueKind.String ? fe.GetString() : null;
                                    if (!string.IsNullOrEmpty(name)) files.Add(name!);
                                }
                                // フォールバック: files が空なら file を使う
                                if (files.Count == 0 && !string.IsNullOrEmpty(file)) files.Add(file);
                            }
                            var framePlaylistItems = new List<PlaylistItemForPlayer>();
                            // Nested items are read only for "frame_playlist" frames. Non-object
                            // entries and blank files are skipped, and a missing, non-numeric or
                            // non-positive duration becomes 10 seconds.
                            if (string.Equals(type, "frame_playlist", StringComparison.OrdinalIgnoreCase)
                                && frameEl.TryGetProperty("playlist_items", out var plEl) && plEl.ValueKind == JsonValueKind.Array)
                            {
                                foreach (var pl in plEl.EnumerateArray())
                                {
                                    if (pl.ValueKind != JsonValueKind.Object) continue;
                                    var itemType = pl.TryGetProperty("type", out var itEl) ? (itEl.GetString() ?? "image") : "image";
                                    var itemFile = pl.TryGetProperty("file", out var ifEl) ? (ifEl.GetString() ?? "") : "";
                                    if (string.IsNullOrWhiteSpace(itemFile)) continue;
                                    var itemDuration = pl.TryGetProperty("duration_sec", out var durEl) && durEl.ValueKind == JsonValueKind.Number
                                        ? durEl.GetInt32() : 10;
                                    if (itemDuration <= 0) itemDuration = 10;
                                    framePlaylistItems.Add(new PlaylistItemForPlayer
                                    {
                                        Type = itemType,
                                        File = itemFile,
                                        DurationSec = itemDuration
                                    });
                                }
                            }
                            // Missing coordinates default to 0, loop_mode to "stop" and fit to
                            // "uniform". Audio is on only for a literal JSON true. TextContent
                            // stays null unless text_content is a string.
                            frames.Add(new AppSettings.PageFrameForPlayer
                            {
                                FrameId = frameEl.TryGetProperty("frame_id", out var fid) ? (fid.GetString() ?? "") : "",
                                X = frameEl.TryGetProperty("x", out var fx) ? fx.GetInt32() : 0,
                                Y = frameEl.TryGetProperty("y", out var fy) ? fy.GetInt32() : 0,
                                W = frameEl.TryGetProperty("w", out var fw) ? fw.GetInt32() : 0,
                                H = frameEl.TryGetProperty("h", out var fh) ? fh.GetInt32() : 0,
                                Type = type,
                                File = file,
                                Files = files,
                                PlaylistItems = framePlaylistItems,
                                TextContent = frameEl.TryGetProperty("text_content", out var tc) && tc.ValueKind == JsonValueKind.String ? (tc.GetString() ?? "") : null,
                                LoopMode = frameEl.TryGetProperty("loop_mode", out var lm) ? (lm.GetString() ?? "stop") : "stop",
                                Audio = frameEl.TryGetProperty("audio", out var au) && au.ValueKind == JsonValueKind.True,
                                Z = frameEl.TryGetProperty("z", out var zEl) ? zEl.GetInt32() : 0,
                                Fit = frameEl.TryGetProperty("fit", out var fitEl) ? (fitEl.GetString() ?? "uniform") : "uniform"
                            });
                        }
                    }
                    newPages.Add(new AppSettings.PageForPlayer
                    {
                        PageId = pageId,
                        SyncMode = syncMode,
                        PageDurationSec = pageDurationSec,
                        Frames = frames
                    });
                }
            }

            try
            {
                // 書き込み直前に最新の appsettings を読み直す。
                var latestAppSettingsForPages = AppSettings.Load(_configPath);
                // This uses the same equality skip as the playlist, so unchanged pages are never
                // rewritten.
                if (PagesEquals(latestAppSettingsForPages.Pages ?? new List<AppSettings.PageForPlayer>(), newPages))
                {
                    return true;
                }
                latestAppSettingsForPages.Pages = newPages;
                latestAppSettingsForPages.Save(_configPath);
                if (currentPlaylistId.HasValue)
                {
                    Log($"[DEPLOY_JOB] appsettings.pages を更新: {newPages.Count} pages (playlist_id={currentPlaylistId.Value})");
                }
                else
                {
                    Log($"[DEPLOY_JOB] 現在枠なしのため appsettings.pages を空に更新");
                }
            }
            catch (Exception ex)
            {
                Log("[DEPLOY_JOB] appsettings.pages 書き込み失敗: " + ex.Message);
                return false;
            }
            return true;
        }

        /// <summary>
        /// plan_cache.json と現在時刻から現在枠を求め、appsettings に差分があれば更新する。
        /// 差分は schedule.json/plan の changed に依存させず、plan_version と現在枠で判定する
        /// これにより、番組表をダウンロード済みでも予約時刻になるまで切替が起きない。
        /// </summary>
        private void TryApplyFromPlanCache()
        {
            // Skipped while a poll or job is running; the next attempt comes 30 seconds later.
            if (_isProcessing) return;
            if (!File.Exists(_planCacheFile)) return;

            // Stays null when the cache has no schedule, and then nothing is remembered, so every
            // tick re-runs the apply.
            string? key = null;
            try
            {
                var json = File.ReadAllText(_planCacheFile);
                if (string.IsNullOrWhiteSpace(json)) return;
                using var planCacheDoc = JsonDocument.Parse(json);
                var root = planCacheDoc.RootElement;

                // plan_version と現在枠で差分を判定し、プラン有効期限も確認する
                if (root.TryGetProperty("schedule", out var sched))
                {
                    var pv = TryGetString(sched, "plan_version") ?? "";
                    var pid = GetCurrentPlaylistId(sched);
                    // Plan version "7" with slot 12 current gives "7|12", and "7|none" when no
                    // slot is current. Crossing a slot boundary changes the id part, so the next
                    // tick applies the new slot.
                    var k = pv + "|" + (pid.HasValue ? pid.Value.ToString() : "none");
                    // plan_version が無い旧データは差分判定を取らない（毎回反映＝べき等）
                    if (!string.IsNullOrEmpty(pv) && k == _lastAppliedKey) return;
                    key = k;
                    // Not awaited; the method catches its own errors. With no plan_version it runs
                    // on every tick. Its pull requests are limited by the saved pull state, but
                    // resolve calls are not.
                    _ = EvaluatePlanExpiryAndMaybePullAsync(sched);
                }

                // playlist / pages それぞれを反映する。
                var playlistOk = ApplyPlaylistToAppsettings(root, 0);
                var pagesOk = ApplyPagesToAppsettings(root, 0);
                // The key is stored only after both writes succeed, so a failed write is tried
                // again on the next tick.
                if (playlistOk & pagesOk && key != null)
                {
                    _lastAppliedKey = key;
                }
            }
            catch (Exception ex)
            {
                Log("[PLAN_APPLY] 失敗: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns null for a non-object element, a missing property, a non-string value, or a
        /// blank string; the callers treat all of these as "not set".
        /// </summary>
        private static string? TryGetString(JsonElement el, string propName)
        {
            if (el.ValueKind != JsonValueKind.Object) return null;
            if (!el.TryGetProperty(propName, out var v)) return null;
            if (v.ValueKind != JsonValueKind.String) return null;
            var s = v.GetString();
            return string.IsNullOrWhiteSpace(s) ? null : s;
        }

        /// <summary>
        /// Compares the two lists in order, field by field. Null items and fields compare as empty
        /// strings and zero, so a reordered playlist counts as changed.
        /// </summary>
        private static bool PlaylistEquals(List<PlaylistItemForPlayer> a, List<PlaylistItemForPlayer> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var ai = a[i];
                var bi = b[i];
                if ((ai?.Type ?? "") != (bi?.Type ?? "")) return false;
                if ((ai?.File ?? "") != (bi?.File ?? "")) return false;
                if ((ai?.DurationSec ?? 0) != (bi?.DurationSec ?? 0)) return false;
            }
            return true;
        }

        /// <summary>
        /// Compares every page and frame field that ApplyPagesToAppsettings fills, in order. A
        /// field added to the frame model but not compared here would not cause a rewrite when it
        /// is the only thing that changed.
        /// </summary>
        private static bool PagesEquals(List<AppSettings.PageForPlayer> a, List<AppSettings.PageForPlayer> b)
        {
            if (ReferenceEquals(a, b)) return true;
            if (a == null || b == null) return false;
            if (a.Count != b.Count) return false;
            for (int i = 0; i < a.Count; i++)
            {
                var ai = a[i];
                var bi = b[i];
                if ((ai?.PageId ?? "") != (bi?.PageId ?? "")) return false;
                if ((ai?.SyncMode ?? "") != (bi?.SyncMode ?? "")) return false;
                if ((ai?.PageDurationSec ?? 0) != (bi?.PageDurationSec ?? 0)) return false;
                var fa = ai?.Frames ?? new List<AppSettings.PageFrameForPlayer>();
                var fb = bi?.Frames ?? new List<AppSettings.PageFrameForPlayer>();
                if (fa.Count != fb.Count) return false;
                for (int f = 0; f < fa.Count; f++)
                {
                    var g = fa[f];
                    var h = fb[f];
                    if ((g?.FrameId ?? "") != (h?.FrameId ?? "")) return false;
                    if ((g?.X ?? 0) != (h?.X ?? 0)) return false;
                    if ((g?.Y ?? 0) != (h?.Y ?? 0)) return false;
                    if ((g?.W ?? 0) != (h?.W ?? 0)) return false;
                    if ((g?.H ?? 0) != (h?.H ?? 0)) return false;
                    if ((g?.Type ?? "") != (h?.Type ?? "")) return false;
                    if ((g?.File ?? "") != (h?.File ?? "")) return false;
                    var sa = g?.Files ?? new List<string>();
                    var sb = h?.Files ?? new List<string>();
                    if (sa.Count != sb.Count) return false;
                    for (int s = 0; s < sa.Count; s++)
                    {
                        if ((sa[s] ?? "") != (sb[s] ?? "")) return false;
                    }
                    if ((g?.LoopMode ?? "") != (h?.LoopMode ?? "")) return false;
                    if ((g?.Audio ?? false) != (h?.Audio ?? false)) return false;
                    if ((g?.Z ?? 0) != (h?.Z ?? 0)) return false;
                    if ((g?.Fit ?? "") != (h?.Fit ?? "")) return false;
                    if ((g?.TextContent ?? "") != (h?.TextContent ?? "")) return false;
                    var pa = g?.PlaylistItems ?? new List<PlaylistItemForPlayer>();
                    var pb = h?.PlaylistItems ?? new List<PlaylistItemForPlayer>();
                    if (pa.Count != pb.Count) return false;
                    for (int p = 0; p < pa.Count; p++)
                    {
                        if ((pa[p]?.Type ?? "") != (pb[p]?.Type ?? "")) return false;
                        if ((pa[p]?.File ?? "") != (pb[p]?.File ?? "")) return false;
                        if ((pa[p]?.DurationSec ?? 0) != (pb[p]?.DurationSec ?? 0)) return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// A missing, unreadable or malformed file yields an empty state, so the day's pull request
        /// can be sent again.
        /// </summary>
        private static PlanPullState LoadPlanPullState(string path)
        {
            try
            {
                if (!File.Exists(path)) return new PlanPullState();
                var text = File.ReadAllText(path);
                var st = JsonSerializer.Deserialize<PlanPullState>(text);
                return st ?? new PlanPullState();
            }
            catch
            {
                return new PlanPullState();
            }
        }

        /// <summary>
        /// Write errors are swallowed; if saving fails, the same pull request can go out again on
        /// the next evaluation that same day.
        /// </summary>
        private void SavePlanPullState(PlanPullState state)
        {
            try
            {
                var json = JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true });
                File.WriteAllText(_planPullStateFile, json);
            }
            catch { }
        }

        /// <summary>
        /// plan_to の残日数が 3 日以内なら pull_request を投げ、4 日以上は resolve を投げる。
        /// 同じ日に重複送信しないよう、直前と同一の日付・プランならスキップする。
        /// </summary>
        private async Task EvaluatePlanExpiryAndMaybePullAsync(JsonElement scheduleEl)
        {
            // Sends a pull request when plan_to is at most 3 days away, and a resolve for the
            // "plan_expiring_3d" alert otherwise. Schedules without a parsable plan_to send
            // nothing.
            try
            {
                var planToStr = TryGetString(scheduleEl, "plan_to");
                if (string.IsNullOrWhiteSpace(planToStr)) return;
                // plan_to is parsed with the current culture; a value that does not parse stops
                // the check quietly.
                if (!DateTime.TryParse(planToStr, out var planTo)) return;

                // 端末ローカル日付とプラン終了日の差
                var today = DateTime.Today;
                // Uses the device's local date, not Japan time. A plan ending 3 days after today
                // gives 3 and sends a pull request, 4 sends a resolve, and a plan already past
                // gives a negative value that also pulls.
                var remainDays = (planTo.Date - today).Days;
                if (remainDays <= 3)
                {
                    var st = LoadPlanPullState(_planPullStateFile);
                    var ymd = today.ToString("yyyy-MM-dd");
                    // Both the day and the exact plan_to string must match to skip, so a new
                    // plan_to received on the same day sends again.
                    if (st.LastPullYmd == ymd && st.LastPlanTo == planToStr)
                    {
                        return; // 同じ日・同じプランは再トリガしない
                    }
                    // The state is saved whatever HTTP result the request returns, since
                    // RequestPlanPullAsync logs its failures rather than throwing.
                    await RequestPlanPullAsync(planToStr!, remainDays);
                    st.LastPullYmd = ymd;
                    st.LastPlanTo = planToStr!;
                    SavePlanPullState(st);
                }
                else
                {
                    // 有効期限に余裕があるときは pull 要求を解消しておく
                    await ResolveAlertAsync("plan_expiring_3d");
                }
            }
            catch (Exception ex)
            {
                Log("[PLAN_PULL] Evaluate 失敗: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts the plan end and remaining days as JSON. The reply is only logged, and a missing
        /// device id or token sends nothing.
        /// </summary>
        private async Task RequestPlanPullAsync(string planTo, int remainDays)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_settings.DeviceId) || string.IsNullOrWhiteSpace(_settings.AuthToken)) return;
                var apiBaseUrl = (_settings.ApiBaseUrl ?? "https://device-portal.example").Trim().TrimEnd('/');
                var url = $"{apiBaseUrl}/prisanex/device_api/plan_pull_request.php";
                var payload = new { device_id = _settings.DeviceId, auth_token = _settings.AuthToken, plan_to = planTo, remain_days = remainDays };
                var json = JsonSerializer.Serialize(payload);
                using var client = new HttpClient();
                var res = await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                var body = await res.Content.ReadAsStringAsync();
                Log($"[PLAN_PULL] request remain_days={remainDays} plan_to={planTo} http={(int)res.StatusCode} body={body}");
            }
            catch (Exception ex)
            {
                Log("[PLAN_PULL] request 失敗: " + ex.Message);
            }
        }

        /// <summary>
        /// Posts a request to clear the given alert type. Any failure, including network errors, is
        /// silently dropped.
        /// </summary>
        private async Task ResolveAlertAsync(string type)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(type)) return;
                if (string.IsNullOrWhiteSpace(_settings.DeviceId) || string.IsNullOrWhiteSpace(_settings.AuthToken)) return;
                var apiBaseUrl = (_settings.ApiBaseUrl ?? "https://device-portal.example").Trim().TrimEnd('/');
                var url = $"{apiBaseUrl}/prisanex/device_api/screen_alerts_resolve.php";
                var payload = new { device_id = _settings.DeviceId, auth_token = _settings.AuthToken, type = type };
                var json = JsonSerializer.Serialize(payload);
                using var client = new HttpClient();
                var res = await client.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
                var body = await res.Content.ReadAsStringAsync();
                Log($"[PLAN_PULL] resolve type={type} http={(int)res.StatusCode} body={body}");
            }
            catch { }
        }

        /// <summary>
        /// 現在時刻の枠に対応する playlist_id を決定する
        /// items を順に見て、最初に該当した枠を採用する（日付指定枠は対象日のみ、週枠は期間内のみ）
        /// 該当枠が無い場合は null
        /// </summary>
        private static int? GetCurrentPlaylistId(JsonElement scheduleEl)
        {
            // A schedule without items has no current slot, which the callers turn into an empty
            // playlist and page list.
            if (!scheduleEl.TryGetProperty("items", out var itemsEl))
            {
                return null;
            }

            // Slot matching uses the device's local time, while item validity uses Japan time.
            var now = DateTime.Now;
            var today = now.ToString("yyyy-MM-dd");
            var nowTime = new TimeSpan(now.Hour, now.Minute, now.Second);
            // Maps .NET's Sunday=0 to Monday=0 … Sunday=6, so bit i of weekdays_mask stands for
            // that day. A mask of 31 sets bits 0–4, Monday to Friday, so on Saturday (index 5) the
            // item is skipped. The default 0x7F allows all seven days.
            var weekdayIndex = (int)now.DayOfWeek == 0 ? 6 : (int)now.DayOfWeek - 1; // 月=0, 日=6

            // The schedule-wide start and end dates apply only to weekly items without a
            // target_date.
            var startDate = scheduleEl.TryGetProperty("start_date", out var sd) ? (sd.GetString() ?? "") : "";
            var endDate = scheduleEl.TryGetProperty("end_date", out var ed) ? (ed.GetString() ?? "") : "";

            foreach (var item in itemsEl.EnumerateArray())
            {
                var weekdaysMask = item.TryGetProperty("weekdays_mask", out var wm) ? wm.GetInt32() : 0x7F;
                if ((weekdaysMask & (1 << weekdayIndex)) == 0)
                {
                    continue;
                }
                var targetDate = item.TryGetProperty("target_date", out var td) && td.ValueKind == JsonValueKind.String ? (td.GetString() ?? "") : "";
                // A dated item matches only when target_date equals today's "yyyy-MM-dd" string
                // exactly.
                if (!string.IsNullOrEmpty(targetDate))
                {
                    // 日付指定枠は対象日のみ（当日中の時間帯は start_time / end_time で判定）
                    if (!string.Equals(today, targetDate, StringComparison.Ordinal))
                    {
                        continue;
                    }
                }
                else if ((!string.IsNullOrEmpty(startDate) && string.CompareOrdinal(today, startDate) < 0)
                         || (!string.IsNullOrEmpty(endDate) && string.CompareOrdinal(today, endDate) > 0))
                {
                    // 週枠は期間内のみ判定
                    continue;
                }

                var startTimeStr = item.TryGetProperty("start_time", out var st) ? (st.GetString() ?? "") : "";
                var endTimeStr = item.TryGetProperty("end_time", out var et) ? (et.GetString() ?? "") : "";
                // The window is half-open, from start up to but not including end. A slot whose
                // end is not after its start never matches; 22:00 to 02:00 matches no time. Items
                // with unparsable times are skipped.
                if (TimeSpan.TryParse(startTimeStr, out var startTime)
                    && TimeSpan.TryParse(endTimeStr, out var endTime)
                    && nowTime >= startTime && nowTime < endTime)
                {
                    // The first matching item wins even when its playlist_id is missing or not
                    // positive. That yields null, and later items are not checked.
                    var playlistId = item.TryGetProperty("playlist_id", out var pl) ? pl.GetInt32() : 0;
                    return playlistId > 0 ? playlistId : null;
                }
            }

            return null;
        }

        /// <summary>
        /// 進捗通知送信。サーバが "superseded":true（=このジョブより新しいジョブが
        /// 存在）を返した場合は true。その場合は処理を打ち切り、番組表を切り替えない。
        /// </summary>
        private async Task<bool> NotifyProgressAsync(int jobId, string status, int? progressPercent, string message)
        {
            // Any failure, whether a non-2xx reply, a network error or an unparsable body, returns
            // false, so reporting problems never stop a job.
            try
            {
                var apiBaseUrl = (_settings.ApiBaseUrl ?? "https://device-portal.example").Trim().TrimEnd('/');

                var url = $"{apiBaseUrl}/prisanex/device_api/deploy_progress_notify.php";
                var payload = new
                {
                    job_id = jobId,
                    device_id = _settings.DeviceId,
                    auth_token = _settings.AuthToken,
                    status = status,
                    progress_percent = progressPercent,
                    message = message
                };
                var json = JsonSerializer.Serialize(payload);

                using var client = new HttpClient();
                var content = new StringContent(json, Encoding.UTF8, "application/json");
                var response = await client.PostAsync(url, content);
                var body = await response.Content.ReadAsStringAsync();

                if (!response.IsSuccessStatusCode)
                {
                    Log($"[DEPLOY_NOTIFY] 進捗通知失敗 HTTP {(int)response.StatusCode}: {body}");
                    return false;
                }

                Log($"[DEPLOY_NOTIFY] ジョブ {jobId} 進捗通知: {status} {progressPercent}% {message}");
                // A success body that is not JSON, or has no "superseded" true, means the job
                // continues.
                try
                {
                    using var doc = JsonDocument.Parse(body);
                    if (doc.RootElement.TryGetProperty("superseded", out var sp)
                        && sp.ValueKind == JsonValueKind.True)
                    {
                        return true;
                    }
                }
                catch { }
            }
            catch (Exception ex)
            {
                Log("[DEPLOY_NOTIFY] 進捗通知エラー: " + ex.Message);
            }

            return false;
        }

        /// <summary>
        /// 失敗したジョブを、待機しつつリトライ予定として記録する。
        /// 失敗するたびに 1→2→5→10→30 分後に再試行し、それまでは古い番組表のまま再生する。
        /// 再試行はジョブポーリング時に行う。
        /// </summary>
        private void ScheduleRetry(int jobId)
        {
            // A failure of a different job resets the count, so that job starts again at the
            // 1-minute wait.
            if (_retryJobId != jobId)
            {
                _retryJobId = jobId;
                _retryCount = 0;
            }
            _retryCount++;
            // Failures 1 to 4 wait 1, 2, 5 and 10 minutes; the fifth and every later failure wait
            // 30 minutes.
            var minutes = new[] { 1, 2, 5, 10, 30 };
            var idx = Math.Min(_retryCount - 1, minutes.Length - 1);
            var wait = minutes[idx];
            _retryAtUtc = DateTime.UtcNow.AddMinutes(wait);
            Log($"[DEPLOY_JOB] ジョブ {jobId} を {wait} 分後に再試行（{_retryCount}回目の失敗）");
        }

        /// <summary>
        /// Called when a job completes or is superseded, and when a new job list arrives.
        /// </summary>
        private void ClearRetry()
        {
            _retryJobId = 0;
            _retryCount = 0;
            _retryAtUtc = DateTime.MinValue;
        }

        /// <summary>
        /// メディアDL を数回リトライする。ファイル名は .part に落として成功したら正式名に置き換えるので、
        /// 途中失敗しても再生中のファイルは壊れない。再試行の間隔はネットワークが戻るまで少し長めに取る。
        /// </summary>
        private async Task DownloadWithRetryAsync(string url, string localPath, long expectedSize)
        {
            // Holds the last attempt's exception so the caller sees why the final attempt failed.
            Exception? last = null;
            // Three attempts: at once, then after 5 seconds, then after another 20, adding about
            // 25 seconds of waiting on top of the attempts themselves.
            var waitsSec = new[] { 0, 5, 20 };
            foreach (var waitSec in waitsSec)
            {
                if (waitSec > 0) await Task.Delay(TimeSpan.FromSeconds(waitSec));
                try
                {
                    await DownloadOnceAsync(url, localPath, expectedSize);
                    return;
                }
                catch (Exception ex)
                {
                    last = ex;
                    Log("[DEPLOY_JOB] DL試行失敗: " + Path.GetFileName(localPath) + " - " + ex.Message);
                }
            }
            throw last ?? new IOException("download failed");
        }

        /// <summary>
        /// Fetches the file into "&lt;name&gt;.part", checks its length against Content-Length and
        /// the registered size, and only then moves it over the real file. Any failure leaves the
        /// existing file untouched.
        /// </summary>
        private async Task DownloadOnceAsync(string url, string localPath, long expectedSize)
        {
            var fileName = Path.GetFileName(localPath);
            var partPath = localPath + ".part";

            // 先にディスクの空き容量を確認する（足りない時は時間をかけて失敗させず、古い内容を再生し続ける）
            if (expectedSize > 0)
            {
                // Checking space is skipped when the expected size is unknown (0).
                try
                {
                    var root = Path.GetPathRoot(Path.GetFullPath(localPath));
                    if (!string.IsNullOrEmpty(root))
                    {
                        var free = new DriveInfo(root).AvailableFreeSpace;
                        // Needs the file size plus 200 MiB of headroom, so a 500 MiB file needs
                        // 700 MiB free.
                        if (free < expectedSize + 200L * 1024 * 1024)
                        {
                            // Only this IOException is rethrown; any other error while checking
                            // space lets the download go ahead.
                            throw new IOException($"ディスクの空き容量不足（空き {free / 1048576}MB / 必要 {expectedSize / 1048576}MB）");
                        }
                    }
                }
                catch (IOException) { throw; }
                catch { /* 確認できない場合は続行 */ }
            }

            Log("[DEPLOY_JOB] メディアDL開始: " + fileName);
            // The byte count actually written, used for the size checks and the completion log.
            long written = 0;
            try
            {
                // ResponseHeadersRead streams the body to disk instead of buffering the whole file
                // in memory first.
                using (var response = await MediaHttp.GetAsync(url, HttpCompletionOption.ResponseHeadersRead))
                {
                    // A non-2xx status throws here, and that counts as one failed attempt in
                    // DownloadWithRetryAsync.
                    response.EnsureSuccessStatusCode();
                    var contentLength = response.Content.Headers.ContentLength;

                    using (var src = await response.Content.ReadAsStreamAsync())
                    using (var dst = new FileStream(partPath, FileMode.Create, FileAccess.Write, FileShare.None, bufferSize: 1024 * 1024, useAsync: true))
                    {
                        // Copies with a 1 MiB buffer, which matches the file stream's buffer size.
                        await src.CopyToAsync(dst, 1024 * 1024);
                        await dst.FlushAsync();
                        written = dst.Length;
                    }

                    // データ損失防止: サーバが提示したサイズと一致しない（途中で切れた）場合は不完全ファイルとして失敗扱い
                    if (contentLength.HasValue && written != contentLength.Value)
                    {
                        // A Content-Length of 1000 with 600 bytes written means the transfer was
                        // cut short, and the .part file is discarded.
                        throw new IOException($"受信サイズが不一致（{written} / Content-Length {contentLength.Value}）");
                    }
                    if (expectedSize > 0 && written != expectedSize)
                    {
                        // This also catches a complete transfer whose size differs from the
                        // server's record of the file.
                        throw new IOException($"受信サイズが不一致（{written} / 登録サイズ {expectedSize}）");
                    }
                }

                // Reached only after both size checks pass, so the real file is replaced only by a
                // fully received copy.
                AtomicFile.MoveWithRetry(partPath, localPath);

                Log($"[DEPLOY_JOB] メディアDL完了: {fileName} ({written} bytes)");
            }
            finally
            {
                // Removes a leftover .part after any failure; after a successful move, no .part
                // remains to delete.
                try { if (File.Exists(partPath)) File.Delete(partPath); } catch { }
            }
        }

        /// <summary>
        /// Appends to "launcher.log" in the process's current directory, not the config directory.
        /// Write errors are ignored so logging never interrupts a job.
        /// </summary>
        private void Log(string message)
        {
            try
            {
                File.AppendAllText("launcher.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {message}\n");
            }
            catch { }
        }

        /// <summary>
        /// Stops and disposes both timers. A callback that is already running is not waited for and
        /// carries on to its end.
        /// </summary>
        public void Stop()
        {
            _pollTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            _pollTimer?.Dispose();
            _scheduleApplyTimer.Dispose();
        }
    }
}
