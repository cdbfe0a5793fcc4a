/*
 * Spherical-earth navigation helpers: projecting a point along a bearing, surface and 3D
 * distances, rhumb-line bearings, left/right tests, signed angle differences, and piecewise
 * conversions of ground speed to indicated airspeed by altitude. All methods are static and keep
 * no state. Angles enter in degrees except in GetAngleBetweenRadians, and DegreesToRadians,
 * RadiansToDegrees and ToBearing convert for the rest. Distances come in two units:
 * FindPointAtDistanceFrom has a nautical-mile form and a feet form that converts through
 * Definitions.NmInFeet, while distanceFeet and absoluteDistanceFeet return feet.
 */
using System;
namespace ValvaRio
{
    class GeoCalc
    {
        /// <summary>
        /// The distance is in nautical miles, since it is divided by the Earth radius in nautical
        /// miles.
        /// </summary>
        public static GeoLocation FindPointAtDistanceFrom(GeoLocation startPoint, double initialBearingDegrees, double distanceNm)
        {
            double initialBearingRadians = DegreesToRadians(initialBearingDegrees);
            const double EarthRadiusNm = 3440;
            // Angular distance in radians is arc length over radius; for example 60 nm gives 60 /
            // 3440 ≈ 0.01744 rad, about 1 degree.
            double angularDistance = distanceNm / EarthRadiusNm;
            double sinc = Math.Sin(angularDistance);
            double cosc = Math.Cos(angularDistance);

            double lat1 = DegreesToRadians(startPoint.Latitude);
            double lon1 = DegreesToRadians(startPoint.Longitude);

            double cosLat1 = Math.Cos(lat1);
            double sinLat1 = Math.Sin(lat1);

            // Great-circle destination formula. With bearing 0 the Atan2 term below is 0, so only
            // latitude moves: from the equator, 60 nm north gives about 1 degree of latitude.
            double latitudeResult = Math.Asin((sinLat1 * cosc) + (cosLat1 * sinc * Math.Cos(initialBearingRadians)));
            // The longitude offset is added to lon1 as is, and the sum is not wrapped into
            // -180..180.
            double longitudeResult = lon1 + Math.Atan2(Math.Sin(initialBearingRadians) * sinc * cosLat1, cosc - (sinLat1 * Math.Sin(latitudeResult)));
            // Cloning keeps the start point's altitude, heading, title and other fields, and only
            // latitude and longitude are replaced.
            GeoLocation newLoc = startPoint.clone();
            newLoc.Latitude = RadiansToDegrees(latitudeResult);
            newLoc.Longitude = RadiansToDegrees(longitudeResult);

            return newLoc;

        }

        public static GeoLocation FindPointAtDistanceFrom(GeoLocation startPoint, double initialBearingDegrees, double distanceFeet, double altitudeOffsetFeet)
        {
            // With four arguments the distance is in feet, so it is divided by
            // Definitions.NmInFeet before the nautical-mile overload runs. The altitude offset is
            // then added to the copied start altitude, so a negative offset places the point
            // lower.
            var newgeo = FindPointAtDistanceFrom(startPoint, initialBearingDegrees, distanceFeet / Definitions.NmInFeet);
            newgeo.Altitude = newgeo.Altitude + altitudeOffsetFeet;

            return newgeo;
        }
        public static double GetIasFromGs(double groundSpeed, double altitudeFeet)
        {
            // Divides ground speed by an altitude factor that grows linearly within each 5000 ft
            // band, with each band having its own start value and slope. Example: 7000 ft gives
            // 1.10 + 0.018 * 2 = 1.136, so 300 becomes about 264.1.
            double mod = 1.0;
            // below 5000
            if (altitudeFeet <= 5000)
            {
                mod = 1 + (0.020 * (altitudeFeet / 1000));
            }
            if (altitudeFeet > 5000 && altitudeFeet <= 10000)
            {
                mod = 1.10 + (0.018 * ((altitudeFeet - 5000) / 1000));
            }
            if (altitudeFeet > 10000 && altitudeFeet <= 15000)
            {
                mod = 1.17 + (0.018 * ((altitudeFeet - 10000) / 1000));
            }
            if (altitudeFeet > 15000 && altitudeFeet <= 20000)
            {
                mod = 1.26 + (0.022 * ((altitudeFeet - 15000) / 1000));
            }
            if (altitudeFeet > 20000 && altitudeFeet <= 25000)
            {
                mod = 1.37 + (0.026 * ((altitudeFeet - 20000) / 1000));
            }
            if (altitudeFeet > 25000 && altitudeFeet <= 30000)
            {
                mod = 1.50 + (0.028 * ((altitudeFeet - 25000) / 1000));
            }
            if (altitudeFeet > 30000 && altitudeFeet <= 35000)
            {
                mod = 1.64 + (0.030 * ((altitudeFeet - 30000) / 1000));
            }
            if (altitudeFeet > 35000 && altitudeFeet <= 40000)
            {
                mod = 1.79 + (0.046 * ((altitudeFeet - 35000) / 1000));
            }
            if (altitudeFeet > 40000 && altitudeFeet <= 45000)
            {
                mod = 2.02 + (0.066 * ((altitudeFeet - 40000) / 1000));
            }
            if (altitudeFeet > 45000 && altitudeFeet <= 50000)
            {
                mod = 2.35 + (0.092 * ((altitudeFeet - 45000) / 1000));
            }
            return groundSpeed / mod;
        }

