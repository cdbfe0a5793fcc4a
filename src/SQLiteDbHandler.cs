/*
 * Base for database handlers that share one open SQLite connection passed in by the caller. It
 * runs SQL text without results and opens and commits transactions with plain SQL statements. It
 * also doubles single quotes for text placed in SQL literals, and reads reader columns into
 * strings, ints, doubles or dates with fallback values for empty fields.
 */
using System;
using System.Data.SQLite;

namespace ValvaRio
{
	public class SQLiteDbHandler
	{
		protected SQLiteConnection m_dbConnection;
		protected DateTime lastUpdate;


		public SQLiteDbHandler(SQLiteConnection dbConnection)
		{
			m_dbConnection = dbConnection;
		}

		protected void ExecuteNonQuery(String sql) 
		{
			using (var command = new SQLiteCommand(sql, m_dbConnection))
				command.ExecuteNonQuery();
		}

		/// <summary>
		/// Pairs with CommitTransaction on the same connection; statements run between the two
		/// calls are committed together.
		/// </summary>
		public void BeginTransaction()
		{
			ExecuteNonQuery("BEGIN TRANSACTION");
		}

		public void CommitTransaction()
		{
			ExecuteNonQuery("COMMIT");
		}


		/// <summary>
		/// Doubles each single quote so the text fits inside a quoted SQL literal, e.g. O'Hare
		/// becomes O''Hare; null passes through unchanged.
		/// </summary>
		protected string escStr(string source)  {
			if (source == null)
				return source;
			return source.Replace("'", "''");
		}

		/// <summary>
		/// A NULL column comes back as DBNull, whose ToString is empty, so NULL and empty text both
		/// give an empty string.
		/// </summary>
		protected String getStringField(SQLiteDataReader reader, String fieldName)  {
			object value = reader[fieldName];
			if (value != null)
				return value.ToString();
			return "";
		}

		protected String getStringField(SQLiteDataReader reader, int index)  {
			object value = reader[index];
			if (value != null)
				return value.ToString();
			return "";
		}


		/// <summary>
		/// Empty or NULL columns give 0, but text that is not an integer makes int.Parse throw to
		/// the caller.
		/// </summary>
		protected int getIntField(SQLiteDataReader reader, String fieldName)  {
			object value = reader[fieldName];
			if (value != null && value.ToString().Length > 0){
				return int.Parse(value.ToString());
			}
			return 0;
		}

		/// <summary>
		/// Unlike getIntField, text that will not parse is caught here and also gives 0.
		/// </summary>
		protected double getDoubleField(SQLiteDataReader reader, String fieldName)  {
			object value = reader[fieldName];
			if (value != null && value.ToString().Length > 0){
				try{
					return double.Parse(value.ToString());
				}catch{
				}
			}
			return 0;
		}

		/// <summary>
		/// The column lookup sits inside the try, so a missing column, an empty value and text that
		/// will not parse all give DateTime.MinValue.
		/// </summary>
		protected DateTime getDateTimeField(SQLiteDataReader reader,  String fieldName)  {
			try  {
				object value = reader[fieldName];
				if (value != null && value.ToString().Length > 0){
					return DateTime.Parse(value.ToString());
				}
			}catch  {
			}
			return DateTime.MinValue;
		}
	}
}
