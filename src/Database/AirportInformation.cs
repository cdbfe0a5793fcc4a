namespace ValvaRio.Database
{
	/// <summary>
	/// One airport of the scanned scenery; latitude and longitude in degrees, altitude in feet.
	/// </summary>
	public class AirportInformation
	{
		public string icao;
		public double latitude;
		public double longitude;
		public double altitude;
	}
}