        // airspeed correction for P3D default atmosphere
        public static double GetIasFromGsDefault(double groundSpeed, double altitudeFeet)
        {
            // Matches GetIasFromGs except in the lowest two bands, where the first slope is 0.016
            // and the second band starts at 1.08, so the factor is 1.08 at 5000 ft from both
            // sides. Example: 3000 ft gives 1.048, so 200 becomes about 190.8.
            double mod = 1.0;
            // below 5000
            if (altitudeFeet <= 5000)
            {
                mod = 1 + (0.016 * (altitudeFeet / 1000));
            }
            if (altitudeFeet > 5000 && altitudeFeet <= 10000)
            {
                mod = 1.08 + (0.018 * ((altitudeFeet - 5000) / 1000));
            }
            if (altitudeFeet > 10000 && altitudeFeet <= 15000)
            {
                mod = 1.17 + (0.018 * ((altitudeFeet - 10000) / 1000));
            }
            if (altitudeFeet > 15000 && altitudeFeet <= 20000)
            {
                mod = 1.26 + (0.022 * ((altitudeFeet - 15000) / 1000));
            }
            if (altitudeFeet > 20000 && altitudeFeet <= 25000)
            {
                mod = 1.37 + (0.026 * ((altitudeFeet - 20000) / 1000));
            }
            if (altitudeFeet > 25000 && altitudeFeet <= 30000)
            {
                mod = 1.50 + (0.028 * ((altitudeFeet - 25000) / 1000));
            }
            if (altitudeFeet > 30000 && altitudeFeet <= 35000)
            {
                mod = 1.64 + (0.030 * ((altitudeFeet - 30000) / 1000));
            }
            if (altitudeFeet > 35000 && altitudeFeet <= 40000)
            {
                mod = 1.79 + (0.046 * ((altitudeFeet - 35000) / 1000));
            }
            if (altitudeFeet > 40000 && altitudeFeet <= 45000)
            {
                mod = 2.02 + (0.066 * ((altitudeFeet - 40000) / 1000));
            }
            if (altitudeFeet > 45000 && altitudeFeet <= 50000)
            {
                mod = 2.35 + (0.092 * ((altitudeFeet - 45000) / 1000));
            }
            return groundSpeed / mod;
        }

