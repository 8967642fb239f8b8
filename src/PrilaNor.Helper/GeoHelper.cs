/*
 * Spherical-earth geometry for positions given in degrees. It gives the haversine distance in
 * meters or nautical miles. Its runway test turns a position's distance and bearing from the
 * threshold into along-track and cross-track offsets in feet.
 */
using System;

namespace PrilaNor.Helper
{
    /// <summary>
    /// Great-circle distances and the runway test (runway sizes in feet).
    /// </summary>
    public static class GeoHelper
    {
        /// <summary>
        /// Mean earth radius; every distance here assumes a perfect sphere of this size.
        /// </summary>
        private const double EarthRadiusMeters = 6371008.8;
        private const double MetersPerNauticalMile = 1852.0;
        private const double MetersPerFoot = 0.3048;

        /// <summary>Distance in meters between two positions (haversine).</summary>
        public static double CalculateDistance(double lat1, double lon1, double lat2, double lon2)
        {
            double dLat = ToRadians(lat2 - lat1);
            double dLon = ToRadians(lon2 - lon1);
            double a = Math.Sin(dLat / 2) * Math.Sin(dLat / 2) +
                       Math.Cos(ToRadians(lat1)) * Math.Cos(ToRadians(lat2)) * Math.Sin(dLon / 2) * Math.Sin(dLon / 2);
            // Gives the central angle times the radius; e.g. two points one degree of latitude
            // apart come out at about 111195 m, about 60.04 NM.
            return EarthRadiusMeters * 2 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1 - a));
        }

        /// <summary>Distance in nautical miles between two positions.</summary>
        public static double HaversineDistanceNM(double lat1, double lon1, double lat2, double lon2) =>
            CalculateDistance(lat1, lon1, lat2, lon2) / MetersPerNauticalMile;

        /// <summary>
        /// Inclusive, so a point exactly distanceNM away counts as within.
        /// </summary>
        public static bool IsWithinDistanceOf(double lat1, double lon1, double lat2, double lon2, double distanceNM) =>
            HaversineDistanceNM(lat1, lon1, lat2, lon2) <= distanceNM;

        /// <summary>
        /// Whether a position lies on the runway; gives its distances past the threshold and right of the centerline.
        /// </summary>
        public static bool IsOnRunway(double latitude, double longitude, double thresholdLatitude, double thresholdLongitude,
            double runwayTrueBearing, double runwayLength, double runwayWidth,
            out double alongTrack, out double crossTrack, double displacedThreshold = 0)
        {
            // Converted to feet to match runwayLength and runwayWidth.
            double distance = CalculateDistance(thresholdLatitude, thresholdLongitude, latitude, longitude) / MetersPerFoot;
            double angle = ToRadians(InitialBearing(thresholdLatitude, thresholdLongitude, latitude, longitude) - runwayTrueBearing);
            // Example: a point 1000 ft from the threshold at 10 degrees right of the runway
            // bearing gives alongTrack about 985 ft and crossTrack about 174 ft; positive
            // crossTrack is right, because bearings grow clockwise.
            alongTrack = distance * Math.Cos(angle);
            crossTrack = distance * Math.Sin(angle);
            // Offsets are measured from the given threshold, so with a displaced threshold d the
            // window runs from -d to length - d, and crossTrack may reach half the width either
            // side.
            return alongTrack >= -displacedThreshold
                   && alongTrack <= runwayLength - displacedThreshold
                   && Math.Abs(crossTrack) <= runwayWidth / 2;
        }

        private static double InitialBearing(double lat1, double lon1, double lat2, double lon2)
        {
            double phi1 = ToRadians(lat1), phi2 = ToRadians(lat2), dLon = ToRadians(lon2 - lon1);
            double y = Math.Sin(dLon) * Math.Cos(phi2);
            double x = Math.Cos(phi1) * Math.Sin(phi2) - Math.Sin(phi1) * Math.Cos(phi2) * Math.Cos(dLon);
            // Adding 360 before the modulo maps Atan2's -180..180 degrees into 0..360.
            return (Math.Atan2(y, x) * 180 / Math.PI + 360) % 360;
        }

        private static double ToRadians(double degrees) => degrees * Math.PI / 180;
    }
}
