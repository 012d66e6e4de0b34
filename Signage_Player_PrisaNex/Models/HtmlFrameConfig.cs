/*
 * Turns a frame's JSON settings string into an HTML frame configuration. It starts from defaults
 * and overwrites only properties that are present with the expected JSON kind. Blank or unparsable
 * input yields the defaults.
 */
using System.Text.Json;

namespace Signage_Player_WPF;

/// <summary>
/// HTML（type=html）フレームの設定。
/// fixed（固定秒）は呼出し側で attract へ丸める。
/// </summary>
public sealed class HtmlFrameConfig
{
    /// <summary>media.id。</summary>
    public int MediaId { get; private set; }
    /// <summary>HTML 群内の起動ファイル。既定は index.html。</summary>
    public string Entry { get; private set; } = "index.html";
    /// <summary>attract / until_end（fixed は呼出し側で attract に丸める）。</summary>
    public string Mode { get; private set; } = "attract";
    /// <summary>
    /// Both values are seconds, with defaults of 30 and 600. Parsed values are clamped to 5–3600
    /// and 10–86400.
    /// </summary>
    public int IdleTimeoutSec { get; private set; } = 30;
    public int MaxSec { get; private set; } = 600;

    public static HtmlFrameConfig Parse(string? json)
    {
        var c = new HtmlFrameConfig();
        if (string.IsNullOrWhiteSpace(json)) return c;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (root.TryGetProperty("media_id", out var mid) && mid.ValueKind == JsonValueKind.Number)
                c.MediaId = mid.GetInt32();
            if (root.TryGetProperty("entry", out var en) && en.ValueKind == JsonValueKind.String)
            {
                var e = (en.GetString() ?? "").Trim();
                // entry は群内の相対パス。絶対・親参照は不許可。
                if (e != "" && !e.Contains("..") && !e.Contains(':')) c.Entry = e;
            }
            if (root.TryGetProperty("duration", out var du) && du.ValueKind == JsonValueKind.Object)
            {
                if (du.TryGetProperty("mode", out var m) && m.ValueKind == JsonValueKind.String)
                {
                    var mode = m.GetString() ?? "";
                    // Any other mode string leaves attract in place.
                    if (mode == "attract" || mode == "until_end" || mode == "fixed") c.Mode = mode;
                }
                if (du.TryGetProperty("idle_timeout_sec", out var idle) && idle.ValueKind == JsonValueKind.Number)
                    c.IdleTimeoutSec = Math.Clamp(idle.GetInt32(), 5, 3600);
                if (du.TryGetProperty("max_sec", out var max) && max.ValueKind == JsonValueKind.Number)
                    c.MaxSec = Math.Clamp(max.GetInt32(), 10, 86400);
            }
        }
        catch { /* 解析失敗は既定値で起動 */ }
        return c;
    }
}
