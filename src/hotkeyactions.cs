/*
 * PushedAircraft is an aircraft record holding identity, assigned parking and runway, departure
 * time, and offsets from which attachment points are projected along the aircraft heading through
 * GeoCalc. Instances sort by departure time, then by distance. AircraftHotkeys only wraps a list
 * of HotkeyConfig entries.
 */
using System;

namespace ValvaRio
{
    public class PushedAircraft : IComparable<PushedAircraft>
    {
        public UInt32 objectId = 0;
        public GeoLocation currentLoc;
        public string assignedParking;
        public string assignedRunway;
        public string atcId;
        public string airline;
        public string aircraft;
        public double etd;
        public double pushbackOffsetX;
        public double pushbackOffsetY;
        public double pushbackOffsetZ;
        public double staticCgToGround;
        public double staticPitch;
        public double headingDegrees;
        public double distance;
        public double bearing;
        public bool frozen = false;
        public DateTime createTs;
        public PushedAircraft(UInt32 objectId, string atcId)
        {
            this.objectId = objectId;
            this.atcId = atcId;
            createTs = DateTime.Now;
        }

        public string GetRequestString()
        {
            // etd is read as seconds: 390 gives Math.Round(6.5, 0), which rounds half to even, so
            // the request says "departure in 6 minutes."; an etd of 0 or less ends with a plain
            // period.
            string request = atcId + " is " + airline + " " + aircraft + ", at " + assignedParking;
            if (etd > 0)
                request = request + " departure in " + Math.Round(etd / 60, 0) + " minutes.";
            else
                request += ".";
            return request;
        }

        public GeoLocation AttachPoint
        {
            get {
                // pushbackOffsetZ is in feet and is converted to nautical miles for the
                // three-argument FindPointAtDistanceFrom. The point lies that far along
                // headingDegrees from currentLoc, or behind it when negative.
                var nmPushoffsetZ = pushbackOffsetZ / Definitions.NmInFeet;
                return GeoCalc.FindPointAtDistanceFrom(currentLoc, headingDegrees, nmPushoffsetZ);
            }
        }

        public GeoLocation TowBarPoint
        {
            get
            {
                // Same projection as AttachPoint, moved 12.3 feet further along the heading.
                var nmPushoffsetZ = (pushbackOffsetZ + 12.3) / Definitions.NmInFeet;
                return GeoCalc.FindPointAtDistanceFrom(currentLoc, headingDegrees, nmPushoffsetZ);
            }
        }

        int IComparable<PushedAircraft>.CompareTo(PushedAircraft other)
        {
            // This explicit implementation is used when sorting through
            // IComparable<PushedAircraft>: the earlier etd comes first, and equal etd falls back
            // to the smaller distance.
            if (this.etd == other.etd)
                return this.distance.CompareTo(other.distance);
            else
                return this.etd.CompareTo(other.etd);
        }
    }

    //load external hotkeys
    public class AircraftHotkeys
    {
        public System.Collections.Generic.List<HotkeyConfig> hotkeys;
        public AircraftHotkeys()
        {
        }
    }
}
