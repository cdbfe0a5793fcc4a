/*
 * Holds a departure and an arrival airport with their positions and a cruise altitude, and writes
 * them as a two-waypoint AceXML flight plan file. The IFR and VFR methods differ only in the
 * FPType text they pass to the shared writer. The writer names the file with a new GUID in the
 * configuration directory from Definitions, then sets fileExists and fileWritten. DeleteFile
 * removes the last written file, and Definitions also deletes every .pln file in that directory
 * when it starts.
 */
using System;

using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using System.Text;


namespace ValvaRio
{
	public class AiFlightPlan
	{

		public uint objectId;
		public int errorcount;
		public String flightPlanFile;

		public String aicao;
		public double aplat;
		public double aplon;
		public double apalt;

		public String dicao;
		public double dplat;
		public double dplon;
		public double dpalt;
		public int cruiseAlt;
		public bool fileExists;
		public int delErrorCount;

		public DateTime fileWritten;

		/// <summary>
		/// Only stores the two airports as given; no file is written until one of the write methods
		/// is called.
		/// </summary>
		public AiFlightPlan(String dicao, double dplat, double dplon, double dpalt, String aicao, double aplat, double aplon, double apalt, int cruiseAlt) {
			this.dicao = dicao;
			this.dplat = dplat;
			this.dplon = dplon;
			this.dpalt = dpalt;
			this.aicao = aicao;
			this.aplat = aplat;
			this.aplon = aplon;
			this.apalt = apalt;
			this.cruiseAlt = cruiseAlt;
		}

		public void writeIFRPlanToFile() {
			writePlanToFile("IFR");
		}

		public void writeVFRPlanToFile() {
			writePlanToFile("VFR");
		}

		private void writePlanToFile(String fpType) {
			// Each call picks a new GUID name, so a second write creates a second file and
			// flightPlanFile then points only at the newest one.
			flightPlanFile = Path.Combine(Definitions.Instance.configDirectory, Guid.NewGuid().ToString()+".pln");		
			// Passing false overwrites rather than appends, and the using block closes the file
			// before the flags below are set, so an exception during writing leaves fileExists and
			// fileWritten unchanged.
			using(StreamWriter fp = new StreamWriter(flightPlanFile, false, Encoding.UTF8))
			{

				fp.WriteLine("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
				fp.WriteLine("<SimBase.Document Type=\"AceXML\" version=\"1,0\">");
				fp.WriteLine("<Descr>AceXML Document</Descr>");
				fp.WriteLine("<FlightPlan.FlightPlan>");
				fp.WriteLine("    <Title>"+dicao+" to "+aicao+"</Title>");
				fp.WriteLine("    <FPType>"+fpType+"</FPType>");
				// A cruise altitude of zero or below falls back to 30000, e.g. cruiseAlt 0 writes
				// <CruisingAlt>30000</CruisingAlt>.
				fp.WriteLine("    <CruisingAlt>"+((cruiseAlt > 0)?cruiseAlt:30000)+"</CruisingAlt>");
				fp.WriteLine("    <DepartureID>"+dicao+"</DepartureID>");
				fp.WriteLine("    <DepartureLLA>"+getlatLonStr(dplat, dplon, Math.Round(dpalt,1))+"</DepartureLLA>");
				fp.WriteLine("    <DestinationID>"+aicao+"</DestinationID>");
				fp.WriteLine("    <DestinationLLA>"+getlatLonStr(aplat, aplon, Math.Round(apalt,1))+"</DestinationLLA>");
				fp.WriteLine("    <DepartureName>"+dicao+"</DepartureName>");
				fp.WriteLine("    <DestinationName>"+aicao+"</DestinationName>");
				fp.WriteLine("    <Descr>LLTX temp plan</Descr>");
				fp.WriteLine("        <ATCWaypoint id=\""+dicao+"\">");
				fp.WriteLine("        <ATCWaypointType>Airport</ATCWaypointType>");
				fp.WriteLine("        <WorldPosition>"+getlatLonStr(dplat, dplon, Math.Round(dpalt,1))+"</WorldPosition>");
				fp.WriteLine("        <ICAO>");
				fp.WriteLine("        <ICAOIdent>"+dicao+"</ICAOIdent>");
				fp.WriteLine("        </ICAO>");
				fp.WriteLine("        </ATCWaypoint>");
				fp.WriteLine("        <ATCWaypoint id=\""+aicao+"\">");
				fp.WriteLine("        <ATCWaypointType>Airport</ATCWaypointType>");
				fp.WriteLine("        <WorldPosition>"+getlatLonStr(aplat, aplon, Math.Round(apalt,1))+"</WorldPosition>");
				fp.WriteLine("        <ICAO>");
				fp.WriteLine("        <ICAOIdent>"+aicao+"</ICAOIdent>");
				fp.WriteLine("        </ICAO>");
				fp.WriteLine("        </ATCWaypoint>");
				fp.WriteLine("</FlightPlan.FlightPlan>");
				fp.WriteLine("</SimBase.Document>");
			}	
			fileExists = true;
			fileWritten = DateTime.Now;
		}

		/// <summary>
		/// Builds the position text for the LLA and WorldPosition elements: for each axis a
		/// hemisphere letter, whole degrees, whole minutes and truncated seconds, then a plus sign
		/// and the altitude as a whole number padded to six digits with .00 appended. For lat
		/// -33.5, lon 151.25, alt 21.4 it returns S33° 30' 0",E151° 15' 0",+000021.00.
		/// </summary>
		private String getlatLonStr(double lat, double lon, double alt) {
			String latS = "";
			String lonS = "";
			String altS = "";

			if (lat >= 0){
				latS = "N";
			} else {
				lat = Math.Abs(lat);
				latS = "S";
			}

			// Seconds are truncated, not rounded, so any fraction of a second is dropped.
			double degrees = Math.Truncate(lat);
			double minutes = 60 * (lat - degrees);
			double wholeMinutes = Math.Truncate(minutes);
			double seconds = Math.Truncate(60 * (minutes - wholeMinutes));

			latS += degrees +"° "+wholeMinutes+"' "+seconds+"\"";


			if (lon >= 0){
				lonS = "E";
			}else{
				lon = Math.Abs(lon);
				lonS = "W";
			}

			degrees = Math.Truncate(lon);
			minutes = 60 * (lon - degrees);
			wholeMinutes = Math.Truncate(minutes);
			seconds = Math.Truncate(60 * (minutes - wholeMinutes));

			lonS += degrees +"° "+wholeMinutes+"' "+seconds+"\"";

			// The altitude is truncated to whole units before padding, so the caller's rounding to
			// one decimal never shows in the output.
			altS = ""+Math.Truncate(alt);

			while( altS.Length < 6){
				altS = "0"+altS;
			}
			altS += ".00";


			return latS +","+lonS +",+"+ altS;
		}

		/// <summary>
		/// Clears fileExists once the file is gone or deleted, and a null flightPlanFile makes
		/// File.Exists return false, so that call just clears the flag. A failed delete leaves the
		/// flag set and adds to delErrorCount, which is never reset here. Once more than ten calls
		/// have failed, fileExists is cleared anyway and the file stays on disk.
		/// </summary>
		public void DeleteFile() {
			try {
				if( File.Exists(flightPlanFile) ) {
					File.Delete(flightPlanFile);
				}
				fileExists = false;
			} catch {
				delErrorCount += 1;
			}
			if (delErrorCount > 10) {
				fileExists = false;
			}
		}
	}
}
