/*
 * Reads the first worksheet of an Excel workbook through Excel COM automation and returns the
 * values of its used range as a two-dimensional array, without the first six rows. The workbook is
 * opened read-only, and it is closed and Excel quit both on success and before an exception is
 * rethrown.
 */
using System;

namespace WebshopExport
{
	public static class ExcelReader
	{
		public static object[,] lesenExcelDatei(string excelDateiPfad) {
			try {
				anwendung = new Microsoft.Office.Interop.Excel.ApplicationClass();
				excelDatei = anwendung.Workbooks.Open(excelDateiPfad, 0, true, 5, "", "", true, Microsoft.Office.Interop.Excel.XlPlatform.xlWindows, "\t", false, false, 0, true, 1, 0);
				excelBlatt = (Microsoft.Office.Interop.Excel.Worksheet)(excelDatei.Worksheets[1]);
				verwendeteFelder = excelBlatt.UsedRange;
				daten = new object[verwendeteFelder.Rows.Count - 6, verwendeteFelder.Columns.Count];
				for (int zeile = 0; zeile < verwendeteFelder.Rows.Count - 6; zeile++) {
					for (int spalte = 0; spalte < verwendeteFelder.Columns.Count; spalte++) {
						// Cells is one-based and relative to the used range, so array row 0 reads
						// used-range row 7. For example, a used range of 10 rows gives 4 array
						// rows, taken from used-range rows 7 to 10.
						daten[zeile, spalte] = ((Microsoft.Office.Interop.Excel.Range)verwendeteFelder.Cells[zeile + 7, spalte + 1]).Value2;
					}
				}
				((Microsoft.Office.Interop.Excel._Workbook)excelDatei).Close(true, null, null);
				anwendung.Quit();
			} 
			catch {
				try {
					if (excelDatei != null) {
						((Microsoft.Office.Interop.Excel._Workbook)excelDatei).Close(true, null, null);
					}
				}
				catch {
				}
				finally {
					try {
						if (anwendung != null) {
							anwendung.Quit();
						}
					}
					catch {
					}
				}
				throw;
			}
			return daten;
		}

		private static Microsoft.Office.Interop.Excel.Range verwendeteFelder;
		private static Microsoft.Office.Interop.Excel.Application anwendung;
		private static Microsoft.Office.Interop.Excel.Workbook excelDatei;
		private static Microsoft.Office.Interop.Excel.Worksheet excelBlatt;
		private static object[,] daten;
	}
}
