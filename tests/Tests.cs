using System;
using System.Collections;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
	/// <nodoc/>
	public class SqlServerStandIn : IDisposable
	{
		/// <nodoc/>
		public static readonly string Wurzel = SuchenWurzel(AppDomain.CurrentDomain.BaseDirectory);

		private readonly Process dienst;

		/// <nodoc/>
		public SqlServerStandIn()
		{
			// Der Stand-in liegt in derselben Konfiguration (Debug/Release) wie diese Tests.
			string konfiguration = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name;
			string programm = Path.Combine(Wurzel, "stubs", "SqlServer", "bin", konfiguration, "net10.0", "SqlServer.dll");
			string schema = Path.Combine(Wurzel, "WebshopExportAlk", "Datenbank", "schema.sql");
			string daten = Path.Combine(Wurzel, "tests", "artikel.sql");
			dienst = Process.Start(new ProcessStartInfo("dotnet", "\"" + programm + "\" \"" + schema + "\" \"" + daten + "\"") { UseShellExecute = false, RedirectStandardOutput = true });
			// Die erste Zeile kommt, sobald der Dienst lauscht.
			dienst.StandardOutput.ReadLine();
		}

		/// <nodoc/>
		public void Dispose()
		{
			dienst.Kill();
			// Waiting after Kill makes sure the process has really exited before the fixture
			// counts as disposed.
			dienst.WaitForExit();
		}

		private static string SuchenWurzel(string ordner)
		{
			// Walks up one folder per call until it finds the folder holding
			// WebshopExportAlk.slnx. The separator is trimmed first so that /r/tests/bin/ goes to
			// /r/tests rather than to /r/tests/bin. If no folder up to the root holds the file,
			// the recursion ends in an exception instead of a result.
			return File.Exists(Path.Combine(ordner, "WebshopExportAlk.slnx")) ? ordner : SuchenWurzel(Path.GetDirectoryName(ordner.TrimEnd(Path.DirectorySeparatorChar)));
		}
	}

	/// <nodoc/>
	[CollectionDefinition("SqlServer")]
	public class SqlServerSammlung : ICollectionFixture<SqlServerStandIn>
	{
	}

	/// <nodoc/>
	public class WindowsTests
	{
		/// <nodoc/>
		[Fact]
		public void AddierenGibtDieSumme()
		{
			// Using a negative operand checks that 2 + (-3) gives -1.
			Assert.Equal(-1, new global::Windows.Windows().addieren(2, -3));
		}
	}

	/// <nodoc/>
	public class ExcelReaderTests
	{
		private static readonly string tabelle = Path.Combine(SqlServerStandIn.Wurzel, "tests", "Tabelle.xlsx");

		/// <nodoc/>
		[Fact]
		public void WebshopExportAlkLiestAlleZellen()
		{
			object[,] daten = WebshopExportAlk.ExcelReader.lesenExcelDatei(tabelle);

			// WebshopExportAlk returns the whole used range: 8 rows including the header row with
			// "Nummer", and 3 columns. Numbers come back as double and empty cells as null.
			Assert.Equal(8, daten.GetLength(0));
			Assert.Equal(3, daten.GetLength(1));
			Assert.Equal("Nummer", daten[0, 0]);
			Assert.Equal(2.0, daten[1, 0]);
			Assert.Equal("Artikel 2", daten[1, 1]);
			Assert.Null(daten[1, 2]);
			Assert.Equal(2.5, daten[7, 2]);
		}

		/// <nodoc/>
		[Fact]
		public void WebshopExportLiestAbDerSiebtenZeile()
		{
			object[,] daten = WebshopExport.ExcelReader.lesenExcelDatei(tabelle);

			// WebshopExport returns only rows 7 and 8 of the same sheet. Its daten[1, 2] is the
			// same cell as daten[7, 2] in the test above, 2.5.
			Assert.Equal(2, daten.GetLength(0));
			Assert.Equal(3, daten.GetLength(1));
			Assert.Equal(7.0, daten[0, 0]);
			Assert.Equal("Artikel 7", daten[0, 1]);
			Assert.Null(daten[1, 1]);
			Assert.Equal(2.5, daten[1, 2]);
		}
	}

	/// <nodoc/>
	[Collection("SqlServer")]
	public class DatenbankTests
	{
		/// <nodoc/>
		[Fact]
		public void WebshopExportAlkFragtAbUndAendert()
		{
			WebshopExportAlk.Datenbank datenbank = new WebshopExportAlk.Datenbank();
			Assert.False(datenbank.pruefenSQLServerVerbunden());
			datenbank.verbindenSQLServer("sqlserver.example", "sa", "geheim");
			Assert.True(datenbank.pruefenSQLServerVerbunden());

			PruefenAbfrage((statement, timeout) => datenbank.ausfuehrenAbfrage(statement, timeout));
			// The 2 changed rows are the same two articles with this EAN that PruefenAbfrage
			// found, 10005 and 10006.
			Assert.Equal(2, datenbank.ausfuehrenAenderung("UPDATE Artikel SET Webshop = 0 WHERE EAN = '4000000000055'", 0));

			datenbank.trennenSQLServer();
			Assert.False(datenbank.pruefenSQLServerVerbunden());
		}

		/// <nodoc/>
		[Fact]
		public void WebshopExportFragtAb()
		{
			WebshopExport.Datenbank datenbank = new WebshopExport.Datenbank();
			Assert.False(datenbank.pruefenSQLServerVerbunden());
			datenbank.verbindenSQLServer("sqlserver.example", "sa", "geheim");
			Assert.True(datenbank.pruefenSQLServerVerbunden());

			PruefenAbfrage(datenbank.ausfuehrenAbfrage);

			datenbank.trennenSQLServer();
			Assert.False(datenbank.pruefenSQLServerVerbunden());
		}

		private static void PruefenAbfrage(Func<string, int, ArrayList> ausfuehrenAbfrage)
		{
			// mehrere Zeilen mit Text und Zahl, dann ein SQL-Fehler als SqlException mit seinem Text
			ArrayList zeilen = ausfuehrenAbfrage("SELECT Artikelnummer, MwStKlasse FROM Artikel WHERE EAN = '4000000000055' ORDER BY Artikelnummer", 0);
			Assert.Equal(2, zeilen.Count);
			Assert.Equal(new object[] { "10005", 1L }, ((ArrayList)zeilen[0]).ToArray());
			Assert.Equal(new object[] { "10006", 1L }, ((ArrayList)zeilen[1]).ToArray());
			SqlException fehler = Assert.Throws<SqlException>(() => ausfuehrenAbfrage("SELECT * FROM Unbekannt", 0));
			Assert.Contains("no such table: Unbekannt", fehler.Message);
		}
	}

	/// <nodoc/>
	[Collection("SqlServer")]
	public class ProgrammTests
	{
		/// <nodoc/>
		[Fact]
		public void ExportiertUndSetztWebshopFlag()
		{
			WebshopExportAlk.Datenbank datenbank = new WebshopExportAlk.Datenbank();
			datenbank.verbindenSQLServer("sqlserver.example", "sa", "geheim");
			// Flags are reset first because the shared database keeps Webshop values set by
			// earlier tests in the collection.
			datenbank.ausfuehrenAenderung("UPDATE Artikel SET Webshop = 0", 0);

			string[] export;
			string ausgabe = Ausfuehren("Import.xlsx", out export);

			Assert.Contains("3/4\tDatensatz wurde gefiltert", ausgabe);
			// Die Artikelnummer 10'004 geht als Parameter an den Server, nicht in den SQL-Text.
			Assert.Contains("4/4\tArtikel nicht angelegt", ausgabe);
			// The export holds the header line plus one line each for articles 10001 and 10002.
			Assert.Equal(3, export.Length);
			Assert.StartsWith("ID;EAN 13;Aktiv (0/1);Name;", export[0]);
			Assert.Equal("7000410001;4000000000017;1;Glen Test 12 Jahre;Spirituosen/Whisky-Scotch;29.99;1;10001;Single Malt 0.7 L;Testbrennerei;0.7;/Liter;36.00;"
				+ "https://www.shop.example/shop/img/primary_images/01/10001.jpg;Glen Test 12 Jahre;"
				+ "Warenart:" + new string('x', 114) + "...,Herkunftsland:Schottland Speyside,Art:Single Malt,Whisk(e)y Güte:12 Jahre;Ein Whisky: mild", export[1]);
			Assert.Equal("7000410002;4000000000024;1;Edelbitter;Feines & Süßes/Schokolade: Tafel;4.49;2;10002;250 G;Chocolatier;250;/100 g;1.68;"
				+ "https://www.shop.example/shop/img/primary_images/02/10002.jpg;Edelbitter;Herkunftsland:Belgien,Geschmacksnote:herb - kräftig;", export[2]);
			ArrayList markiert = datenbank.ausfuehrenAbfrage("SELECT Artikelnummer FROM Artikel WHERE Webshop = 1 ORDER BY Artikelnummer", 0);
			// Afterwards exactly the two exported articles are marked with Webshop = 1.
			Assert.Equal(new object[] { "10001", "10002" }, markiert.Cast<ArrayList>().Select(zeile => zeile[0]));
			datenbank.trennenSQLServer();

			// Ohne Excel-Bibliothek neben der Exe lädt Program.ladenBibliotheken sie aus dieser Ressource.
			Assert.NotNull(typeof(WebshopExportAlk.Datenbank).Assembly.GetManifestResourceStream("WebshopExport.Microsoft.Office.Interop.Excel.dll"));
		}

		/// <nodoc/>
		[Fact]
		public void DoppelteEanBrichtAbOhneExport()
		{
			WebshopExportAlk.Datenbank datenbank = new WebshopExportAlk.Datenbank();
			datenbank.verbindenSQLServer("sqlserver.example", "sa", "geheim");
			datenbank.ausfuehrenAenderung("UPDATE Artikel SET Webshop = 0", 0);

			string[] export;
			string ausgabe = Ausfuehren("Fehler.xlsx", out export);

			Assert.Contains("Unbekannter Datensatz entdeckt: 4000000000055", ausgabe);
			// A null export means the run wrote no Export.csv.
			Assert.Null(export);
			// Ohne Exportdatei bleibt kein Artikel als exportiert markiert.
			Assert.Empty(datenbank.ausfuehrenAbfrage("SELECT Artikelnummer FROM Artikel WHERE Webshop = 1", 0));
			datenbank.trennenSQLServer();
		}

		private static string Ausfuehren(string importDatei, out string[] export)
		{
			// WebshopExportAlk.exe mit Import.xlsx in einem eigenen Ordner, so gestartet, wie die README es sagt
			string ordner = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
			Directory.CreateDirectory(ordner);
			// The Excel interop library and ExcelDataReader are copied next to the exe so the
			// program can load them from its own folder.
			foreach (string datei in new[] { "WebshopExportAlk.exe", "Microsoft.Office.Interop.Excel.dll", "ExcelDataReader.dll" })
			{
				File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, datei), Path.Combine(ordner, datei));
			}
			File.Copy(Path.Combine(SqlServerStandIn.Wurzel, "tests", importDatei), Path.Combine(ordner, "Import.xlsx"));

			// The working directory is the temporary folder, and the test reads Export.csv back
			// from that same folder.
			ProcessStartInfo start = new ProcessStartInfo("mono", "WebshopExportAlk.exe") { WorkingDirectory = ordner, UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true };
			// MONO_IOMAP=all makes mono match file paths case-insensitively and accept
			// backslashes.
			start.EnvironmentVariables["MONO_IOMAP"] = "all";
			string ausgabe;
			using (Process programm = Process.Start(start))
			{
				// With standard input closed, any console read in the program gets end of input
				// instead of waiting.
				programm.StandardInput.Close();
				// All output is read before WaitForExit, so a full output pipe cannot leave both
				// processes waiting on each other.
				ausgabe = programm.StandardOutput.ReadToEnd();
				programm.WaitForExit();
			}
			string exportDatei = Path.Combine(ordner, "Export.csv");
			export = File.Exists(exportDatei) ? File.ReadAllLines(exportDatei) : null;
			// The folder is deleted only after Export.csv has been read, since the export lives
			// inside it.
			Directory.Delete(ordner, true);
			return ausgabe;
		}
	}
}
