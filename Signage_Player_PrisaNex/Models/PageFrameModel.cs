/*
 * Describes one rectangular frame of a page as JSON, with each snake_case key bound by a
 * System.Text.Json attribute. A frame has a position and size (X, Y, W, H), a stacking value Z, a
 * content type and fit, and three ways to name content: one file, a list of files, or a nested
 * playlist whose items carry their own durations.
 */
using System.Text.Json.Serialization;

namespace Signage_Player_WPF;

/// <summary>ページ内の1枠（ランチャーの PageFrameForPlayer と同じ形）。</summary>
public class PageFrameModel
{
    [JsonPropertyName("frame_id")] public string FrameId { get; set; } = "";
    [JsonPropertyName("x")] public int X { get; set; }
    [JsonPropertyName("y")] public int Y { get; set; }
    [JsonPropertyName("w")] public int W { get; set; }
    [JsonPropertyName("h")] public int H { get; set; }
    /// <summary>
    /// Initializers act as defaults when a key is absent from the JSON, so a missing "type" reads
    /// as "image" and a missing "loop_mode" as "stop".
    /// </summary>
    [JsonPropertyName("type")] public string Type { get; set; } = "image";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("files")] public List<string> Files { get; set; } = new();
    [JsonPropertyName("playlist_items")] public List<FramePlaylistItemModel> PlaylistItems { get; set; } = new();
    [JsonPropertyName("loop_mode")] public string LoopMode { get; set; } = "stop";
    [JsonPropertyName("fit")] public string Fit { get; set; } = "uniform";
    /// <summary>
    /// Unlike the other strings, this one has no initializer, so a missing key leaves it null.
    /// </summary>
    [JsonPropertyName("text_content")] public string? TextContent { get; set; }
    [JsonPropertyName("audio")] public bool Audio { get; set; }
    [JsonPropertyName("z")] public int Z { get; set; }

    /// <summary>フレームプレイリスト（playlist_items）の1件。</summary>
    public class FramePlaylistItemModel
    {
        [JsonPropertyName("type")] public string Type { get; set; } = "image";
        [JsonPropertyName("file")] public string File { get; set; } = "";
        [JsonPropertyName("duration_sec")] public int DurationSec { get; set; }
    }
}
