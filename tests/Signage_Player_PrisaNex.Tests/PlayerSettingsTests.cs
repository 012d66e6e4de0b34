/*
 * Checks that the player's settings model reads the JSON the launcher writes, recovers from broken
 * files and tolerates odd playlist shapes. It also tests two small parsers, for HTML frame config
 * and for command text. Each test writes files into its own temporary folder and calls static
 * parsers directly. Dispose deletes the folder.
 */
using System.Text.Json;
using Signage_Player_WPF;
using Xunit;

namespace Signage_Player_PrisaNex.Tests;

public class PlayerSettingsTests : IDisposable
{
    /// <summary>
    /// CreateTempSubdirectory gives each test instance a unique folder.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("player_tests_").FullName;
    private string SettingsPath => Path.Combine(_dir, "appsettings.json");

    public void Dispose() => Directory.Delete(_dir, true);

    // ランチャーの AppSettings.Save（WriteIndented）が書く形
    private const string LauncherJson = """
        {
          "screen_x": 1920,
          "screen_y": 0,
          "ApiBaseUrl": "https://cms.example",
          "ApprovePath": "/prisanex/device_api/approve.php",
          "device_id": "dev-01",
          "company_auth_key": "key-1",
          "auth_token": "tok-1",
          "status": "承認済み",
          "screen_width": 1280,
          "screen_height": 720,
          "playlist": [
            {
              "type": "video",
              "file": "a.mp4",
              "duration_sec": 0
            },
            {
              "type": "image",
              "file": "b.png",
              "duration_sec": 8
            }
          ],
          "pages": [
            {
              "page_id": "p1",
              "sync_mode": "sync",
              "page_duration_sec": 30,
              "frames": [
                {
                  "frame_id": "f1",
                  "x": 10,
                  "y": 20,
                  "w": 640,
                  "h": 360,
                  "type": "frame_playlist",
                  "file": "c.mp4",
                  "files": [
                    "s1.png",
                    "s2.png"
                  ],
                  "playlist_items": [
                    {
                      "type": "image",
                      "file": "i1.png",
                      "duration_sec": 7
                    },
                    {
                      "type": "video",
                      "file": "v1.mp4",
                      "duration_sec": 0
                    }
                  ],
                  "loop_mode": "loop",
                  "fit": "fill",
                  "text_content": "{\"widget\":\"frame_playlist\"}",
                  "audio": true,
                  "z": 3
                }
              ]
            }
          ],
          "last_heartbeat": "2025-01-01 00:00:00",
          "last_command": "{\"command\":\"stop\",\"command_id\":5}",
          "black_screen_monitor_enabled": true,
          "black_screen_threshold_sec": 180,
          "interrupt": {
            "enabled": true,
            "start_at_jst": "2025-01-01 09:00:00",
            "end_at_jst": "2025-01-01 10:00:00",
            "media_path": "media/int.mp4",
            "media_type": "video"
          }
        }
        """;

    /// <summary>
    /// Every field in LauncherJson is read back: identity and screen values, the playlist, the
    /// single page with its single frame, and the interrupt block. text_content is itself a JSON
    /// string and must come through as raw text.
    /// </summary>
    [Fact]
    public void Load_ReadsWhatTheLauncherWrites()
    {
        File.WriteAllText(SettingsPath, LauncherJson);

        // Load's return type is nullable, but a valid file must give a settings object.
        var s = AppSettingsModel.Load(SettingsPath)!;

        Assert.Equal(("https://cms.example", "dev-01", "key-1", "tok-1", "承認済み"), (s.ApiBaseUrl, s.DeviceId, s.CompanyAuthKey, s.AuthToken, s.Status));
        Assert.Equal((1920, 0, 1280, 720), (s.ScreenX, s.ScreenY, s.ScreenWidth, s.ScreenHeight));
        Assert.Equal(("2025-01-01 00:00:00", "{\"command\":\"stop\",\"command_id\":5}"), (s.LastHeartbeat, s.LastCommand));
        Assert.Equal(new[] { ("video", "a.mp4", 0), ("image", "b.png", 8) }, s.Playlist.Select(p => (p.Type, p.File, p.DurationSec)));

        var page = Assert.Single(s.Pages);
        Assert.Equal(("p1", "sync", 30), (page.PageId, page.SyncMode, page.PageDurationSec));
        var f = Assert.Single(page.Frames);
        Assert.Equal(("f1", 10, 20, 640, 360, "frame_playlist", "c.mp4"), (f.FrameId, f.X, f.Y, f.W, f.H, f.Type, f.File));
        Assert.Equal(new[] { "s1.png", "s2.png" }, f.Files);
        Assert.Equal(new[] { ("image", "i1.png", 7), ("video", "v1.mp4", 0) }, f.PlaylistItems.Select(p => (p.Type, p.File, p.DurationSec)));
        Assert.Equal(("loop", "fill", "{\"widget\":\"frame_playlist\"}", true, 3), (f.LoopMode, f.Fit, f.TextContent, f.Audio, f.Z));

        var i = s.Interrupt!;
        Assert.Equal((true, "2025-01-01 09:00:00", "2025-01-01 10:00:00", "media/int.mp4", "video"), (i.Enabled, i.StartAtJst, i.EndAtJst, i.MediaPath, i.MediaType));
    }

    [Fact]
    public void Load_BrokenFile_FallsBackToBak()
    {
        // The main file stops mid-string so it cannot be parsed. Load must then read the .bak
        // beside it.
        File.WriteAllText(SettingsPath, "{\"device_id\": \"dev-");
        File.WriteAllText(SettingsPath + ".bak", "{\"device_id\": \"dev-bak\"}");

        Assert.Equal("dev-bak", AppSettingsModel.Load(SettingsPath)!.DeviceId);
    }

    [Fact]
    public void Load_PlaylistGivenAsString_ReadsAsEmpty()
    {
        // A string where an array is expected gives an empty playlist and does not stop the other
        // keys from loading.
        File.WriteAllText(SettingsPath, "{\"playlist\": \"a.mp4\", \"device_id\": \"dev-01\"}");

        var s = AppSettingsModel.Load(SettingsPath)!;

        Assert.Empty(s.Playlist);
        Assert.Equal("dev-01", s.DeviceId);
    }

    [Fact]
    public void HtmlFrameConfig_KeepsSafeEntry_AndClampsSeconds()
    {
        // An entry in a subfolder is kept. idle_timeout_sec 1 is raised to 5, and max_sec 999999
        // is cut to 86400.
        var c = HtmlFrameConfig.Parse("""{"media_id":7,"entry":"game/start.html","duration":{"mode":"until_end","idle_timeout_sec":1,"max_sec":999999}}""");

        Assert.Equal((7, "game/start.html", "until_end", 5, 86400), (c.MediaId, c.Entry, c.Mode, c.IdleTimeoutSec, c.MaxSec));
    }

    [Fact]
    public void HtmlFrameConfig_RefusesParentEntry()
    {
        // An entry that climbs out with .. is replaced by index.html rather than rejected.
        Assert.Equal("index.html", HtmlFrameConfig.Parse("""{"entry":"../../secret.html"}""").Entry);
    }

    [Fact]
    public void ParseCommand_ReadsPlainAndLauncherJsonForms()
    {
        // Plain text is trimmed. A JSON object with command and command_id yields just the
        // command.
        Assert.Equal("stop", AppSettingsWatcher.ParseCommand(" stop "));
        Assert.Equal("restart", AppSettingsWatcher.ParseCommand(JsonSerializer.Serialize(new { command = "restart", command_id = 12 })));
    }
}
