/*
 * Keeps scanned airports in a SQLite table keyed by ICAO and creates the table on construction if
 * it is absent. Each method runs one statement on the base class's connection, and Command binds
 * the ICAO as @icao.
 */
using System;
using System.Data.SQLite;

namespace ValvaRio.Database
{
	/// <summary>
	/// The airports table of LTD_AP_DB.sqlite, one row an ICAO.
	/// </summary>
	public class GateInformationDbHandler : SQLiteDbHandler
	{
		public GateInformationDbHandler(SQLiteConnection dbConnection) : base(dbConnection)
		{
			// IF NOT EXISTS keeps an existing table and its rows, so constructing a handler never
			// clears data.
			ExecuteNonQuery("CREATE TABLE IF NOT EXISTS airports (icao TEXT PRIMARY KEY, latitude REAL, longitude REAL, altitude REAL)");
		}

		private SQLiteCommand Command(String sql, string icao)
		{
			var command = new SQLiteCommand(sql, m_dbConnection);
			command.Parameters.AddWithValue("@icao", icao);
			return command;
		}

		public int GetNumberOfAirports()
		{
			// SQLite returns COUNT(*) as a 64-bit integer, hence Convert.ToInt32.
			using (var command = new SQLiteCommand("SELECT COUNT(*) FROM airports", m_dbConnection))
				return Convert.ToInt32(command.ExecuteScalar());
		}

		public void ClearDatabase()
		{
			ExecuteNonQuery("DELETE FROM airports");
		}

		public void AddAirport(AirportInformation airport)
		{
			// An ICAO that is already present overwrites its row instead of failing on the primary
			// key.
			using (var command = Command("INSERT OR REPLACE INTO airports (icao, latitude, longitude, altitude) VALUES (@icao, @latitude, @longitude, @altitude)", airport.icao))
			{
				command.Parameters.AddWithValue("@latitude", airport.latitude);
				command.Parameters.AddWithValue("@longitude", airport.longitude);
				command.Parameters.AddWithValue("@altitude", airport.altitude);
				command.ExecuteNonQuery();
			}
		}

		public void DeleteAirport(string icao)
		{
			using (var command = Command("DELETE FROM airports WHERE icao = @icao", icao))
				command.ExecuteNonQuery();
		}

		/// <summary>
		/// Null when the ICAO is not in the table.
		/// </summary>
		public AirportInformation GetAirport(string icao)
		{
			using (var command = Command("SELECT * FROM airports WHERE icao = @icao", icao))
			using (SQLiteDataReader reader = command.ExecuteReader())
			{
				// The ICAO is the primary key, so at most one row matches and one Read suffices.
				if (!reader.Read())
					return null;
				AirportInformation airport = new AirportInformation();
				airport.icao = getStringField(reader, "icao");
				airport.latitude = getDoubleField(reader, "latitude");
				airport.longitude = getDoubleField(reader, "longitude");
				airport.altitude = getDoubleField(reader, "altitude");
				return airport;
			}
		}
	}
}
