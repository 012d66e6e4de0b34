/*
 * Describes one playable media file: its path, whether it is a video, and for images how many
 * seconds it stays on screen.
 */
using System.IO;
using System.Text.Json;

namespace Signage_Player_WPF;

public sealed class PlaylistEntry
{
	public string Path { get; set; } = "";
	public bool IsVideo { get; set; }
	public int DurationSec { get; set; }  // 画像時の表示秒
}
