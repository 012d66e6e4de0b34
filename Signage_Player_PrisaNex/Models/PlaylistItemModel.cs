/*
 * One playlist entry read from JSON: a type defaulting to "image", a file name and an integer
 * duration_sec.
 */
using System.Text.Json.Serialization;

namespace Signage_Player_WPF;

/// <summary>playlist の1件（ランチャーの PlaylistItemForPlayer と同じ形）。</summary>
public class PlaylistItemModel
{
    [JsonPropertyName("type")] public string Type { get; set; } = "image";
    [JsonPropertyName("file")] public string File { get; set; } = "";
    [JsonPropertyName("duration_sec")] public int DurationSec { get; set; }
}
