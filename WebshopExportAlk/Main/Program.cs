/*
 * Builds a semicolon-separated shop import file from an Excel article list and enriches it with
 * price, tax-rate ID, quantity and EAN from SQL Server. Main reads the whole sheet, then connects
 * and starts a transaction. For each data row it filters by language, looks up the article,
 * derives the base price, category and attribute text, and flags the article by its EAN in the
 * database. The file is written and the transaction committed only after every row has succeeded;
 * any exception rolls back, disconnects and shows the message instead.
 */
using System;
using System.Data.SqlClient;
using System.IO;
using System.Reflection;
using System.Text;
using WebshopExportAlk.Properties;

namespace WebshopExportAlk
{
	/// <nodoc/>
	public class Program
	{
		/// <summary>
		/// The input workbook and the output file both sit in the folder of the started executable.
		/// </summary>
		private static string quellDateiPfad = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Import.xlsx";
		private static string ausgabePfad = Path.GetDirectoryName(Assembly.GetEntryAssembly().Location) + "\\Export.csv";

		/// <summary>
		/// Server name and SQL login passed to verbindenSQLServer, which builds the connection
		/// string from them.
		/// </summary>
		private static string datenbank = "sqlserver.example";
		private static string benutzername = "sa";
		private static string passwort = "<PASSWORD>";

		/// <summary>
		/// One shared connection: every query and flag update in Main goes through it, so they all
		/// run inside the transaction Main opens.
		/// </summary>
		private static Datenbank dbVerbindung = new Datenbank();

		/// <summary>
		/// AssemblyResolve handler: for any assembly the runtime cannot find, it returns the
		/// interop library that is embedded as a manifest resource and read fully into memory. The
		/// Excel types are used only inside ExcelReader, so they are resolved after Main has
		/// registered this handler.
		/// </summary>
		private static System.Reflection.Assembly ladenBibliotheken(Object objekt, ResolveEventArgs argumente)
		{
			using (System.IO.Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("WebshopExport.Microsoft.Office.Interop.Excel.dll"))
			{
				byte[] assemblyRawBytes = new byte[stream.Length];
				stream.Read(assemblyRawBytes, 0, assemblyRawBytes.Length);
				return Assembly.Load(assemblyRawBytes);
			}
		}

		/// <summary>
		/// Maps the main group code to a shop category name and falls back to "Sonstige" for any
		/// code not listed; the subgroup becomes the second path level.
		/// </summary>
		private static string mappenWGR(string hauptWGR, string unterWGR)
		{
			switch (hauptWGR)
			{
				case "L02000020":
					hauptWGR = "Spirituosen";
					break;
				case "L02000140":
					hauptWGR = "Spirituosen";
					break;
				case "L02000030":
					hauptWGR = "Spirituosen";
					break;
				case "L03000020":
					hauptWGR = "Wein & Champagner";
					break;
				case "L02000010":
					hauptWGR = "Spirituosen";
					break;
				case "L06000010":
					hauptWGR = "Feines & Süßes";
					break;
				case "L05000020":
					hauptWGR = "Feines & Süßes";
					break;
				case "L02000110":
					hauptWGR = "Spirituosen";
					break;
				case "L02000090":
					hauptWGR = "Spirituosen";
					break;
				case "L05000040":
					hauptWGR = "Feines & Süßes";
					break;
				case "L02000150":
					hauptWGR = "Spirituosen";
					break;
				case "L02000070":
					hauptWGR = "Spirituosen";
					break;
				case "L02000130":
					hauptWGR = "Spirituosen";
					break;
				case "L03000030":
					hauptWGR = "Wein & Champagner";
					break;
				case "L05000010":
					hauptWGR = "Feines & Süßes";
					break;
				case "L02000160":
					hauptWGR = "Spirituosen";
					break;
				case "L05000030":
					hauptWGR = "Feines & Süßes";
					break;
				case "L01000030":
					hauptWGR = "Tabakwaren";
					break;
				case "L02000060":
					hauptWGR = "Spirituosen";
					break;
				case "L02000100":
					hauptWGR = "Spirituosen";
					break;
				case "L03000010":
					hauptWGR = "Wein & Champagner";
					break;
				case "L02000120":
					hauptWGR = "Spirituosen";
					break;
				case "L02000040":
					hauptWGR = "Spirituosen";
					break;
				case "L01000010":
					hauptWGR = "Tabakwaren";
					break;
				case "L01000020":
					hauptWGR = "Tabakwaren";
					break;
				default:
					hauptWGR = "Sonstige";
					break;
			}
			// In the subgroup, '/' becomes '-' so it cannot add a path level, ';' becomes ':' to
			// keep the CSV delimiter out, and line breaks become spaces. Example: ("L03000020",
			// "Rot/Rosé") gives "Wein & Champagner/Rot-Rosé".
			return hauptWGR + "/" + unterWGR.Replace('/', '-').Replace(';', ':').Replace("\n", " ");
		}

