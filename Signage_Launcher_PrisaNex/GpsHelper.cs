/*
 * Finds the device's latitude and longitude, first from Windows location services and, if that
 * throws, from an IP-based lookup at ip-api.com. GetGpsAsync is the only public entry point.
 * GetWindowsLocationAsync either returns both coordinates or throws. The catch in GetGpsAsync then
 * logs the reason to error_launcher.log and calls GetGpsByIpApiAsync. The IP path catches its own
 * failures, logs them and returns (null, null), so callers must accept missing coordinates.
 */
using System;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using Windows.Devices.Geolocation;

namespace Signage_Launcher_PrisaNex;

public static class GpsHelper
{
    private static async Task<(double? latitude, double? longitude)> GetWindowsLocationAsync()
    {
        // 位置を取るための工夫:
        // - 高精度（Windows の標準測位）
        // - 精度目標 20m
        // - 最大 8 秒で打ち切り（長く粘らない）
        // - 3 回試行し、精度（Accuracy の値が小さいほど良い）が最良のものを採用
        var geolocator = new Geolocator
        {
            DesiredAccuracy = PositionAccuracy.High,
            DesiredAccuracyInMeters = 20
        };

        // One token with an 8000 ms deadline covers all three attempts together, not each attempt,
        // so a slow first fix leaves less time for the rest.
        var cts = new System.Threading.CancellationTokenSource(8000);

        (double? lat, double? lon, double? acc) best = (null, null, double.MaxValue);
        // Up to three fixes are taken and the one with the smallest Accuracy is kept. For readings
        // of 35 m, 18 m and 50 m, 35 replaces the initial MaxValue, 18 replaces 35, and 50 is
        // ignored.
        for (int i = 0; i < 3; i++)
        {
            // Cancellation at the deadline or denied location access ends the loop at once; any
            // other error moves on to the next attempt.
            try
            {
                var geo = await geolocator.GetGeopositionAsync().AsTask(cts.Token);
                var coord = geo.Coordinate;
                if (coord.Point != null)
                {
                    // Accuracy は誤差(m)を表す。値が小さいほど精度が良い。
                    double acc = coord.Accuracy;
                    if (acc < (best.acc ?? double.MaxValue))
                    {
                        best = (coord.Point.Position.Latitude, coord.Point.Position.Longitude, coord.Accuracy);
                    }
                }
            }
            catch (TaskCanceledException) { break; }
            catch (UnauthorizedAccessException) { break; }
            catch { /* 次回試行 */ }
        }

        // Succeeds only if some attempt stored a position. Otherwise best still holds its initial
        // nulls and MaxValue, and the exception below makes GetGpsAsync fall back to the IP
        // lookup.
        if (best.lat is double bestLat && best.lon is double bestLon && (best.acc ?? double.MaxValue) < double.MaxValue)
        {
            return (bestLat, bestLon);
        }

        throw new Exception("Windows位置情報取得失敗");
    }

    private static async Task<(double? latitude, double? longitude)> GetGpsByIpApiAsync()
    {
        try
        {
            using var client = new HttpClient();
            client.DefaultRequestHeaders.UserAgent.ParseAdd("SignageLauncher/1.0");
            // 取得するのは緯度経度（lat,lon）のみ
            var response = await client.GetAsync("https://ip-api.com/json/?fields=lat,lon");
            if (!response.IsSuccessStatusCode)
            {
                // 緯度経度は無くても申請を続行できるため、ログのみ残して空の座標で返す
                try
                {
                    System.IO.File.AppendAllText("error_launcher.log",
                        $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} [WARN][GPS] IP測位API失敗: HTTP {(int)response.StatusCode}。緯度経度なしで申請を続行します。\n");
                }
                catch { }
                return (null, null);
            }

            var json = await response.Content.ReadAsStringAsync();
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;

            // A missing key gives null for that coordinate. A key holding a non-number makes
            // GetDouble throw, which the outer catch turns into (null, null).
            double? latitude = root.TryGetProperty("lat", out var latElement) ? latElement.GetDouble() : null;
            double? longitude = root.TryGetProperty("lon", out var lonElement) ? lonElement.GetDouble() : null;

            return (latitude, longitude);
        }
        catch (Exception ex)
        {
            // IP測位が通らなくても申請は止めない。緯度経度なしで続行する
            try
            {
                System.IO.File.AppendAllText("error_launcher.log",
                    $"{System.DateTime.Now:yyyy-MM-dd HH:mm:ss} [WARN][GPS] IP測位失敗({ex.Message})。緯度経度なしで申請を続行します。\n");
            }
            catch { }
            return (null, null);
        }
    }

    public static async Task<(double? latitude, double? longitude)> GetGpsAsync()
    {
        try
        {
            return await GetWindowsLocationAsync();
        }
        catch (Exception ex)
        {
            try
            {
                System.IO.File.AppendAllText(
                    "error_launcher.log",
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [WARN][GPS] Windows測位失敗→IPへフォールバック: {ex.Message}\n"
                );
            }
            catch { }

            // Reached on any exception from the Windows path, including no fix within the deadline
            // and denied permission.
            return await GetGpsByIpApiAsync();
        }
    }
}
