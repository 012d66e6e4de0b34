// スタンドイン: WinRT の Windows.Devices.Geolocation（Microsoft.Windows.SDK.Contracts）は入手できないため、
// GpsHelper が触る部分だけを置き換える。位置は環境変数 PRISANEX_GEOPOSITION（"緯度,経度,精度m"）から返し、
// 無ければ Windows で位置情報がオフのときと同じく UnauthorizedAccessException を投げる。
using System;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace Windows.Devices.Geolocation
{
    /// <summary>
    /// Reads the position from PRISANEX_GEOPOSITION, not from a device; both accuracy settings are
    /// ignored, unlike Windows, which honours them.
    /// </summary>
    public enum PositionAccuracy { Default, High }

    public struct BasicGeoposition
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    public sealed class Geopoint
    {
        public BasicGeoposition Position { get; set; }
    }

    public sealed class Geocoordinate
    {
        public Geopoint? Point { get; set; }
        public double Accuracy { get; set; }
    }

    public sealed class Geoposition
    {
        public Geocoordinate Coordinate { get; set; } = new Geocoordinate();
    }

    /// <summary>WinRT の IAsyncOperation の代わり（AsTask だけ）。</summary>
    public sealed class GeopositionOperation
    {
        private readonly Func<Geoposition> _get;
        internal GeopositionOperation(Func<Geoposition> get) { _get = get; }
        /// <summary>
        /// The token only stops a read that has not started yet; WinRT cancels a running request.
        /// </summary>
        public Task<Geoposition> AsTask(CancellationToken ct) => Task.Run(_get, ct);
    }

    public sealed class Geolocator
    {
        public PositionAccuracy DesiredAccuracy { get; set; }
        public uint? DesiredAccuracyInMeters { get; set; }

        public GeopositionOperation GetGeopositionAsync() => new GeopositionOperation(() =>
        {
            var parts = (Environment.GetEnvironmentVariable("PRISANEX_GEOPOSITION") ?? "").Split(',');
            if (parts.Length != 3) throw new UnauthorizedAccessException("位置情報へのアクセスが許可されていない");
            double Num(int i) => double.Parse(parts[i].Trim(), CultureInfo.InvariantCulture);
            return new Geoposition
            {
                Coordinate = new Geocoordinate
                {
                    Point = new Geopoint { Position = new BasicGeoposition { Latitude = Num(0), Longitude = Num(1) } },
                    Accuracy = Num(2),
                }
            };
        });
    }
}