		/// <summary>
		/// Returns true, meaning skip the row, unless the language text compares equal to "DE"; an
		/// empty cell arrives as "" and is therefore skipped.
		/// </summary>
		private static bool filternDatensatz(string sprache, string hersteller)
		{
			if (sprache.CompareTo("DE") != 0)
			{
				return true;
			}
			return false;
		}

		private static void setztenWebshopFlagInDB(string ean)
		{
			string sqlSetztenWebshopFlag = Resources.AbfrageSetztenWebshopFlag;
			// Every '%' in the stored statement is replaced with the EAN before the statement
			// runs.
			sqlSetztenWebshopFlag = sqlSetztenWebshopFlag.Replace("%", ean);
			// The update must affect exactly one row. Zero or several rows throw, which ends the
			// loop and makes Main roll back every flag, so no export file is written.
			if (dbVerbindung.ausfuehrenAenderung(sqlSetztenWebshopFlag, 0) != 1)
			{
				throw new Exception("Unbekannter Datensatz entdeckt: " + ean);
			}
		}

		/// <nodoc/>
		private static void Main()
		{
			Console.Title = "WebshopExportAlk";

			String alleZeilenCSV = null;

			// Damit die Anwendung auch mit den integrierten Office-Bibliotheken laufen kann,
			// muss diese Methode anfangs aufgerufen werden.
			AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(ladenBibliotheken);

			try
			{
				Console.Write("Exceldatei wird gelesen...");
				// The whole sheet is read and Excel is closed before any connection exists, so a
				// read failure reaches the catch with nothing open; the rollback and disconnect
				// there then fail silently.
				Object[,] daten = ExcelReader.lesenExcelDatei(quellDateiPfad);
				Console.WriteLine("\t\t\tErledigt");

				Console.Write("Verbindung zum Server wird hergestellt...");
				// Once connected, a plain BEGIN TRANSACTION runs on the same connection, so every
				// later flag update stays uncommitted until the COMMIT that follows the file save.
				dbVerbindung.verbindenSQLServer(datenbank, benutzername, passwort);
				// Die Webshop-Flags gelten erst, wenn die Exportdatei geschrieben ist.
				dbVerbindung.ausfuehrenAenderung("BEGIN TRANSACTION", 0);
				Console.WriteLine("\tErledigt\r\n");

				// Row 0 is the sheet's header row; its cells are ignored and replaced by the fixed
				// CSV header.
				for (int i = 0; i < daten.GetLength(0); i++)
				{
					string csvZeile = null;

					if (i == 0)
					{
						// Has 17 columns; each data line must list its fields in this same order.
						csvZeile = "ID;EAN 13;Aktiv (0/1);Name;Kategorien (x, y, z. ..);Preis inkl. MwSt.;ID Steuersatz;Artikel-Nr.;Übersicht;Marke;Menge;Maßeinheit;Grundpreis;URLs der Bilder (x, y, z. ..);Bild AltText (x,y,z ...);Eigenschaft \u00A0(Name: Wert: Position: Anpassung);Beschreibung";
					}
					else
					{
						// Progress counts data rows only, hence the total minus the header row;
						// "n0" adds thousands separators.
						Console.Write("Aktueller Datensatz:\t" + i.ToString("n0") + "/" + (daten.GetLength(0) - 1).ToString("n0"));

						// -------- Datensatz filtern --------
						if (filternDatensatz(Convert.ToString(daten[i, 3]), Convert.ToString(daten[i, 8])) == true)
						{
							Console.ForegroundColor = ConsoleColor.Yellow;
							Console.WriteLine("\tDatensatz wurde gefiltert");
							Console.ForegroundColor = ConsoleColor.Gray;
							// A filtered row adds no line to the output and sets no flag.
							continue;
						}
						// -----------------------------------

						System.Collections.ArrayList rows = dbVerbindung.ausfuehrenAbfrage(Resources.AbfrageArtikelDaten, 0, new SqlParameter("@Artikelnummer", Convert.ToString(daten[i, 0])));
						// Only the first result row is used: column 0 is the price, 1 the tax-rate
						// ID, 2 the quantity and 3 the EAN. An article with no match is skipped
						// like a filtered one.
						if (rows.Count == 0)
						{
							Console.ForegroundColor = ConsoleColor.Yellow;
							Console.WriteLine("\tArtikel nicht angelegt");
							Console.ForegroundColor = ConsoleColor.Gray;
							continue;
						}

						double preis = Convert.ToDouble(((System.Collections.ArrayList)rows[0])[0]);
						string grundpreis = null;

						// ---------------------------------------------
						//				Grundpreis-Berechnung
						// ---------------------------------------------
						string einheit = Convert.ToString(daten[i, 12]).Replace(';', ',').Replace("\n", " ");
						double inhalt = 0;
						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 11])))
						{
							// An empty content cell leaves inhalt at 0; double division by zero
							// below then yields infinity instead of throwing.
							inhalt = Convert.ToDouble(daten[i, 11]);
						}
						string grundpreisBasis = null;

