/*
 * Wraps one SQL Server connection held in a field. verbindenSQLServer opens it with a SQL login
 * and must run before ausfuehrenAbfrage, which returns each result row as an ArrayList of column
 * values. trennenSQLServer closes the last reader and the connection.
 */
namespace WebshopExport {
	using System.Data.SqlClient;
	using System.Collections;
	
	public class Datenbank {
		private SqlConnection verbindungDatenbank;
		private SqlDataReader sqlDataReader;
		
		public ArrayList ausfuehrenAbfrage(string statement, int timeout) {
			SqlCommand sqlBefehl = new SqlCommand(statement, this.verbindungDatenbank);
			sqlBefehl.CommandTimeout = timeout;
			// The reader is kept in a field so that trennenSQLServer can still close it if reading
			// stops with an exception.
			this.sqlDataReader = sqlBefehl.ExecuteReader();
			ArrayList zeilen = new ArrayList();
			while (this.sqlDataReader.Read()) {
				ArrayList daten = new ArrayList();
				for (int i = 0; (i < this.sqlDataReader.FieldCount); i = (i + 1)) {
					daten.Add(this.sqlDataReader.GetValue(i));
				}
				// A row comes out empty only when the result has zero columns, so this drops such
				// rows.
				if ((daten.Count != 0)) {
					zeilen.Add(daten);
				}
			}
			this.sqlDataReader.Close();
			return zeilen;
		}
		
		public void verbindenSQLServer(string sqlServer, string benutzername, string passwort) {
			this.verbindungDatenbank = new SqlConnection();
			this.verbindungDatenbank.ConnectionString = ("Data Source=" 
							+ (sqlServer + (";User ID=" + benutzername)) 
							+ ";Password=" + passwort);
			this.verbindungDatenbank.Open();
		}
		
		public void trennenSQLServer() {
			try {
				if ((this.sqlDataReader != null)) {
					this.sqlDataReader.Close();
				}
			}
			catch {
				throw;
			}
			finally {
				if ((this.verbindungDatenbank != null)) {
					this.verbindungDatenbank.Close();
				}
			}
		}
		
		
		public bool pruefenSQLServerVerbunden() {
			return ((this.verbindungDatenbank != null) 
						&& (this.verbindungDatenbank.State 
							== System.Data.ConnectionState.Open));
		}
	}
}
