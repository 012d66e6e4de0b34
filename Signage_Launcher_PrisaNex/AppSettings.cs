/*
 * Defines the JSON settings model for the launcher, together with how it is loaded and saved. Load
 * reads the file; on a JSON, I/O or empty-content failure it falls back to the .bak copy that
 * AtomicFile's replace keeps beside it, and rewrites the main file from that copy when the backup
 * reads. ReadFile retries locked reads, rejects empty or null content and then moves ApiBaseUrl
 * off the legacy host. Save writes indented JSON through AtomicFile, which keeps the previous
 * version as .bak, so Save feeds Load's recovery path. PlaylistConverterLauncher lets playlist
 * arrays containing stray strings, nested arrays or a non-array value still load.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

namespace Signage_Launcher_PrisaNex
{
    /// <summary>
    /// プレイリスト配列を読むための独自コンバーター。
    /// オブジェクト以外の要素は読み飛ばす。null や配列以外は空リストとして扱う。
    /// </summary>
    public class PlaylistConverterLauncher : JsonConverter<List<PlaylistItemForPlayer>>
    {
        /// <summary>
        /// Called with the reader on the property's value token. It must leave the reader on the
        /// last token it consumed, which is why non-array values are skipped rather than left in
        /// place.
        /// </summary>
        public override List<PlaylistItemForPlayer> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            if (reader.TokenType == JsonTokenType.Null)
            {
                return new List<PlaylistItemForPlayer>();
            }
            if (reader.TokenType != JsonTokenType.StartArray)
            {
                // Skip moves past any nested content of the value, so the serializer carries on
                // with the next property.
                reader.Skip();
                return new List<PlaylistItemForPlayer>();
            }
            var list = new List<PlaylistItemForPlayer>();
            // Walks the array's elements. For example, ["a", [1], {"file":"x.jpg"}] yields one
            // item with file x.jpg.
            while (reader.Read())
            {
                if (reader.TokenType == JsonTokenType.EndArray)
                {
                    break;
                }
                // Numbers, booleans and null elements match none of these branches either, so they
                // are dropped as well.
                if (reader.TokenType == JsonTokenType.String)
                {
                    // 文字列要素は読み飛ばす
                    continue;
                }
                if (reader.TokenType == JsonTokenType.StartArray)
                {
                    // 入れ子の配列も読み飛ばす
                    reader.Skip();
                    continue;
                }
                if (reader.TokenType == JsonTokenType.StartObject)
                {
                    // Deserialize consumes the object through its EndObject, so the loop's next
                    // Read lands on the following element.
                    var item = JsonSerializer.Deserialize<PlaylistItemForPlayer>(ref reader, options);
                    if (item != null)
                    {
                        list.Add(item);
                    }
                }
            }
            return list;
        }

        public override void Write(Utf8JsonWriter writer, List<PlaylistItemForPlayer> value, JsonSerializerOptions options)
        {
            // A null list is written as [], so the property is always serialized as an array.
            JsonSerializer.Serialize(writer, value ?? new List<PlaylistItemForPlayer>(), options);
        }
    }

    /// <summary>
    /// One playlist entry. JSON fields that are missing keep these defaults: an object holding only
    /// file gives type image and a duration of 0.
    /// </summary>
    public class PlaylistItemForPlayer
    {
        [JsonPropertyName("type")]
        public string Type { get; set; } = "image";

        [JsonPropertyName("file")]
        public string File { get; set; } = "";

        [JsonPropertyName("duration_sec")]
        public int DurationSec { get; set; }
    }

    public class AppSettings
    {
        /// <summary>
        /// 開発用ホスト。この設定を持つ端末は本番ベース URL へ自動で移行する。
        /// </summary>
        private const string LegacyApiHost = "legacy-cms.example";
        /// <summary>CMS API が提供される本番ベース URL（リリース用）。</summary>
        public const string DefaultApiBaseUrl = "https://cms.example";

        // --------------------------------------------------------
        // 画面位置
        // --------------------------------------------------------
        [JsonPropertyName("screen_x")]
        public int ScreenX { get; set; }

        [JsonPropertyName("screen_y")]
        public int ScreenY { get; set; }

        /// <summary>
        /// Defaults to the production URL. ReadFile replaces empty values and legacy-host values
        /// after each read.
        /// </summary>
        [JsonPropertyName("ApiBaseUrl")]
        public string ApiBaseUrl { get; set; } = DefaultApiBaseUrl;

        [JsonPropertyName("ApprovePath")]
        public string ApprovePath { get; set; } = "/prisanex/device_api/approve.php";

        [JsonPropertyName("device_id")]
        public string DeviceId { get; set; } = string.Empty;

        [JsonPropertyName("company_auth_key")]
        public string CompanyAuthKey { get; set; } = string.Empty;

        [JsonPropertyName("auth_token")]
        public string AuthToken { get; set; } = string.Empty;

        /// <summary>
        /// This default applies when the key is absent or when no settings file exists yet.
        /// </summary>
        [JsonPropertyName("status")]
        public string Status { get; set; } = "未申請";

        [JsonPropertyName("screen_width")]
        public int ScreenWidth { get; set; } = 1920;

        [JsonPropertyName("screen_height")]
        public int ScreenHeight { get; set; } = 1080;

        /// <summary>
        /// Reads through the tolerant converter, so malformed entries do not fail the whole
        /// settings load.
        /// </summary>
        [JsonPropertyName("playlist")]
        [JsonConverter(typeof(PlaylistConverterLauncher))]
        public List<PlaylistItemForPlayer> Playlist { get; set; } = new List<PlaylistItemForPlayer>();

        [JsonPropertyName("pages")]
        public List<PageForPlayer> Pages { get; set; } = new List<PageForPlayer>();

        [JsonPropertyName("last_heartbeat")]
        public string LastHeartbeat { get; set; } = string.Empty;

        [JsonPropertyName("last_command")]
        public string LastCommand { get; set; } = string.Empty;

        [JsonPropertyName("black_screen_monitor_enabled")]
        public bool BlackScreenMonitorEnabled { get; set; } = true;

        [JsonPropertyName("black_screen_threshold_sec")]
        public int BlackScreenThresholdSec { get; set; } = 180;

        /// <summary>
        /// A missing file yields defaults, with no migration step. Exceptions other than the three
        /// filtered types propagate without the backup being tried.
        /// </summary>
        public static AppSettings Load(string path)
        {
            if (!File.Exists(path))
            {
                return new AppSettings();
            }
            try
            {
                return ReadFile(path);
            }
            catch (Exception ex) when (ex is JsonException || ex is IOException || ex is InvalidDataException)
            {
                // The .bak file is the copy that File.Replace in AtomicFile keeps when Save
                // overwrites an existing file.
                var bakPath = path + ".bak";
                if (File.Exists(bakPath))
                {
                    try
                    {
                        var restored = ReadFile(bakPath);
                        ErrorLogger.Log($"[APPSETTINGS] {path} が読めないため .bak から復元: {ex.Message}", "GENERAL", "INFO");
                        // 復元できたら本体も直しておく
                        try { restored.Save(path); } catch { }
                        return restored;
                    }
                    catch
                    {
                        // .bak も駄目なら呼び元へ
                    }
                }
                // Rethrows the original exception, not the backup's, and keeps its stack trace.
                throw;
            }
        }

        /// <summary>UTF-8(BOM 有無どちらでも)でロードする。空なら例外。</summary>
        private static AppSettings ReadFile(string path)
        {
            // 書き込み中に読む競合対策。IOException は 5 回までリトライ
            var json = "";
            // Up to six attempts, i = 0 to 5. The filter lets the first five IOExceptions sleep
            // 100, 200, 300, 400 and 500 ms, 1.5 s in total; a sixth failure escapes to Load.
            for (int i = 0; ; i++)
            {
                try
                {
                    json = File.ReadAllText(path);
                    break;
                }
                catch (IOException) when (i < 5) { Thread.Sleep(100 * (i + 1)); }
            }
            // Empty or whitespace-only content, as left by a truncated file, becomes an
            // InvalidDataException, so Load tries the backup.
            if (string.IsNullOrWhiteSpace(json))
            {
                throw new InvalidDataException("appsettings が空");
            }
            // Uses default options, so JSON property names must match the JsonPropertyName values
            // exactly. A document consisting of the literal null returns null.
            var loaded = JsonSerializer.Deserialize<AppSettings>(json); // 設定ファイル解読
            if (loaded == null)
            {
                throw new InvalidDataException("appsettings が null");
            }
            // Runs on every successful read, the backup included. The change stays in memory until
            // the next Save writes it out.
            loaded.MigrateLegacyApiBaseUrl();
            return loaded;
        }

        /// <summary>
        /// 開発用ホストの URL を端末の設定から消し、本番にそろえる。
        /// 本番 URL や他ホストは触らない。
        /// </summary>
        private void MigrateLegacyApiBaseUrl()
        {
            // An empty or whitespace-only value is reset; for example, "  " becomes
            // DefaultApiBaseUrl.
            if (string.IsNullOrWhiteSpace(ApiBaseUrl))
            {
                ApiBaseUrl = DefaultApiBaseUrl;
                return;
            }
            // Values that do not parse as an absolute URI are left as they are.
            if (!Uri.TryCreate(ApiBaseUrl.Trim(), UriKind.Absolute, out var parsed))
            {
                return;
            }
            // The host comparison is case-insensitive and matches both the bare and the
            // www-prefixed legacy host. Any path or port in the old URL is replaced along with the
            // host by the default value.
            var host = parsed.Host.ToLowerInvariant();
            if (host == LegacyApiHost || host == "www.legacy-cms.example")
            {
                ErrorLogger.Log($"[APPSETTINGS] ApiBaseUrl を移行: {ApiBaseUrl} -> {DefaultApiBaseUrl}", "GENERAL", "INFO");
                ApiBaseUrl = DefaultApiBaseUrl;
            }
        }

        public void Save(string path)
        {
            // A new options object is created on each call. WriteIndented keeps the file readable,
            // and the playlist converter still applies through its attributes.
            var json = JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true });
            // Goes through a temp file and a replace, so the previous file survives as path +
            // ".bak" for Load to fall back on.
            AtomicFile.WriteAllText(path, json);
        }

        /// <summary>ページ（複数の枠をまとめたもの）。</summary>
        public class PageForPlayer
        {
            [JsonPropertyName("page_id")]
            public string PageId { get; set; } = "";

            [JsonPropertyName("sync_mode")]
            public string SyncMode { get; set; } = "simul";

            [JsonPropertyName("page_duration_sec")]
            public int PageDurationSec { get; set; } = 10;

            [JsonPropertyName("frames")]
            public List<PageFrameForPlayer> Frames { get; set; } = new List<PageFrameForPlayer>();
        }

        /// <summary>
        /// ページ内の1枠。
        /// </summary>
        public class PageFrameForPlayer
        {
            [JsonPropertyName("frame_id")]
            public string FrameId { get; set; } = "";

            [JsonPropertyName("x")]
            public int X { get; set; }

            [JsonPropertyName("y")]
            public int Y { get; set; }

            [JsonPropertyName("w")]
            public int W { get; set; }

            [JsonPropertyName("h")]
            public int H { get; set; }

            [JsonPropertyName("type")]
            public string Type { get; set; } = "image";

            [JsonPropertyName("file")]
            public string File { get; set; } = "";

            [JsonPropertyName("files")]
            public List<string> Files { get; set; } = new List<string>();

            [JsonPropertyName("playlist_items")]
            [JsonConverter(typeof(PlaylistConverterLauncher))]
            public List<PlaylistItemForPlayer> PlaylistItems { get; set; } = new List<PlaylistItemForPlayer>();

            [JsonPropertyName("loop_mode")]
            public string LoopMode { get; set; } = "stop";

            [JsonPropertyName("fit")]
            public string Fit { get; set; } = "uniform";

            /// <summary>
            /// Has no initializer, so it is null when the key is absent.
            /// </summary>
            [JsonPropertyName("text_content")]
            public string TextContent { get; set; }

            [JsonPropertyName("audio")]
            public bool Audio { get; set; } = false;

            /// <summary>枠の重なり順（Z 順）。大きい方が手前。</summary>
            [JsonPropertyName("z")]
            public int Z { get; set; }
        }

        /// <summary>割込み（interrupt）の設定。</summary>
        public class InterruptForPlayer
        {
            [JsonPropertyName("enabled")]
            public bool Enabled { get; set; }

            [JsonPropertyName("start_at_jst")]
            public string StartAtJst { get; set; } = "";

            [JsonPropertyName("end_at_jst")]
            public string EndAtJst { get; set; } = "";

            [JsonPropertyName("media_path")]
            public string MediaPath { get; set; } = "";

            [JsonPropertyName("media_type")]
            public string MediaType { get; set; } = "video";
        }

        /// <summary>
        /// Has no initializer, so it is null when the file has no interrupt key, and Save then
        /// writes it back as null.
        /// </summary>
        [JsonPropertyName("interrupt")]
        public InterruptForPlayer Interrupt { get; set; }
    }
}
