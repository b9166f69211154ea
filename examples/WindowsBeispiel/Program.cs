using System;

namespace WindowsBeispiel
{
	/// <nodoc/>
	public class Program
	{
		/// <nodoc/>
		private static void Main(string[] argumente)
		{
			// Aufruf: mono WindowsBeispiel.exe 2 3
			Console.WriteLine(new Windows.Windows().addieren(int.Parse(argumente[0]), int.Parse(argumente[1])));
		}
	}
}
