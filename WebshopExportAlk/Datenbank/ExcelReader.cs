/*
 * Starts Excel, opens the workbook at the given path and copies every cell of the first
 * worksheet's used range into a zero-based object array, then closes the workbook and quits Excel.
 * On failure it still tries to close and quit, ignores errors from that cleanup and rethrows the
 * original exception.
 */
using System;
using Microsoft.Office.Interop.Excel;

namespace WebshopExportAlk
{
	/// <nodoc/>
	public static class ExcelReader
	{
		// Declare used COM objects.
		private static Microsoft.Office.Interop.Excel.Range verwendeteFelder = null;
		private static Microsoft.Office.Interop.Excel.Application anwendung = null;
		private static Microsoft.Office.Interop.Excel.Workbook excelDatei = null;
		private static Microsoft.Office.Interop.Excel.Worksheet excelBlatt = null;
		private static object[,] daten = null;

		/// <nodoc/>
		public static object[,] lesenExcelDatei(string excelDateiPfad)
		{
			try
			{
				anwendung = new Microsoft.Office.Interop.Excel.Application();
				excelDatei = anwendung.Workbooks.Open(excelDateiPfad);
				excelBlatt = (Microsoft.Office.Interop.Excel.Worksheet)excelDatei.Worksheets.get_Item(1);
				verwendeteFelder = excelBlatt.UsedRange;

				daten = new object[verwendeteFelder.Rows.Count, verwendeteFelder.Columns.Count];
				for (int i = 0; i < verwendeteFelder.Rows.Count; i++)
				{
					for (int j = 0; j < verwendeteFelder.Columns.Count; j++)
					{
						// Excel cells are 1-based, so cell (i+1, j+1) fills daten[i, j]; Value2
						// returns raw values, with dates as numbers.
						daten[i, j] = ((Microsoft.Office.Interop.Excel.Range)verwendeteFelder.Cells[(i + 1), (j + 1)]).Value2;
					}
				}

				excelDatei.Close();
				anwendung.Quit();
			}
			catch
			{
				try
				{
					excelDatei.Close();
				}
				catch { }

				try
				{
					anwendung.Quit();
				}
				catch { }

				throw;
			}
			return daten;
		}
	}
}
