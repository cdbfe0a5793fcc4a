/*
 * Provides one shared instance, created on first use, that holds settings for the whole
 * application: unit conversion constants, an en-US number format, a version string, the per-user
 * configuration directory, an open SQLite connection and the hotkey configuration. Creating it
 * prepares the directory, opens the database and hands the connection to the gate information
 * handler, and fixes the log and hotkey file paths. ReadXML must run before hotkeyConfigs is used;
 * it loads the XML file or builds defaults, and WriteXML saves the current object back to the same
 * file.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data.SQLite;
using System.IO;
using System.Xml.Serialization;
using System.Globalization;
using System.Reflection;
using ValvaRio.Database;

namespace ValvaRio
{
	public class Definitions
	{
		/// <summary>
		/// Appended to the configuration folder name built in the constructor.
		/// </summary>
		public static String configDirSuffix = "_P3D_V4";

		public static double NmInFeet = 6076.12;
		public static double NmInMeters = 1852;
		public static double FeetInMeters = 0.3048;
		/// <summary>
		/// Static initializers run in text order, so FeetInMeters must stay above this line; the
		/// result is about 3.28084.
		/// </summary>
		public static double MetersInFeet = 1/FeetInMeters;
		public static double FeetPerSecondInKnots = 0.592484;
		public static double KnotsInFeetPerSecond = 1.6878092;

		private static Definitions instance;
		/// <summary>
		/// The en-US culture gives numberFormat a dot decimal separator whatever the machine's
		/// regional settings are.
		/// </summary>
		public CultureInfo culture;
		public NumberFormatInfo numberFormat;

		public string version;
		private static bool LOG = false;

		private SQLiteConnection m_dbConnection;

		public GateInformationDbHandler gateinfo ;

		public string configDirectory;
		public string hotkeyConfigFile;

		public HotkeyDatabase hotkeyConfigs;

		/// <summary>
		/// Separator array for Capitalize, kept static so it is not rebuilt on each call.
		/// </summary>
		private static char[] sp = new char[] {' '};
		private Definitions ()
		{
			culture = new CultureInfo("en-US");
			numberFormat = culture.NumberFormat;
			// Formats as Major.Minor bBuild, with minor and build padded by make2Digits, e.g.
			// version 1.5.3 gives 1.05 b03.
			version = Assembly.GetEntryAssembly().GetName().Version.Major+"."+make2Digits(Assembly.GetEntryAssembly().GetName().Version.Minor)+" b"+make2Digits(Assembly.GetEntryAssembly().GetName().Version.Build);

			configDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData)+ Path.DirectorySeparatorChar+"MELBETRA_SI"+Path.DirectorySeparatorChar+"ValvaRio"+configDirSuffix;
			// A new directory is simply created. An existing one is cleared of .pln and .hdf files
			// from earlier runs, and any file that cannot be deleted is skipped silently.
			if( !Directory.Exists(configDirectory) ) {
				Directory.CreateDirectory(configDirectory);
			} else {
				DirectoryInfo dirInfo = new DirectoryInfo(configDirectory);
				foreach (FileInfo file in dirInfo.GetFiles("*.pln")) {
					try {
						file.Delete(); 
					} catch {}
				}
				foreach (FileInfo file in dirInfo.GetFiles("*.hdf")) {
					try {
						file.Delete(); 
					} catch {}
				}
			}	

			// The database file lives in configDirectory, so it must be opened only after the
			// directory is ensured above.
			OpenDataBase();

			// The year followed by two-digit month, day, hour, minute and second gives each run
			// started in a different second its own log file.
			logFileName = "ValvaRio_log_"+DateTime.Now.Year+make2Digits(DateTime.Now.Month)+make2Digits(DateTime.Now.Day)+make2Digits(DateTime.Now.Hour)+make2Digits(DateTime.Now.Minute)+make2Digits(DateTime.Now.Second)+".txt";
			logFileName = Path.Combine(configDirectory, logFileName);

			hotkeyConfigFile = Path.Combine(configDirectory, "HotkeyConfigurationClient.xml");
	  }


		/// <summary>
		/// Creates an empty database file when none exists, then keeps the opened connection in
		/// m_dbConnection and shares it with the gate information handler, so that handler relies
		/// on this connection staying open.
		/// </summary>
		public void OpenDataBase() {
			string dbName = Path.Combine(configDirectory, "LTD_AP_DB.sqlite");
			if( !File.Exists(dbName) ) {
				SQLiteConnection.CreateFile(dbName);
			} 

			m_dbConnection = new SQLiteConnection("Data Source="+dbName+";Version=3;");
			m_dbConnection.Open();

			gateinfo = new GateInformationDbHandler(m_dbConnection);
		}
			
		/// <summary>
		/// Creates the instance on first access, so all the directory, database and path setup in
		/// the constructor runs at that moment.
		/// </summary>
		public static Definitions Instance {
			get {
				if (instance == null) {
					instance = new Definitions ();
	        	}
				return instance;
			}
		}

		
		/// <summary>
		/// Pads values below 10 with a leading zero and keeps only the last three characters of
		/// values of 100 or more, e.g. 7 gives 07, 45 gives 45 and 1234 gives 234.
		/// </summary>
		public static string make2Digits(int val) 
		{
			string ret = "" + val;
			if( val < 10 ) {
				ret = "0" + ret;
			}
			if( val >= 100 ) {
				ret = ret.Substring(ret.Length-3);
			}
			return ret;
		}

		/// <summary>
		/// Splits on spaces and drops empty parts, so runs of spaces collapse to one. Each word
		/// longer than one character gets an upper-case first letter and a lower-case rest, and
		/// single characters are kept as they are. For hELLO  wORLD a it returns Hello World a, and
		/// null returns an empty string.
		/// </summary>
		public static string Capitalize(string value)
		{
			string retVal = "";
			if( value != null){
				string[] vals = value.Split(sp, System.StringSplitOptions.RemoveEmptyEntries);
				foreach(string s in vals){
					if( s.Length > 1){
						retVal +=  (s.Substring(0, 1).ToUpper() + s.Substring(1).ToLower() +" ");
					}else{
						retVal +=  (s + " ");
					}
				}
			}

			return retVal.Trim();
		}


		string logFileName;

		/// <summary>
		/// Opens the log in append mode and closes it on every call, so each line is on disk at
		/// once. The millisecond part is not padded, so 5 ms appears as .5.
		/// </summary>
		public void logIt(string s) {
			using (StreamWriter outputFile = new StreamWriter(logFileName, true))
			{
				DateTime now = DateTime.Now;
				outputFile.WriteLine(""+now+"."+now.Millisecond+" : "+s);
			}
		}	    

		/// <summary>
		/// Deserialization errors are not caught here and reach the caller. A missing file or a
		/// null result gives an empty HotkeyDatabase. A missing global hotkey set is seeded with
		/// the digit keys 1 to 9 and 0 as Softkey 1 to Softkey 0 and with R for reverse gear;
		/// softkeys 1 to 4 use REPEAT and the rest NOREPEAT.
		/// </summary>
		public void ReadXML() {
			hotkeyConfigs = null;
			if( File.Exists(hotkeyConfigFile) ) {
				XmlSerializer szer = new XmlSerializer(typeof(HotkeyDatabase));
				using (StreamReader reader = new StreamReader(hotkeyConfigFile))
					hotkeyConfigs = (HotkeyDatabase) szer.Deserialize(reader);
			} 
			if( hotkeyConfigs == null ) {
				hotkeyConfigs = new HotkeyDatabase();
			}
			if( hotkeyConfigs.globalHotkeys == null ) {
				hotkeyConfigs.globalHotkeys = new AircraftHotkeys();
				hotkeyConfigs.globalHotkeys.hotkeys = new List<HotkeyConfig>();
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_1, "Softkey 1", HotkeyConstants.NOMOD, Keys.D1, HotkeyConstants.REPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_2, "Softkey 2", HotkeyConstants.NOMOD, Keys.D2, HotkeyConstants.REPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_3, "Softkey 3", HotkeyConstants.NOMOD, Keys.D3, HotkeyConstants.REPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_4, "Softkey 4", HotkeyConstants.NOMOD, Keys.D4, HotkeyConstants.REPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_5, "Softkey 5", HotkeyConstants.NOMOD, Keys.D5, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_6, "Softkey 6", HotkeyConstants.NOMOD, Keys.D6, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_7, "Softkey 7", HotkeyConstants.NOMOD, Keys.D7, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_8, "Softkey 8", HotkeyConstants.NOMOD, Keys.D8, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_9, "Softkey 9", HotkeyConstants.NOMOD, Keys.D9, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.SOFTKEY_0, "Softkey 0", HotkeyConstants.NOMOD, Keys.D0, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
				hotkeyConfigs.globalHotkeys.hotkeys.Add(new HotkeyConfig(HOTKEY_ACTION.REVERSE_GEAR, "Reverse gear", HotkeyConstants.NOMOD, Keys.R, HotkeyConstants.NOREPEAT, Guid.Empty, "", -1, -1, -1, true));
			}
		}

		/// <summary>
		/// Overwrites the hotkey file with the current hotkeyConfigs, which ReadXML sets.
		/// </summary>
		public void WriteXML() {
			XmlSerializer szer = new XmlSerializer(typeof(HotkeyDatabase));
			StreamWriter writer = new StreamWriter(hotkeyConfigFile);
			szer.Serialize(writer, hotkeyConfigs);
			writer.Close();
		}

	}
}
