/*
 * Defines the JSON shape of appsettings.json: screen placement, device identity and credentials, a
 * playlist, optional multi-frame pages and an optional interrupt, each mapped by an explicit
 * property name. Load reads the file and falls back to a .bak copy when reading or parsing fails,
 * returning null instead of throwing. PlaylistConverter turns a malformed playlist value into a
 * list, so one bad key does not fail the whole file.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Signage_Player_WPF;

/// <summary>pages の各ページ（フレーム構成と表示秒数）。</summary>
public class PageModel
{
    /// <summary>
    /// Defaults apply when a key is absent: an empty id, sync mode simul, 10 seconds and no frames.
    /// </summary>
    [JsonPropertyName("page_id")] public string PageId { get; set; } = "";
    [JsonPropertyName("sync_mode")] public string SyncMode { get; set; } = "simul";
    [JsonPropertyName("page_duration_sec")] public int PageDurationSec { get; set; } = 10;
    [JsonPropertyName("frames")] public List<PageFrameModel> Frames { get; set; } = new();
}

/// <summary>
/// appsettings.json の "playlist": null / 文字列などの不正な形でも
/// 安全な List に正規化する。
/// </summary>
public class PlaylistConverter : JsonConverter<List<PlaylistItemModel>>
{
    /// <summary>
    /// Reads one playlist value. For an array, the reader walks its tokens: each object is
    /// deserialized as an item, while string and other scalar tokens are passed over. So [{...},
    /// "x", 3] yields one item.
    /// </summary>
    public override List<PlaylistItemModel> Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        if (reader.TokenType == JsonTokenType.Null)
            return new List<PlaylistItemModel>();
        if (reader.TokenType != JsonTokenType.StartArray)
        {
            // "playlist": "文字列" や単発オブジェクトは空リストに落とす
            reader.Skip();
            return new List<PlaylistItemModel>();
        }
        var list = new List<PlaylistItemModel>();
        while (reader.Read())
        {
            if (reader.TokenType == JsonTokenType.EndArray) break;
            if (reader.TokenType == JsonTokenType.String) continue; // 不正な要素
            if (reader.TokenType == JsonTokenType.StartObject)
            {
                // This call consumes the whole object and leaves the reader on its EndObject, so
                // the next Read moves to the following element.
                var it = JsonSerializer.Deserialize<PlaylistItemModel>(ref reader, options);
                if (it != null) list.Add(it);
                continue;
            }
        }
        return list;
    }

    public override void Write(Utf8JsonWriter writer, List<PlaylistItemModel>? value, JsonSerializerOptions options)
    {
        // A null list is written as an empty array, which keeps the file in a shape Read accepts.
        JsonSerializer.Serialize(writer, value ?? new List<PlaylistItemModel>(), options);
    }
}

/// <summary>プレイヤー画面表示位置 + 認証情報 + playlist を保有する appsettings.json のモデル。</summary>
public class AppSettingsModel
{
    /// <summary>
    /// Key names are fixed by attributes, and Load deserializes with default options, so keys are
    /// matched case-sensitively.
    /// </summary>
    [JsonPropertyName("ApiBaseUrl")]
    public string ApiBaseUrl { get; set; } = "http://localhost";

    [JsonPropertyName("device_id")]
    public string DeviceId { get; set; } = "";

    [JsonPropertyName("screen_x")]
    public int ScreenX { get; set; } = 0;

    [JsonPropertyName("screen_y")]
    public int ScreenY { get; set; } = 0;

    [JsonPropertyName("screen_width")]
    public int ScreenWidth { get; set; } = 1920;

    [JsonPropertyName("screen_height")]
    public int ScreenHeight { get; set; } = 1080;

    [JsonPropertyName("company_auth_key")]
    public string CompanyAuthKey { get; set; } = "";

    [JsonPropertyName("auth_token")]
    public string AuthToken { get; set; } = "";

    [JsonPropertyName("status")]
    public string Status { get; set; } = "未申請";

    [JsonPropertyName("playlist")]
    [JsonConverter(typeof(PlaylistConverter))]
    public List<PlaylistItemModel> Playlist { get; set; } = new();

    [JsonPropertyName("pages")]
    public List<PageModel> Pages { get; set; } = new();

    [JsonPropertyName("last_heartbeat")]
    public string LastHeartbeat { get; set; } = "";

    [JsonPropertyName("last_command")]
    public string LastCommand { get; set; } = "";

    // ── 割り込み再生（無い場合は従来どおり playlist のみ）
    [JsonPropertyName("interrupt")]
    public InterruptModel? Interrupt { get; set; }

    /// <summary>
    /// The interrupt start and end times are kept as raw strings; nothing in this type parses them.
    /// </summary>
    public class InterruptModel
    {
        [JsonPropertyName("enabled")] public bool Enabled { get; set; } = false;
        [JsonPropertyName("start_at_jst")] public string StartAtJst { get; set; } = "";
        [JsonPropertyName("end_at_jst")] public string EndAtJst { get; set; } = "";
        [JsonPropertyName("media_path")] public string MediaPath { get; set; } = "";
        [JsonPropertyName("media_type")] public string MediaType { get; set; } = "video";
    }

    /// <summary>
    /// appsettings.json の空 / 不整合で致命停止を防ぐ。
    /// </summary>
    public static AppSettingsModel? Load(string path)
    {
        // A missing file returns null at once, without trying the backup.
        if (!File.Exists(path)) return null;
        try
        {
            var raw = File.ReadAllText(path);
            // Blank content is turned into an exception so that it takes the same logged .bak
            // fallback as malformed JSON.
            if (string.IsNullOrWhiteSpace(raw)) throw new InvalidDataException("appsettings が空");
            return JsonSerializer.Deserialize<AppSettingsModel>(raw);
        }
        catch (Exception ex)
        {
            PlayerLog.Error("APPSETTINGS", ex);
            // バックアップを試す（.bak があれば）
            try
            {
                var bak = path + ".bak";
                // The backup is read only after the primary file failed. If the backup is absent
                // or also unreadable, null is returned.
                if (File.Exists(bak))
                    return JsonSerializer.Deserialize<AppSettingsModel>(File.ReadAllText(bak));
            }
            catch { }
            return null;
        }
    }
}
