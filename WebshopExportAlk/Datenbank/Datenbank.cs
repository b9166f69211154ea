/*
 * Wraps one SQL Server connection. Callers connect first, then run queries that return rows as
 * lists of column values, or statements that return affected-row counts, then disconnect. Both
 * kinds of command use the same connection, so a transaction begun by one statement covers the
 * later ones.
 */
using System.Collections;
using System.Data;
using System.Data.SqlClient;

namespace WebshopExportAlk
{
	/// <nodoc/>
	public class Datenbank
	{
		private SqlConnection verbindungDatenbank;
		/// <summary>
		/// Kept as a field so trennenSQLServer can close a reader left open when reading throws.
		/// </summary>
		private SqlDataReader sqlDataReader;

		/// <nodoc/>
		public ArrayList ausfuehrenAbfrage(string statement, int timeout, params SqlParameter[] parameter)
		{
			SqlCommand sqlCmd = new SqlCommand(statement, verbindungDatenbank);
			// A timeout of 0 lets the command run without a limit.
			sqlCmd.CommandTimeout = timeout;
			sqlCmd.Parameters.AddRange(parameter);
			sqlDataReader = sqlCmd.ExecuteReader();

			// Holds one ArrayList per row, with column values in order; SQL NULLs arrive as
			// DBNull.Value.
			ArrayList rows = new ArrayList();
			while (sqlDataReader.Read())
			{
				ArrayList row = new ArrayList();
				for (int i = 0; i < sqlDataReader.FieldCount; i++)
				{
					row.Add(sqlDataReader.GetValue(i));
				}

				if (row.Count != 0)
				{
					rows.Add(row);
				}
			}
			// The reader must be closed before returning, because the connection cannot run
			// another command while it is open.
			sqlDataReader.Close();
			return rows;
		}

		/// <nodoc/>
		public int ausfuehrenAenderung(string statement, int timeout)
		{
			SqlCommand sqlCmd = new SqlCommand(statement, verbindungDatenbank);
			sqlCmd.CommandTimeout = timeout;

			return sqlCmd.ExecuteNonQuery();
		}

		/// <nodoc/>
		public void verbindenSQLServer(string sqlServer, string benutzername, string passwort)
		{
			this.verbindungDatenbank = new SqlConnection();
			// No database is named, so the login's default database is used.
			this.verbindungDatenbank.ConnectionString = "Data Source=" + sqlServer + ";User ID=" + benutzername + ";Password=" + passwort;
			this.verbindungDatenbank.Open();
		}

		/// <nodoc/>
		public void trennenSQLServer()
		{
			try
			{
				if (this.sqlDataReader != null)
				{
					this.sqlDataReader.Close();
				}
			}
			catch
			{
				throw;
			}
			finally
			{
				if (this.verbindungDatenbank != null)
				{
					this.verbindungDatenbank.Close();
				}
			}
		}

		/// <nodoc/>
		public bool pruefenSQLServerVerbunden()
		{
			return (this.verbindungDatenbank != null && this.verbindungDatenbank.State == ConnectionState.Open);
		}
	}
}
