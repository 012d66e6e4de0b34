/*
 * Collects the tails of a fixed list of log files and up to five crash dump JSON files, masks
 * secret values in each, and posts them to the server as gzip-compressed Base64 inside a JSON
 * body. UploadAsync drives the whole path: it reads the dumps and log tails, runs each through
 * Redact, wraps them with host details, compresses, posts, and on a success status moves the
 * attached dumps into crash/sent and trims that folder to 20 files. A single-permit semaphore
 * makes uploads run one after another, so two calls never pick up or move the same dumps at once.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// 端末ログ収集 + アップロード（Launcher ランナー内蔵）。
    ///
    /// ログとクラッシュダンプを収集し、秘密情報をマスクして gzip + Base64 にまとめ、
    /// device_log_upload.php へ送信する。
    /// </summary>
    public sealed class DeviceLogReporter
    {
        // HttpClient は静的単一。
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };

        /// <summary>
        /// Each log contributes at most this many bytes from its end, so the five logs add at most
        /// 1.25 MB before compression.
        /// </summary>
        private const int TailBytes = 256 * 1024; // 1 ファイルあたり末尾 256KB
        private readonly AppSettings _settings;
        private readonly string _installRoot;
        /// <summary>
        /// Single-permit gate held for the whole of UploadAsync.
        /// </summary>
        private readonly SemaphoreSlim _gate = new SemaphoreSlim(1, 1);

        // 値付きトークン・パスワード・PIN の単純マスク（デバイス IP 等は触らない）
        private static readonly Regex SecretPattern = new Regex(
            @"(?<key>auth_token|company_auth_key|authToken|AuthToken|password|passwd|pin|pin_code|token)(?<sep>[""']?\s*[:=]\s*[""']?)(?<val>[^""'&\s,}\]]+)",
            RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// Names are joined to the install root; a file that is missing or can't be opened is
        /// skipped because ReadTail returns null.
        /// </summary>
        private static readonly string[] LogFiles = { "player_wpf.log", "launcher.log", "error_launcher.log", "launcher_send_log.txt", "deploy_job.log" };

        public DeviceLogReporter(AppSettings settings, string installRoot)
        {
            _settings = settings;
            _installRoot = installRoot;
        }

        public string CrashDir => Path.Combine(_installRoot, "crash");

        /// <summary>未送信のクラッシュダンプがあるか（次回ログ送信で自動添付する）。</summary>
        public bool HasUnsentCrash()
        {
            try
            {
                // Any IO error here is reported as no unsent crash rather than thrown.
                return Directory.Exists(CrashDir) && Directory.GetFiles(CrashDir, "crash_*.json").Length > 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// ログを収集して送信。成功時は添付できたクラッシュダンプを sent/ へ移す（対象は新しい順に最大 5 件）。
        /// </summary>
        public async Task<bool> UploadAsync(string kind, string summary, int? exitCode = null, long? commandId = null)
        {
            // Without a device id and token nothing is collected, and false is returned before the
            // gate is taken.
            if (string.IsNullOrWhiteSpace(_settings.DeviceId) || string.IsNullOrWhiteSpace(_settings.AuthToken)) return false;
            // Taken before the try so the finally only releases a permit that was actually
            // acquired.
            await _gate.WaitAsync();
            try
            {
                // Sorting by full path and taking the last five keeps the five greatest names;
                // e.g. with seven dumps, the two that sort first stay in crash/ for a later call.
                var crashFiles = Directory.Exists(CrashDir)
                    ? Directory.GetFiles(CrashDir, "crash_*.json").OrderBy(f => f).TakeLast(5).ToArray()
                    : Array.Empty<string>();

                var files = new Dictionary<string, string>();
                foreach (var p in crashFiles)
                {
                    // A dump that fails to read is left out of files, which also keeps it from
                    // being moved to sent/ below.
                    try { files["crash/" + Path.GetFileName(p)] = Redact(File.ReadAllText(p)); } catch { }
                }
                foreach (var name in LogFiles)
                {
                    var content = ReadTail(Path.Combine(_installRoot, name));
                    // Log entries are keyed by bare file name and dumps by crash/ plus name, so
                    // both share one map without clashing.
                    if (content != null) files[name] = Redact(content);
                }

                // This inner object, with the UTC time in round-trip format and host details, is
                // what gets compressed.
                byte[] raw = JsonSerializer.SerializeToUtf8Bytes(new
                {
                    app_time = DateTime.UtcNow.ToString("o"),
                    hostname = Environment.MachineName,
                    windows_version = Environment.OSVersion.VersionString,
                    files
                });

                string gzB64;
                using (var ms = new MemoryStream())
                {
                    // leaveOpen true lets the GZipStream be disposed first, which flushes its last
                    // block, while ms stays usable for ToArray.
                    using (var gz = new GZipStream(ms, CompressionLevel.Optimal, true)) gz.Write(raw);
                    gzB64 = Convert.ToBase64String(ms.ToArray());
                }

                // A null base URL falls back to a default; trailing slashes are trimmed so the
                // joined path has a single slash.
                string baseUrl = (_settings.ApiBaseUrl ?? "https://cms-server.example").Trim().TrimEnd('/');
                // The summary is cut to its first 500 characters, e.g. a 620-character summary
                // sends characters 0 to 499.
                string json = JsonSerializer.Serialize(new
                {
                    device_id = _settings.DeviceId,
                    company_auth_key = _settings.AuthToken,
                    kind,
                    summary = summary.Length > 500 ? summary.Substring(0, 500) : summary,
                    exit_code = exitCode,
                    player_version = PlayerVersion(),
                    command_id = commandId,
                    logs_b64 = gzB64
                });

                using var res = await Http.PostAsync(
                    baseUrl + "/prisanex/device_api/device_log_upload.php",
                    new StringContent(json, Encoding.UTF8, "application/json"));
                // The body is only used in the failure message, where it is cut to 200 characters.
                string body = await res.Content.ReadAsStringAsync();
                if (!res.IsSuccessStatusCode)
                {
                    Log("WARN", $"ログ送信失敗 kind={kind} HTTP {(int)res.StatusCode}: {(body.Length > 200 ? body.Substring(0, 200) : body)}");
                    return false;
                }

                // 送信済みクラッシュダンプを sent/ へ移動
                if (crashFiles.Length > 0)
                {
                    string sentDir = Path.Combine(CrashDir, "sent");
                    Directory.CreateDirectory(sentDir);
                    // Only dumps whose content made it into files were uploaded, so only those
                    // move; overwrite true replaces a same-named file already in sent/.
                    foreach (var p in crashFiles.Where(p => files.ContainsKey("crash/" + Path.GetFileName(p))))
                    {
                        try { File.Move(p, Path.Combine(sentDir, Path.GetFileName(p)), true); } catch { }
                    }
                    // Keeps the 20 greatest names in sent/ and deletes the rest.
                    CleanupOld(sentDir, 20);
                }

                // bytes is the length of the Base64 string, not of the raw payload.
                Log("INFO", $"ログを送信 kind={kind} files={files.Count} bytes={gzB64.Length}");
                return true;
            }
            catch (Exception ex)
            {
                Log("WARN", "ログ送信エラー kind=" + kind + ": " + ex.Message);
                return false;
            }
            finally
            {
                _gate.Release();
            }
        }

        /// <summary>
        /// 他プロセスがロック中でも読めるようにする。
        /// 上限 TailBytes。超える場合は先頭を捨てて末尾だけ載せる。
        /// </summary>
        private static string? ReadTail(string path)
        {
            try
            {
                if (!File.Exists(path)) return null;
                // ReadWrite and Delete sharing let the file open while another process is still
                // writing to it.
                using var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete);
                long len = fs.Length;
                // e.g. a 307,200-byte file gives start 307,200 − 262,144 = 45,056; a file of 256
                // KB or less starts at 0 and is read whole.
                long start = Math.Max(0, len - TailBytes);
                fs.Seek(start, SeekOrigin.Begin);
                using var sr = new StreamReader(fs, Encoding.UTF8);
                string text = sr.ReadToEnd();
                if (start > 0)
                {
                    // The seek can land mid-line or inside a UTF-8 character, so everything up to
                    // the first newline is dropped before the marker with the skipped byte count
                    // is added.
                    int nl = text.IndexOf('\n');
                    if (nl >= 0) text = text.Substring(nl + 1);
                    text = $"…（先頭 {start} バイトを省略）\n" + text;
                }
                return text;
            }
            catch { return null; }
        }

        /// <summary>
        /// Keeps key and separator and replaces only the value with ***, e.g. password=abc123
        /// becomes password=***; the value ends at a quote, ampersand, whitespace, comma, } or ].
        /// </summary>
        public static string Redact(string text) =>
            SecretPattern.Replace(text, m => m.Groups["key"].Value + m.Groups["sep"].Value + "***");

        private string PlayerVersion()
        {
            try
            {
                string exe = Path.Combine(_installRoot, "Signage_Player_PrisaNex.exe");
                // Empty string when the player executable is missing, unreadable or has no file
                // version.
                return File.Exists(exe) ? (FileVersionInfo.GetVersionInfo(exe).FileVersion ?? "") : "";
            }
            catch { return ""; }
        }

        private static void CleanupOld(string dir, int keep)
        {
            try
            {
                // Names sort descending and the first keep survive, e.g. 23 files with keep 20
                // deletes the 3 that sort lowest.
                foreach (var f in Directory.GetFiles(dir).OrderByDescending(f => f).Skip(keep)) File.Delete(f);
            }
            catch { }
        }

        private static void Log(string level, string message)
        {
            // The relative path resolves against the current directory, which the service worker
            // sets to the install root.
            try { File.AppendAllText("launcher.log", $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}][DEVICE_LOG] {message}\n"); } catch { }
        }
    }
}
