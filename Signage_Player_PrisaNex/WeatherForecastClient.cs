/*
 * Fetches a weather forecast for a free-text place name from Open-Meteo. It turns the name into an
 * ordered list of candidate queries and geocodes them one at a time until one resolves to
 * coordinates. It then requests current, hourly and daily data in Asia/Tokyo time and copies the
 * JSON into WeatherForecast objects. Results go into a static cache keyed by place, hour count and
 * day count, and are reused until their TTL runs out. The HTTP client and the cache are static, so
 * every instance shares them.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using System.Windows.Controls.Primitives;
using LibVLCSharp.Shared;
using Microsoft.Web.WebView2.Core;
using MediaColor = System.Windows.Media.Color;
using MediaColors = System.Windows.Media.Colors;
using MediaBrushes = System.Windows.Media.Brushes;

namespace Signage_Player_WPF;

public sealed class WeatherForecastClient
{
    /// <summary>
    /// One client serves both the geocoding and forecast requests, so the 10-second timeout applies
    /// to each request separately.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Entries are never removed here; a new fetch for the same key overwrites the old entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, CacheEntry> _cache = new();

    /// <summary>
    /// The TTL is stored per entry, so an entry keeps the TTL it was written with even if later
    /// calls pass a different ttlSec.
    /// </summary>
    private sealed class CacheEntry
    {
        public DateTime FetchedAtUtc { get; set; }
        public int TtlSec { get; set; }
        public WeatherForecast Data { get; set; } = new();
    }

    public sealed class WeatherForecast
    {
        public string Place { get; set; } = "";
        /// <summary>
        /// Set from DateTime.Now, the machine's local clock, with no conversion to Tokyo time.
        /// </summary>
        public DateTime FetchedAtJst { get; set; }
        public double? CurrentTempC { get; set; }
        public int? CurrentWeatherCode { get; set; }
        public List<HourlyPoint> NextHours { get; set; } = new();
        public List<DailyPoint> Days { get; set; } = new();
    }

    public sealed class HourlyPoint
    {
        public DateTime TimeJst { get; set; }
        public double? TempC { get; set; }
        public int? WeatherCode { get; set; }
    }

    public sealed class DailyPoint
    {
        public DateTime DateJst { get; set; }
        public int? WeatherCode { get; set; }
        public double? MaxTempC { get; set; }
        public double? MinTempC { get; set; }
    }

    /// <summary>
    /// Null and any code not listed below map to "unknown". For example, 80 gives "rain", and both
    /// 51 and 61 give "rain_light".
    /// </summary>
    public static string MapWeatherCodeToIconKey(int? weatherCode)
    {
        if (weatherCode == null)
            return "unknown";

        var wc = weatherCode.Value;
        if (wc == 0)
            return "clear";
        if (wc is 1 or 2)
            return "partly_cloudy";
        if (wc == 3)
            return "cloudy";
        if (wc is 45 or 48)
            return "fog";
        if (wc is 51 or 53 or 55)
            return "rain_light";
        if (wc == 61)
            return "rain_light";
        if (wc is 63 or 80)
            return "rain";
        if (wc is 65 or 81 or 82)
            return "rain_heavy";
        if (wc == 71)
            return "snow_light";
        if (wc is 73 or 77)
            return "snow";
        if (wc is 75 or 85 or 86)
            return "snow_heavy";
        if (wc is 95 or 96 or 99)
            return "thunder";

        return "unknown";
    }

    /// <summary>
    /// Removes a trailing run of the listed administrative suffix characters, so "東京都" becomes "東京"
    /// and "港区" becomes "港". Null or blank input gives an empty string.
    /// </summary>
    private static string StripJapanesePlaceSuffix(string value)
    {
        var v = (value ?? "").Trim();
        if (v.Length == 0)
            return v;

        return System.Text.RegularExpressions.Regex.Replace(v, @"[都道府県市区町村]+$", "");
    }

    /// <summary>
    /// Order matters, because GetAsync tries candidates in sequence and stops at the first hit. For
    /// example, "Shibuya, Tokyo" yields "Shibuya, Tokyo", "Shibuya,Tokyo", "Tokyo,Shibuya",
    /// "Shibuya" and "Tokyo". The stripped form is dropped there because it matches the raw string.
    /// </summary>
    private static List<string> BuildPlaceCandidates(string rawPlace)
    {
        var list = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Trims each value, ignores empty ones, and skips values already added; the comparison
        // ignores case.
        void Add(string? v)
        {
            var s = (v ?? "").Trim();
            if (s.Length == 0)
                return;
            if (seen.Add(s))
                list.Add(s);
        }

        var p = (rawPlace ?? "").Trim();
        Add(p);
        Add(StripJapanesePlaceSuffix(p));

        // Splits on both the ASCII comma and the Japanese comma '、'.
        var sub = p.Split(new[] { ',', '、' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Length > 0)
            .ToArray();

        // Only the first two parts are used; any further parts are ignored.
        if (sub.Length >= 2)
        {
            var a = sub[0];
            var b = sub[1];
            Add($"{a},{b}");
            Add($"{b},{a}");
            Add(a);
            Add(b);
            Add(StripJapanesePlaceSuffix(a));
            Add(StripJapanesePlaceSuffix(b));
        }

        return list;
    }

    private sealed class GeocodingHit
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public string Query { get; set; } = "";
        public string ResolvedName { get; set; } = "";
    }

    /// <summary>
    /// Returns null when the status is not a success, when "results" is missing or empty, or when
    /// the coordinates are not finite. Request and JSON parse exceptions are not caught and reach
    /// GetAsync.
    /// </summary>
    private static async Task<GeocodingHit?> TryResolveGeocodingAsync(string query, CancellationToken ct)
    {
        var geoUrl =
            "https://geocoding-api.open-meteo.com/v1/search?" +
            $"name={Uri.EscapeDataString(query)}&count=1&language=ja&format=json";

        using var geoRes = await _http.GetAsync(geoUrl, ct).ConfigureAwait(false);
        if (!geoRes.IsSuccessStatusCode)
            return null;

        var geoJson = await geoRes.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        using var geoDoc = JsonDocument.Parse(geoJson);
        var geoRoot = geoDoc.RootElement;

        if (!geoRoot.TryGetProperty("results", out var results) || results.ValueKind != JsonValueKind.Array || results.GetArrayLength() == 0)
            return null;

        var r0 = results[0];
        // A missing latitude or longitude becomes NaN, so the finiteness check below rejects the
        // hit.
        var lat = r0.TryGetProperty("latitude", out var latEl) ? latEl.GetDouble() : double.NaN;
        var lon = r0.TryGetProperty("longitude", out var lonEl) ? lonEl.GetDouble() : double.NaN;
        if (!double.IsFinite(lat) || !double.IsFinite(lon))
            return null;

        return new GeocodingHit
        {
            Query = query,
            ResolvedName = r0.TryGetProperty("name", out var nameEl) && nameEl.ValueKind == JsonValueKind.String ? nameEl.GetString() ?? query : query,
            Latitude = lat,
            Longitude = lon
        };
    }

    /// <summary>
    /// Validates and clamps the inputs, then serves a fresh cache entry if there is one. Otherwise
    /// it geocodes, fetches the forecast, parses it and caches the result. It throws on a blank
    /// place, an unresolved place or a non-success forecast response.
    /// </summary>
    public async Task<WeatherForecast> GetAsync(string place, int ttlSec, int hoursCount, int forecastDays, CancellationToken ct)
    {
        place = (place ?? "").Trim();
        if (string.IsNullOrWhiteSpace(place))
            throw new ArgumentException("place is required");

        // Examples: ttlSec 30 becomes 60 and 100000 becomes 86400; hoursCount -5 becomes 0;
        // forecastDays 10 becomes 7.
        ttlSec = Math.Max(60, Math.Min(24 * 60 * 60, ttlSec));
        hoursCount = Math.Max(0, Math.Min(24, hoursCount));
        forecastDays = Math.Max(1, Math.Min(7, forecastDays));

        // The key uses the clamped values, so requests for 30 hours and 24 hours share one entry.
        // The TTL is not part of the key.
        var key = (place.Trim().ToLowerInvariant()) + "|" + hoursCount + "|" + forecastDays;
        if (_cache.TryGetValue(key, out var ce))
        {
            var age = (DateTime.UtcNow - ce.FetchedAtUtc).TotalSeconds;
            // A cached result is returned as the same object instance that is stored, so every
            // caller gets the shared object.
            if (age < ce.TtlSec)
                return ce.Data;
        }

        GeocodingHit? hit = null;
        var candidates = BuildPlaceCandidates(place);
        foreach (var cand in candidates)
        {
            hit = await TryResolveGeocodingAsync(cand, ct).ConfigureAwait(false);
            if (hit != null)
                break;
        }

        // Reached only when every candidate came back without a hit.
        if (hit == null)
            throw new Exception("place_not_found");

        var lat = hit.Latitude;
        var lon = hit.Longitude;

        // Coordinates use the invariant culture so the decimal separator is always a dot. The
        // timezone parameter makes the returned time strings Tokyo local times.
        var forecastUrl =
            "https://api.open-meteo.com/v1/forecast?" +
            $"latitude={Uri.EscapeDataString(lat.ToString(System.Globalization.CultureInfo.InvariantCulture))}" +
            $"&longitude={Uri.EscapeDataString(lon.ToString(System.Globalization.CultureInfo.InvariantCulture))}" +
            "&timezone=Asia%2FTokyo" +
            "&current=temperature_2m,weather_code" +
            "&hourly=temperature_2m,weather_code" +
            "&daily=weather_code,temperature_2m_max,temperature_2m_min" +
            $"&forecast_days={forecastDays}";

        using var fcRes = await _http.GetAsync(forecastUrl, ct).ConfigureAwait(false);
        // The body is read before the status check, but on failure only the fixed message is
        // thrown.
        var fcJson = await fcRes.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!fcRes.IsSuccessStatusCode)
            throw new Exception("forecast_failed");

        using var fcDoc = JsonDocument.Parse(fcJson);
        var root = fcDoc.RootElement;

        // This one timestamp is used for FetchedAtJst and also for locating the current hour in
        // the hourly times.
        var fetched = DateTime.Now;
        var result = new WeatherForecast
        {
            Place = string.IsNullOrWhiteSpace(hit.ResolvedName) ? place : hit.ResolvedName,
            FetchedAtJst = fetched
        };

        if (root.TryGetProperty("current", out var cur) && cur.ValueKind == JsonValueKind.Object)
        {
            if (cur.TryGetProperty("temperature_2m", out var t) && t.ValueKind == JsonValueKind.Number)
                result.CurrentTempC = t.GetDouble();
            if (cur.TryGetProperty("weather_code", out var wc) && wc.ValueKind == JsonValueKind.Number)
                result.CurrentWeatherCode = wc.GetInt32();
        }

        // A hoursCount of 0 skips hourly parsing entirely, leaving NextHours empty.
        if (hoursCount > 0 && root.TryGetProperty("hourly", out var hourly) && hourly.ValueKind == JsonValueKind.Object)
        {
            if (hourly.TryGetProperty("time", out var timeArr) && timeArr.ValueKind == JsonValueKind.Array &&
                hourly.TryGetProperty("temperature_2m", out var tempArr) && tempArr.ValueKind == JsonValueKind.Array &&
                hourly.TryGetProperty("weather_code", out var codeArr) && codeArr.ValueKind == JsonValueKind.Array)
            {
                // Using the shortest of the three arrays keeps every index below valid in all of
                // them.
                var n = Math.Min(timeArr.GetArrayLength(), Math.Min(tempArr.GetArrayLength(), codeArr.GetArrayLength()));
                int startIndex = 0;

                // At 14:37 local time this gives "yyyy-MM-ddT14:00". Those ISO-style strings sort
                // in time order, so an ordinal comparison works.
                var nowLocalHour = fetched.ToString("yyyy-MM-dd'T'HH':00'");
                // Finds the first slot at or after the current hour. If no slot qualifies,
                // startIndex stays 0.
                for (var i = 0; i < n; i++)
                {
                    var ts = timeArr[i].GetString() ?? "";
                    if (string.CompareOrdinal(ts, nowLocalHour) >= 0)
                    {
                        startIndex = i;
                        break;
                    }
                }

                // Moves one slot past the current hour so the list starts with the next hour,
                // unless that slot is the last one. Example: a match at index 14 with hoursCount 3
                // gives indices 15, 16 and 17.
                if (startIndex < n - 1)
                    startIndex += 1;

                for (var k = 0; k < hoursCount; k++)
                {
                    var idx = startIndex + k;
                    if (idx >= n)
                        break;

                    var ts = timeArr[idx].GetString() ?? "";
                    if (string.IsNullOrWhiteSpace(ts))
                        break;

                    // A time string that does not parse is skipped, but it still uses up one of
                    // the hoursCount slots.
                    if (DateTime.TryParse(ts, out var dt))
                    {
                        double? temp = null;
                        int? code = null;

                        // A JSON null or a non-number makes the getter throw; the catch leaves
                        // that value null.
                        try { temp = tempArr[idx].GetDouble(); } catch { }
                        try { code = codeArr[idx].GetInt32(); } catch { }

                        result.NextHours.Add(new HourlyPoint { TimeJst = dt, TempC = temp, WeatherCode = code });
                    }
                }
            }
        }

        // Only the "time" array is required; the weather code, max and min arrays are optional.
        if (root.TryGetProperty("daily", out var daily) && daily.ValueKind == JsonValueKind.Object &&
            daily.TryGetProperty("time", out var dayArr) && dayArr.ValueKind == JsonValueKind.Array)
        {
            var n = dayArr.GetArrayLength();
            // A missing property leaves a default JsonElement whose kind is not Array, so the
            // matching has flag below becomes false.
            daily.TryGetProperty("weather_code", out var wcArr);
            daily.TryGetProperty("temperature_2m_max", out var mxArr);
            daily.TryGetProperty("temperature_2m_min", out var mnArr);

            var hasWc = wcArr.ValueKind == JsonValueKind.Array;
            var hasMx = mxArr.ValueKind == JsonValueKind.Array;
            var hasMn = mnArr.ValueKind == JsonValueKind.Array;

            // Days with blank or unparseable dates are skipped, but index i still lines up the
            // same position across all arrays.
            for (var i = 0; i < n; i++)
            {
                var ds = dayArr[i].GetString() ?? "";
                if (string.IsNullOrWhiteSpace(ds))
                    continue;

                if (!DateTime.TryParse(ds, out var date))
                    continue;

                int? wc = null;
                double? max = null;
                double? min = null;

                if (hasWc && i < wcArr.GetArrayLength())
                {
                    try { wc = wcArr[i].GetInt32(); } catch { }
                }
                if (hasMx && i < mxArr.GetArrayLength())
                {
                    try { max = mxArr[i].GetDouble(); } catch { }
                }
                if (hasMn && i < mnArr.GetArrayLength())
                {
                    try { min = mnArr[i].GetDouble(); } catch { }
                }

                result.Days.Add(new DailyPoint { DateJst = date, WeatherCode = wc, MaxTempC = max, MinTempC = min });
            }
        }

        // The cache is written only after the whole fetch and parse succeed. An exception earlier
        // leaves any previous entry in place.
        _cache[key] = new CacheEntry
        {
            FetchedAtUtc = DateTime.UtcNow,
            TtlSec = ttlSec,
            Data = result
        };

        return result;
    }
}