						// The unit must match exactly: "L" gives a price per litre, "G" a price
						// per 100 g. Tax-rate ID "1" divides by 1.19, "2" by 1.07, and any other
						// ID leaves the price as it is.
						switch (einheit)
						{
							case "L":
								if (Convert.ToString(((System.Collections.ArrayList)rows[0])[1]).CompareTo("1") == 0)
								{
									// Example: 11.90 for 0.7 L with ID "1": 11.90 / 0.7 = 17.00, /
									// 1.19 = 14.2857, written "14.29". Replacing ',' with '.'
									// keeps a decimal point under cultures that format with a
									// comma.
									grundpreis = (preis / inhalt / 1.19).ToString("0.00").Replace(',', '.');
								}
								else if (Convert.ToString(((System.Collections.ArrayList)rows[0])[1]).CompareTo("2") == 0)
								{
									grundpreis = (preis / inhalt / 1.07).ToString("0.00").Replace(',', '.');
								}
								else
								{
									grundpreis = (preis / inhalt).ToString("0.00").Replace(',', '.');
								}
								grundpreisBasis = "/Liter";
								break;
							case "G":
								if (Convert.ToString(((System.Collections.ArrayList)rows[0])[1]).CompareTo("1") == 0)
								{
									// Example: 2.50 for 200 g with ID "2": 2.50 / 200 * 100 =
									// 1.25, / 1.07 = 1.168, written "1.17".
									grundpreis = (preis / inhalt * 100 / 1.19).ToString("0.00").Replace(',', '.');
								}
								else if (Convert.ToString(((System.Collections.ArrayList)rows[0])[1]).CompareTo("2") == 0)
								{
									grundpreis = (preis / inhalt * 100 / 1.07).ToString("0.00").Replace(',', '.');
								}
								else
								{
									grundpreis = (preis / inhalt * 100).ToString("0.00").Replace(',', '.');
								}
								grundpreisBasis = "/100 g";
								break;
							default:
								// Any other unit, including lower case or an empty cell, leaves
								// both base-price columns empty.
								grundpreis = "";
								grundpreisBasis = "";
								break;
						}

						// -----------------------------------

						string artikelnummer = "70004" + Convert.ToString(daten[i, 0]);
						// The EAN comes from the database and is also the key for the flag update
						// after the line is built.
						string EAN13 = Convert.ToString(((System.Collections.ArrayList)rows[0])[3]);
						string aktiv = "1";
						// In free text, ';' becomes ':' and line breaks become spaces, so no value
						// can split a CSV field or line.
						string artikelbezeichnung = Convert.ToString(daten[i, 1]).Replace("\n", " ").Replace(';', ':');
						string wgr = mappenWGR(Convert.ToString(daten[i, 5]), Convert.ToString(daten[i, 6]));
						// Always two decimals with a point, e.g. 11.9 gives "11.90".
						string verkaufspreis = String.Format("{0:0.00}", preis).Replace(',', '.');
						string mwstID = Convert.ToString(((System.Collections.ArrayList)rows[0])[1]);
						string artikelnummerERP = Convert.ToString(daten[i, 0]);