        public static double GetIasFromGsNew(double groundSpeed, double altitudeFeet)
        {
            // Builds the factor by accumulation rather than from a table. Each 5000 ft band fully
            // passed adds levelMult to mod, and levelMult then grows by a step. The band holding
            // the altitude adds levelMult / 5 per 1000 ft, which keeps the factor continuous
            // across band edges. The running factor is 1.10, 1.21, 1.33, 1.47, 1.64, 1.85, 2.11,
            // 2.44 and 2.87 at 5000, 10000 and so on up to 45000 ft; 7000 ft gives 1.10 + 0.022 *
            // 2 = 1.144.
            double mod = 1.0;
            double levelMult = 0.10;
            // below 5000
            if (altitudeFeet <= 5000)
            {
                mod += ((levelMult / 5.0) * (altitudeFeet / 1000));
                return groundSpeed / mod;
            }
            mod += levelMult;
            levelMult += 0.01;
            // Each band returns once it holds the altitude, so no higher band is added.
            if (altitudeFeet > 5000 && altitudeFeet <= 10000)
            {
                mod += ((levelMult / 5.0) * ((altitudeFeet - 5000) / 1000));
                return groundSpeed / mod;
            }
            mod += levelMult;
            levelMult += 0.01;
            if (altitudeFeet > 10000 && altitudeFeet <= 15000)
            {
                mod += ((levelMult / 5.0) * ((altitudeFeet - 10000) / 1000));
                return groundSpeed / mod;
            }
            mod += levelMult;
            levelMult += 0.02;
            if (altitudeFeet > 15000 && altitudeFeet <= 20000)
            {
                mod += ((levelMult / 5.0) * ((altitudeFeet - 15000) / 1000));
                return groundSpeed / mod;
            }
            mod += levelMult;
            levelMult += 0.03;
            if (altitudeFeet > 20000 && altitudeFeet <= 25000)
            {
                mod += ((levelMult / 5.0) * ((altitudeFeet - 20000) / 1000));
                return groundSpeed / mod;
            }
            mod += levelMult;
            levelMult += 0.04;
            if (altitudeFeet > 25000 && altitudeFeet <= 30000)
            {
                mod += ((levelMult / 5.0) * ((altitudeFeet - 25000) / 1000));
                return groundSpeed / mod;
            }
            mod += levelMult;
            levelMult += 0.05;
            if (altitudeFeet > 30000 && altitudeFeet <= 35000)
            {
                mod += ((levelMult / 5.0) * ((altitudeFeet - 30000) / 1000));
                return groundSpeed / mod;
            }
            mod += levelMult;
            levelMult += 0.07;
            if (altitudeFeet > 35000 && altitudeFeet <= 40000)
            {
                mod += ((levelMult / 5.0) * ((altitudeFeet - 35000) / 1000));
                return groundSpeed / mod;
            }
            mod += levelMult;
            levelMult += 0.1;
            if (altitudeFeet > 40000 && altitudeFeet <= 45000)
            {
                mod += ((levelMult / 5.0) * ((altitudeFeet - 40000) / 1000));
                return groundSpeed / mod;
            }
            mod += levelMult;
            levelMult += 0.15;
            if (altitudeFeet > 45000 && altitudeFeet <= 50000)
            {
                mod += ((levelMult / 5.0) * ((altitudeFeet - 45000) / 1000));
            }
            return groundSpeed / mod;
        }

        public static double distanceFeet(GeoLocation loc1, GeoLocation loc2)
        {
            // Surface distance only; altitudes are ignored.
            return distanceFeet(loc1.Latitude, loc1.Longitude, loc2.Latitude, loc2.Longitude);
        }

        public static double absoluteDistanceFeet(GeoLocation loc1, GeoLocation loc2)
        {
            var dxy = distanceFeet(loc1.Latitude, loc1.Longitude, loc2.Latitude, loc2.Longitude);
            // The surface distance and the altitude difference are combined by Pythagoras, with
            // Altitude treated as feet. For example, 3000 ft apart horizontally and 4000 ft
            // vertically give 5000 ft.
            var dz = Math.Abs(loc1.Altitude - loc2.Altitude);
            return Math.Sqrt(dxy * dxy + dz * dz);
        }

        /// <summary>
        /// Spherical law of cosines giving statute miles (degrees * 60 * 1.1515) and then feet;
        /// Acos is sensitive to rounding at very short distances, so its argument is capped at 1.
        /// </summary>
        public static double distanceFeet(double lat1, double lon1, double lat2, double lon2)
        {
            var theta = lon1 - lon2;
            var distance = Math.Acos(Math.Min(1.0, Math.Sin(DegreesToRadians(lat1)) * Math.Sin(DegreesToRadians(lat2)) + Math.Cos(DegreesToRadians(lat1)) * Math.Cos(DegreesToRadians(lat2)) * Math.Cos(DegreesToRadians(theta))));
            // Worked value: two points one degree of latitude apart on the same meridian give 1 *
            // 60 * 1.1515 * 5280 ≈ 364,795 ft.
            return RadiansToDegrees(distance) * 60 * 1.1515 * 5280;
        }
        public static double degreeBearing(GeoLocation loc1, GeoLocation loc2)
        {
            return degreeBearing(loc1.Latitude, loc1.Longitude, loc2.Latitude, loc2.Longitude);
        }

