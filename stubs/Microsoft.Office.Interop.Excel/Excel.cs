// Ersatz für Excels Interop-Bibliothek Microsoft.Office.Interop.Excel: Excel läuft hier nicht.
// Nur die Teile, die die beiden ExcelReader aufrufen; die Datei liest das Paket ExcelDataReader.
using System;
using System.Collections.Generic;
using System.IO;
using ExcelDataReader;

namespace Microsoft.Office.Interop.Excel
{
	/// <nodoc/>
	public enum XlPlatform
	{
		xlWindows = 2
	}

	/// <nodoc/>
	public class Application
	{
		/// <nodoc/>
		public Workbooks Workbooks { get; } = new Workbooks();

		/// <nodoc/>
		public void Quit()
		{
			// Open hat jede Datei schon ganz gelesen und geschlossen.
		}
	}

	/// <nodoc/>
	public class ApplicationClass : Application
	{
	}

	/// <nodoc/>
	public class Workbooks
	{
		/// <nodoc/>
		public Workbook Open(string dateiName, params object[] optionen)
		{
			// Open ignores every value in optionen and reads all sheets into memory at once, while
			// Excel applies those arguments, such as read-only or password.
			List<Worksheet> blaetter = new List<Worksheet>();
			using (FileStream datei = File.OpenRead(dateiName))
			using (IExcelDataReader leser = ExcelReaderFactory.CreateReader(datei))
			{
				do
				{
					List<object[]> zeilen = new List<object[]>();
					while (leser.Read())
					{
						object[] zeile = new object[leser.FieldCount];
						for (int i = 0; i < zeile.Length; i++)
						{
							object wert = leser.GetValue(i);
							zeile[i] = wert is DateTime datum ? datum.ToOADate() : wert;
						}
						zeilen.Add(zeile);
					}
					blaetter.Add(new Worksheet(zeilen));
				}
				while (leser.NextResult());
			}
			return new Workbook(blaetter);
		}
	}

	/// <nodoc/>
	public interface _Workbook
	{
		/// <nodoc/>
		void Close(params object[] optionen);
	}

	/// <nodoc/>
	public class Workbook : _Workbook
	{
		/// <nodoc/>
		public Sheets Worksheets { get; }

		internal Workbook(List<Worksheet> blaetter)
		{
			Worksheets = new Sheets(blaetter);
		}

		/// <nodoc/>
		public void Close(params object[] optionen)
		{
			// Open hat die Datei schon ganz gelesen und geschlossen.
		}
	}

	/// <nodoc/>
	public class Sheets
	{
		private readonly List<Worksheet> blaetter;

		internal Sheets(List<Worksheet> blaetter)
		{
			this.blaetter = blaetter;
		}

		/// <nodoc/>
		[System.Runtime.CompilerServices.IndexerName("_Default")]
		public object this[object index] => get_Item(index);

		/// <nodoc/>
		public object get_Item(object index)
		{
			return blaetter[Convert.ToInt32(index) - 1];
		}
	}

	/// <nodoc/>
	public class Worksheet
	{
		private readonly List<object[]> zeilen;

		internal Worksheet(List<object[]> zeilen)
		{
			this.zeilen = zeilen;
		}

		/// <nodoc/>
		public Range UsedRange
		{
			get
			{
				int letzteZeile = 0;
				int letzteSpalte = 0;
				for (int z = 0; z < zeilen.Count; z++)
				{
					for (int s = 0; s < zeilen[z].Length; s++)
					{
						if (zeilen[z][s] != null)
						{
							letzteZeile = z + 1;
							letzteSpalte = Math.Max(letzteSpalte, s + 1);
						}
					}
				}
				// This range always starts at A1 and runs to the last non-null cell. Excel's
				// UsedRange starts at the first used cell, so a sheet with empty leading rows or
				// columns gives more rows and columns here than in Excel.
				return new Range(zeilen, 1, 1, letzteZeile, letzteSpalte, letzteZeile * letzteSpalte);
			}
		}
	}

	/// <nodoc/>
	public class Range
	{
		private readonly List<object[]> zeilen;
		private readonly int ersteZeile;
		private readonly int ersteSpalte;
		private readonly int anzahlZeilen;
		private readonly int anzahlSpalten;

		internal Range(List<object[]> zeilen, int ersteZeile, int ersteSpalte, int anzahlZeilen, int anzahlSpalten, int anzahl)
		{
			this.zeilen = zeilen;
			this.ersteZeile = ersteZeile;
			this.ersteSpalte = ersteSpalte;
			this.anzahlZeilen = anzahlZeilen;
			this.anzahlSpalten = anzahlSpalten;
			Count = anzahl;
		}

		/// <nodoc/>
		public int Count { get; }

		/// <nodoc/>
		public Range Rows => new Range(zeilen, ersteZeile, ersteSpalte, anzahlZeilen, anzahlSpalten, anzahlZeilen);

		/// <nodoc/>
		public Range Columns => new Range(zeilen, ersteZeile, ersteSpalte, anzahlZeilen, anzahlSpalten, anzahlSpalten);

		/// <nodoc/>
		public Range Cells => new Range(zeilen, ersteZeile, ersteSpalte, anzahlZeilen, anzahlSpalten, anzahlZeilen * anzahlSpalten);

		/// <nodoc/>
		public object this[object zeile, object spalte] => new Range(zeilen, ersteZeile + Convert.ToInt32(zeile) - 1, ersteSpalte + Convert.ToInt32(spalte) - 1, 1, 1, 1);

		/// <nodoc/>
		public object Value2
		{
			get
			{
				int z = ersteZeile - 1;
				int s = ersteSpalte - 1;
				// Only the top-left cell's value is returned, even for a range of several cells,
				// where Excel returns an object[,] array.
				return z < zeilen.Count && s < zeilen[z].Length ? zeilen[z][s] : null;
			}
		}
	}
}