						string kurzbeschreibung = "";
						// The short description joins columns 44, 11 and 12, each followed by a
						// space, then drops the last space; e.g. "Whisky", "70", "cl" gives
						// "Whisky 70 cl".
						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 44])))
						{
							kurzbeschreibung = kurzbeschreibung + Convert.ToString(daten[i, 44]) + " ";
						}
						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 11])))
						{
							kurzbeschreibung = kurzbeschreibung + Convert.ToString(daten[i, 11]) + " ";
						}
						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 12])))
						{
							kurzbeschreibung = kurzbeschreibung + Convert.ToString(daten[i, 12]) + " ";
						}
						kurzbeschreibung = kurzbeschreibung.Replace("\n", " ").Replace(';', ':');
						if (!String.IsNullOrEmpty(kurzbeschreibung))
						{
							// Guarded because an all-empty description has no trailing space to
							// drop.
							kurzbeschreibung = kurzbeschreibung.Substring(0, kurzbeschreibung.Length - 1);
						}

						string hersteller = Convert.ToString(daten[i, 8]).Replace("\n", " ").Replace(';', ':');
						string masse = Convert.ToString(((System.Collections.ArrayList)rows[0])[2]);
						// This column receives the base-price unit text ("/Liter", "/100 g" or
						// empty), not the unit cell.
						string masseinheit = grundpreisBasis;
						// The image folder is the last two characters of the article number, e.g.
						// 123456 gives folder 56 and file 123456.jpg. A number shorter than two
						// characters makes Substring throw and aborts the whole run.
						string bild = "https://www.shop.example/shop/img/primary_images/" + Convert.ToString(daten[i, 0]).Substring(Convert.ToString(daten[i, 0]).Length - 2) + "/" + Convert.ToString(daten[i, 0]) + ".jpg";
						bild = bild.Replace("\n", " ").Replace(';', ':');
						string artikelbezeichnungTag = Convert.ToString(daten[i, 1]).Replace("\n", " ").Replace(';', ':');

						// -------- Volltext für Tabellentyp "TYPO3_DE" und "TYPO3_ALK" ----------------
						string FTwarenart = null;
						string FTherkunftsland = null;
						string FTart = null;
						string FTguete = null;
						string FTwhiskyguete = null;
						string FTgeschmack = null;
						string FTrebsorte = null;
						string FTgeschmacksnote = null;
						string FTqualitaetssiegel = null;

						// Attributes appear in the fixed order of the blocks below, not in sheet
						// column order.
						string FT = "";

						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 52])))
						{
							// Each filled cell becomes "Label:value,". In the value, line breaks
							// and commas become spaces and ':' or ';' become " -", because ','
							// separates attributes and ':' separates label from value. One pass of
							// double-space replacement only halves longer runs of spaces.
							FTwarenart = "Warenart:" + Convert.ToString(daten[i, 52]).Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Replace("  ", " ").Replace(":", " -").Replace(";", " -") + ",";

							// An entry over 127 characters, label included, keeps its first 123
							// and ends in "...,", giving exactly 127; e.g. 150 characters become
							// 123 + 4.
							if (FTwarenart.Length > 127)
							{
								FTwarenart = FTwarenart.Substring(0, 123) + "...,";
							}
							FT += FTwarenart;
						}

						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 18])))
						{
							FTherkunftsland = "Herkunftsland:" + Convert.ToString(daten[i, 18]).Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Replace("  ", " ").Replace(":", " -").Replace(";", " -") + ",";

							if (FTherkunftsland.Length > 127)
							{
								FTherkunftsland = FTherkunftsland.Substring(0, 123) + "...,";
							}
							FT += FTherkunftsland;
						}

						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 44])))
						{
							FTart = "Art:" + Convert.ToString(daten[i, 44]).Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Replace("  ", " ").Replace(":", " -").Replace(";", " -") + ",";

							if (FTart.Length > 127)
							{
								FTart = FTart.Substring(0, 123) + "...,";
							}
							FT += FTart;
						}

						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 47])))
						{
							FTguete = "Güte:" + Convert.ToString(daten[i, 47]).Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Replace("  ", " ").Replace(":", " -").Replace(";", " -") + ",";

							if (FTguete.Length > 127)
							{
								FTguete = FTguete.Substring(0, 123) + "...,";
							}
							FT += FTguete;
						}

						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 45])))
						{
							FTwhiskyguete = "Whisk(e)y Güte:" + Convert.ToString(daten[i, 45]).Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Replace("  ", " ").Replace(":", " -").Replace(";", " -") + ",";

							if (FTwhiskyguete.Length > 127)
							{
								FTwhiskyguete = FTwhiskyguete.Substring(0, 123) + "...,";
							}
							FT += FTwhiskyguete;
						}

						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 38])))
						{
							FTgeschmack = "Geschmack:" + Convert.ToString(daten[i, 38]).Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Replace("  ", " ").Replace(":", " -").Replace(";", " -") + ",";

							if (FTgeschmack.Length > 127)
							{
								FTgeschmack = FTgeschmack.Substring(0, 123) + "...,";
							}
							FT += FTgeschmack;
						}

						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 39])))
						{
							FTrebsorte = "Rebsorte:" + Convert.ToString(daten[i, 39]).Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Replace("  ", " ").Replace(":", " -").Replace(";", " -") + ",";

							if (FTrebsorte.Length > 127)
							{
								FTrebsorte = FTrebsorte.Substring(0, 123) + "...,";
							}
							FT += FTrebsorte;
						}

						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 26])))
						{
							FTgeschmacksnote = "Geschmacksnote:" + Convert.ToString(daten[i, 26]).Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Replace("  ", " ").Replace(":", " -").Replace(";", " -") + ",";

							if (FTgeschmacksnote.Length > 127)
							{
								FTgeschmacksnote = FTgeschmacksnote.Substring(0, 123) + "...,";
							}
							FT += FTgeschmacksnote;
						}

						if (!String.IsNullOrEmpty(Convert.ToString(daten[i, 25])))
						{
							FTqualitaetssiegel = "Qualitätssiegel:" + Convert.ToString(daten[i, 25]).Replace("\r", " ").Replace("\n", " ").Replace(",", " ").Replace("  ", " ").Replace(":", " -").Replace(";", " -") + ",";

							if (FTqualitaetssiegel.Length > 127)
							{
								FTqualitaetssiegel = FTqualitaetssiegel.Substring(0, 123) + "...,";
							}
							FT += FTqualitaetssiegel;
						}

						if (!String.IsNullOrEmpty(FT))
						{
							// Drops the comma after the last attribute; guarded because FT stays
							// empty when no attribute cell is filled.
							FT = FT.Substring(0, FT.Length - 1);
						}

						// ----------------------------------------------------

						string staffel1 = Convert.ToString(daten[i, 21]).Replace("\n", " ").Replace(';', ':');

						// Field order must match the header written for row 0, with 17 fields
						// joined by ';'.
						csvZeile	= artikelnummer				+ ";" 
									+ EAN13						+ ";" 
									+ aktiv						+ ";" 
									+ artikelbezeichnung		+ ";" 
									+ wgr						+ ";" 
									+ verkaufspreis				+ ";" 
									+ mwstID					+ ";" 
									+ artikelnummerERP			+ ";" 
									+ kurzbeschreibung			+ ";" 
									+ hersteller				+ ";" 
									+ masse						+ ";" 
									+ masseinheit				+ ";" 
									+ grundpreis				+ ";" 
									+ bild						+ ";" 
									+ artikelbezeichnungTag		+ ";" 
									+ FT						+ ";" 
									+ staffel1;

						// The flag is set only after the line is fully built, and the update joins
						// the open transaction.
						setztenWebshopFlagInDB(EAN13);
					}
					// Concatenating onto the initial null yields just the string. Every line, the
					// header included, ends in CRLF, and the whole file is held in memory until
					// the loop ends.
					alleZeilenCSV = alleZeilenCSV + csvZeile + "\r\n";
					Console.WriteLine();
				}

				Console.Write("\r\nDatei wird gespeichert...");
				// Reached only after every row has succeeded; written as UTF-8.
				File.WriteAllText(ausgabePfad, alleZeilenCSV, Encoding.UTF8);
				Console.WriteLine("\t\t\tErledigt");

				Console.Write("DB Verbindung wird getrennt...");
				// The commit follows the file write, so flags become permanent only once the file
				// exists; a failed write lands in the catch and rolls back.
				dbVerbindung.ausfuehrenAenderung("COMMIT TRANSACTION", 0);
				dbVerbindung.trennenSQLServer();
				Console.WriteLine("\t\t\tErledigt");

			}
			catch (Exception e)
			{
				// Each cleanup step has its own empty catch, so a missing connection or an already
				// ended transaction cannot hide the original error reported below.
				try
				{
					dbVerbindung.ausfuehrenAenderung("ROLLBACK TRANSACTION", 0);
				}
				catch
				{ }

				try
				{
					dbVerbindung.trennenSQLServer();
				}
				catch
				{ }

				Console.ForegroundColor = ConsoleColor.Red;
				Console.WriteLine("\r\n" + e.Message);
				// Waits for a key only on failure, so the message stays visible; a successful run
				// ends without waiting.
				Console.ReadKey();
			}
		}
	}
}