        public static double degreeBearing(double lat1, double lon1, double lat2, double lon2)
        {
            // Rhumb-line bearing. dPhi is the difference of Mercator latitudes ln(tan(pi/4 +
            // lat/2)), and Atan2 of the longitude difference against dPhi gives the constant
            // course, which ToBearing maps into 0..360. Identical points give Atan2(0, 0) = 0, so
            // the bearing is 0.
            var dLon = DegreesToRadians(lon2 - lon1);
            var dPhi = Math.Log(Math.Tan(DegreesToRadians(lat2) / 2 + Math.PI / 4) / Math.Tan(DegreesToRadians(lat1) / 2 + Math.PI / 4));
            // A longitude difference over 180 degrees is replaced by the shorter way round: from
            // 179 to -179 dLon is -358 degrees, becomes +2, and the bearing points east.
            if (Math.Abs(dLon) > Math.PI)
                dLon = dLon > 0 ? -(2 * Math.PI - dLon) : (2 * Math.PI + dLon);
            return ToBearing(Math.Atan2(dLon, dPhi));
        }

        public static bool isLeft(double heading, double bearing)
        {
            // True when bearing lies in the half-circle counterclockwise of heading, with both in
            // 0..360. For heading 90, bearing 30 is left directly, bearing 300 is left because it
            // exceeds heading + 180 = 270, and bearing 120 is not. For a heading over 180, such as
            // 270, left means strictly between 90 and 270.
            if (heading <= 180)
            {
                if (bearing < heading)
                    return true;
                double checkval = heading - 180;
                // For heading 180, checkval is 0, which is not below 0, so only bearings under 180
                // count as left.
                if(checkval < 0)
                {
                    checkval += 360;
                    if (bearing > checkval)
                        return true;
                }
            }
            else if (bearing < heading && bearing > heading - 180)
            {
                return true;
            }
            return false;
        }

        public static double DegreesToRadians(double degrees)
        {
            return degrees * (Math.PI / 180.0);
        }

        public static double RadiansToDegrees(double radians)
        {
            return radians * (180.0 / Math.PI);
        }

        public static double ToBearing(double radians)
        {
            // convert radians to degrees (as bearing: 0...360)
            return (RadiansToDegrees(radians) + 360) % 360;
        }

        public static double GetAngleBetween360(double bearingA, double bearingB)
        {
            // Signed difference B - A, with a single 360 wrap when it passes ±360. Bearings
            // already in 0..360 return the difference unchanged; for example A = 350 and B = 10
            // give -340.
            double diff = bearingB - bearingA;
            if (diff > 360)
                diff -= 360;
            if (diff < -360)
                diff += 360;
            return diff;
        }

        // must be in degrees
        public static double GetAngleBetween(double bearingA, double bearingB)
        {
            // Signed shortest turn from A to B in -180..180, positive meaning clockwise. For A =
            // 350 and B = 10, diff is -340, the magnitude is over 180 and B is below A, so the
            // result is 360 - 340 = 20. For A = 10 and B = 350, diff is 340 with B above A, giving
            // 340 - 360 = -20.
            var diff = bearingB - bearingA;
            var angle = Math.Abs(diff);
            if (angle > 180)
            {
                if (bearingB > bearingA)
                    return angle - 360;

                return 360 - angle;
            }
            else
            {
                // An exact half turn is always reported as +180, whichever sign diff has.
                if (angle == 180)
                    return angle;

                return diff;
            }
        }

        public static double GetAngleBetweenRadians(double angleA, double angleB)
        {
            // Same rule as GetAngleBetween with pi and 2 pi in place of 180 and 360, so the result
            // lies in -pi..pi and an exact half turn returns +pi.
            var diff = angleB - angleA;
            var angle = Math.Abs(diff);
            if (angle > Math.PI)
            {
                if (angleB > angleA)
                    return angle - (2.0*Math.PI);

                return (2.0 * Math.PI) - angle;
            }
            else
            {
                if (angle == Math.PI)
                    return angle;

                return diff;
            }
        }
    }
}
