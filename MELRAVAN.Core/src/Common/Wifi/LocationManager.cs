/*
 * Computes the great-circle distance in meters between two coordinates with the haversine formula.
 * The two location queries complete at once with fixed results, true and null.
 */
using System.Threading.Tasks;
using MELRAVAN.Common.Json;
using Serilog;
using ILogger = Serilog.ILogger;


namespace MELRAVAN.Common.Wifi
{
    using System;
    using Newtonsoft.Json;
    using MELRAVAN.Common;
    using Flurl.Http;
    using Flurl.Http.Configuration;

    class LocationManager
    {
        public static Task<bool> IsLocationEnabled()
        {
            return Task.FromResult(true);
        }

        // Get Location
        public static Task<LocationData> GetLocation()
        {
            return Task.FromResult<LocationData>(null);
        }

        // Calculate Distance between two locations
        public static double CalculateDistance(LocationData loc1, LocationData loc2)
        {
            // Both arguments must be non-null. Degrees become radians by multiplying by π/180.
            double lat1 = loc1.Latitude * Math.PI / 180;
            double lat2 = loc2.Latitude * Math.PI / 180;
            double deltaLat = (loc2.Latitude - loc1.Latitude) * Math.PI / 180;
            double deltaLon = (loc2.Longitude - loc1.Longitude) * Math.PI / 180;

            double a = Math.Sin(deltaLat / 2) * Math.Sin(deltaLat / 2) +
                       Math.Cos(lat1) * Math.Cos(lat2) *
                       Math.Sin(deltaLon / 2) * Math.Sin(deltaLon / 2);
            double c = 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));

            // For example, two points one degree of latitude apart on the same meridian give c ≈
            // 0.017453 and about 111,319 m.
            return 6378137 * c; // Earth's equatorial radius in meters
        }
    }


}
