// Stand-in for the phone's GPS under 1.37 (Xamarin.Essentials' net build throws
// NotImplementedInReferenceAssemblyException and has no hook): only what home uses. The fix is
// the position in the phone's GPS setting; with location off it throws as a phone does.
using System;
using System.Threading.Tasks;
using Phone;

namespace Xamarin.Essentials
{
    public enum GeolocationAccuracy
    {
        Best
    }

    public class GeolocationRequest
    {
        public GeolocationRequest(GeolocationAccuracy accuracy, TimeSpan timeout)
        {
        }
    }

    public class Location
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public DateTimeOffset Timestamp { get; set; }
        public bool IsFromMockProvider { get; set; }
    }

    public class FeatureNotEnabledException : InvalidOperationException
    {
        public FeatureNotEnabledException(string message) : base(message)
        {
        }
    }

    public static class Geolocation
    {
        public static Task<Location> GetLocationAsync(GeolocationRequest request)
        {
            double[] pos = PhoneSettings.GetPosition();
            if (pos == null)
                throw new FeatureNotEnabledException("Location services are not enabled on device.");
            return Task.FromResult(new Location { Latitude = pos[0], Longitude = pos[1], Timestamp = DateTimeOffset.UtcNow });
        }
    }
}
