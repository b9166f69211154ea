/*
 * Reads the Excel file named by the first argument and prints its cells row by row. It then
 * connects to SQL Server with the next three arguments and runs the query given as the fifth. It
 * prints the connection state before and after disconnecting, with each result row in between.
 */
using System;
using System.Collections;

namespace WebshopExportBeispiel
{
	/// <nodoc/>
	public class Program
	{
		/// <nodoc/>
		private static void Main(string[] argumente)
		{
			// Aufruf: mono WebshopExportBeispiel.exe Datei.xlsx Server Benutzername Passwort "SELECT ..."
			object[,] daten = WebshopExport.ExcelReader.lesenExcelDatei(argumente[0]);
			// GetLength(0) gives the row count and GetLength(1) the column count, so each sheet
			// row is printed as one tab-separated line.
			for (int zeile = 0; zeile < daten.GetLength(0); zeile++)
			{
				for (int spalte = 0; spalte < daten.GetLength(1); spalte++)
				{
					Console.Write(daten[zeile, spalte] + "\t");
				}
				Console.WriteLine();
			}

			WebshopExport.Datenbank datenbank = new WebshopExport.Datenbank();
			datenbank.verbindenSQLServer(argumente[1], argumente[2], argumente[3]);
			Console.WriteLine("Verbunden: " + datenbank.pruefenSQLServerVerbunden());
			foreach (ArrayList zeile in datenbank.ausfuehrenAbfrage(argumente[4], 0))
			{
				Console.WriteLine(String.Join("\t", zeile.ToArray()));
			}
			datenbank.trennenSQLServer();
			Console.WriteLine("Verbunden: " + datenbank.pruefenSQLServerVerbunden());
		}
	}
}
