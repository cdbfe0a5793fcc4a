/*
 * A mutable position and state record for one aircraft or point: coordinates, attitude, speed and
 * ground flags, with a title and a separate Name. GeoCalc reads Latitude, Longitude and Altitude
 * from it and builds its results by cloning, so every other field of the source carries over.
 */
namespace ValvaRio
{
    public class GeoLocation
    {
        public string Title { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double Altitude { get; set; }
        public double Pitch { get; set; }
        public double Bank { get; set; }
        public double Heading { get; set; }
        public double Speed { get; set; }
        public double Wingspan { get; set; }
        public long OnGround { get; set; }
        public bool ParkingBrakeOn { get; set; }
        public string Name { get; set; }

        public GeoLocation(double lat, double lon)
        {
            // Only this constructor sets ParkingBrakeOn; the three-argument one leaves it false.
            Latitude = lat;
            Longitude = lon;
            ParkingBrakeOn = true;
        }

        public GeoLocation(double lat, double lon, double alt)
        {
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
        }

        public GeoLocation(string title, double lat, double lon, double alt, double pitch, double bank, double heading, double speed, double wingspan, long OnGround, bool ParkingBrakeOn)
        {
            Title = title;
            Latitude = lat;
            Longitude = lon;
            Altitude = alt;
            Pitch = pitch;
            Bank = bank;
            Heading = heading;
            Speed = speed;
            Wingspan = wingspan;
            this.OnGround = OnGround;
            this.ParkingBrakeOn = ParkingBrakeOn;
        }

        public GeoLocation clone()
        {
            // Name is not a constructor parameter, so it is copied through the object initializer.
            return new GeoLocation(Title, Latitude, Longitude, Altitude, Pitch, Bank, Heading, Speed, Wingspan, OnGround, ParkingBrakeOn) { Name = Name };
        }
    }
}
