// Stand-in for Windows.Devices.Geolocation: this machine has no location service. As Windows does when
// location is turned off, access is refused (Denied) and a position request fails.
using Windows.Foundation;

namespace Windows.Devices.Geolocation
{
    public enum GeolocationAccessStatus { Unspecified = 0, Allowed = 1, Denied = 2 }
    public enum PositionAccuracy { Default = 0 }

    public struct BasicGeoposition { public double Latitude, Longitude; }

    public sealed class Geopoint { Geopoint() { } public BasicGeoposition Position { get; } }
    public sealed class Geocoordinate { Geocoordinate() { } public Geopoint Point { get; } = null!; }
    public sealed class Geoposition { Geoposition() { } public Geocoordinate Coordinate { get; } = null!; }

    public sealed class Geolocator
    {
        public PositionAccuracy DesiredAccuracy { get; set; }

        public static IAsyncOperation<GeolocationAccessStatus> RequestAccessAsync() => Async.Done(GeolocationAccessStatus.Denied);

        public IAsyncOperation<Geoposition> GetGeopositionAsync(TimeSpan maximumAge, TimeSpan timeout) =>
            Async.Fail<Geoposition>(new UnauthorizedAccessException("Konum hizmeti bu makinede yok."));
    }
}
