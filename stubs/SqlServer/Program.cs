// Stand-in für Microsoft SQL Server: hier läuft kein SQL Server.
// Ein kleiner TDS-Dienst auf 127.0.0.1:1433, der jede SQL-Anweisung (auch mit Parametern über sp_executesql)
// in einer SQLite-Datenbank im Speicher (Microsoft.Data.Sqlite) ausführt und Zeilen, Anzahl geänderter Zeilen
// oder den Fehlertext zurückgibt. Jede Verbindung hat ihre eigene SQLite-Verbindung zu dieser Datenbank: eine offene
// Transaktion endet mit ihr, wie bei SQL Server.
// Jede Anmeldung gilt. Start: dotnet SqlServer.dll schema.sql [daten.sql ...]
using System.Globalization;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Microsoft.Data.Sqlite;

SqliteConnection datenbank = new SqliteConnection("Data Source=WebshopExportAlk;Mode=Memory;Cache=Shared;Pooling=False");
datenbank.Open();
foreach (string datei in args)
{
	SqliteCommand befehl = datenbank.CreateCommand();
	befehl.CommandText = File.ReadAllText(datei);
	befehl.ExecuteNonQuery();
}

TcpListener dienst = new TcpListener(IPAddress.Loopback, 1433);
dienst.Start();
Console.WriteLine("SQL-Server-Stand-in lauscht auf 127.0.0.1:1433");
while (true)
{
	NetworkStream verbindung = dienst.AcceptTcpClient().GetStream();
	new Thread(() => Bedienen(verbindung)) { IsBackground = true }.Start();
}

void Bedienen(NetworkStream verbindung)
{
	using SqliteConnection sitzung = new SqliteConnection(datenbank.ConnectionString);
	sitzung.Open();
	try
	{
		while (true)
		{
			(byte typ, byte[] daten) = Lesen(verbindung);
			MemoryStream antwort = new MemoryStream();
			BinaryWriter schreiber = new BinaryWriter(antwort);
			if (typ == 0x12)
			{
				// PRELOGIN: Version 16.0, Verschlüsselung nicht unterstützt
				schreiber.Write(new byte[] { 0x00, 0, 11, 0, 6, 0x01, 0, 17, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 0x02 });
			}
			else if (typ == 0x10)
			{
				// LOGIN7: ENVCHANGE mit der Kollation (der Client braucht sie für Parameter), LOGINACK mit TDS 7.4, dann DONE
				schreiber.Write(new byte[] { 0xE3, 8, 0, 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 });
				byte[] name = Encoding.Unicode.GetBytes("SqlServer");
				schreiber.Write((byte)0xAD);
				schreiber.Write((ushort)(10 + name.Length));
				schreiber.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(name.Length / 2) });
				schreiber.Write(name);
				schreiber.Write(new byte[] { 16, 0, 0, 0 });
				SchreibenDone(schreiber, 0, 0, 0);
			}
			else if (typ == 0x01)
			{
				// SQL-Batch: ALL_HEADERS (die ersten 4 Bytes sind seine Länge), dann der Text in UTF-16
				int kopfLaenge = BitConverter.ToInt32(daten, 0);
				Ausfuehren(sitzung, schreiber, Encoding.Unicode.GetString(daten, kopfLaenge, daten.Length - kopfLaenge), new (string, string)[0]);
			}
			else if (typ == 0x03)
			{
				// RPC sp_executesql: ALL_HEADERS, Prozedur (0xFFFF und Nummer oder Name), Optionen, dann je Parameter
				// Name, Status, Typ NVARCHAR (0xE7) mit Höchstlänge und Kollation, Länge in Bytes und Text.
				// Der erste ist die Anweisung, der zweite deklariert die übrigen, die Werte.
				BinaryReader leser = new BinaryReader(new MemoryStream(daten));
				leser.ReadBytes(leser.ReadInt32() - 4);
				ushort prozedur = leser.ReadUInt16();
				leser.ReadBytes(prozedur == 0xFFFF ? 4 : prozedur * 2 + 2);
				List<(string, string)> parameter = new List<(string, string)>();
				while (leser.BaseStream.Position < daten.Length)
				{
					string name = Encoding.Unicode.GetString(leser.ReadBytes(leser.ReadByte() * 2));
					leser.ReadBytes(9);
					parameter.Add((name, Encoding.Unicode.GetString(leser.ReadBytes(leser.ReadUInt16()))));
				}
				Ausfuehren(sitzung, schreiber, parameter[0].Item2, parameter.Skip(2));
			}
			Senden(verbindung, antwort.ToArray());
		}
	}
	catch (IOException)
	{
		// Der Client hat die Verbindung getrennt.
	}
}

void Ausfuehren(SqliteConnection sitzung, BinaryWriter schreiber, string sql, IEnumerable<(string, string)> parameter)
{
	int anzahlGeaendert;
	string[] namen;
	List<object[]> zeilen = new List<object[]>();
	// Statements from all connections run one at a time here, while SQL Server runs sessions side
	// by side.
	lock (datenbank)
	{
		try
		{
			SqliteCommand befehl = sitzung.CreateCommand();
			befehl.CommandText = sql;
			foreach ((string name, string wert) in parameter)
			{
				// Every value is bound as text, whatever type the client declared.
				befehl.Parameters.AddWithValue(name, wert);
			}
			using SqliteDataReader leser = befehl.ExecuteReader();
			namen = new string[leser.FieldCount];
			for (int i = 0; i < namen.Length; i++)
			{
				namen[i] = leser.GetName(i);
			}
			while (leser.Read())
			{
				object[] zeile = new object[namen.Length];
				leser.GetValues(zeile);
				zeilen.Add(zeile);
			}
			anzahlGeaendert = leser.RecordsAffected;
		}
		catch (SqliteException fehler)
		{
			// ERROR (Klasse 16) mit dem Text von SQLite, dann DONE mit Fehlerstatus
			byte[] text = Encoding.Unicode.GetBytes(fehler.Message);
			schreiber.Write((byte)0xAA);
			schreiber.Write((ushort)(14 + text.Length));
			// The error number is SQLite's code, not a SQL Server error number.
			schreiber.Write(fehler.SqliteErrorCode);
			schreiber.Write(new byte[] { 1, 16 });
			schreiber.Write((ushort)(text.Length / 2));
			schreiber.Write(text);
			schreiber.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
			SchreibenDone(schreiber, 0x02, 0, 0);
			return;
		}
	}
	if (namen.Length == 0)
	{
		SchreibenDone(schreiber, 0x10, 0xC5, Math.Max(anzahlGeaendert, 0));
		return;
	}

	// COLMETADATA: der Typ jeder Spalte folgt ihrem ersten Wert, der nicht NULL ist
	byte[] typen = new byte[namen.Length];
	schreiber.Write((byte)0x81);
	schreiber.Write((ushort)namen.Length);
	for (int i = 0; i < namen.Length; i++)
	{
		object wert = zeilen.Select(z => z[i]).FirstOrDefault(w => w is not DBNull);
		// Column types come from the values, not from declared types: integers and reals go as
		// 8-byte fields, and all else, including all-NULL columns, as text. SQL Server reports
		// each column's declared type.
		typen[i] = wert is long ? (byte)0x26 : wert is double ? (byte)0x6D : (byte)0xE7;
		schreiber.Write(0);
		schreiber.Write((ushort)0x0001);
		schreiber.Write(typen[i]);
		if (typen[i] == 0xE7)
		{
			schreiber.Write((ushort)8000);
			schreiber.Write(new byte[] { 0x09, 0x04, 0xD0, 0x00, 0x34 });
		}
		else
		{
			schreiber.Write((byte)8);
		}
		schreiber.Write((byte)namen[i].Length);
		schreiber.Write(Encoding.Unicode.GetBytes(namen[i]));
	}

	// ROW je Zeile: INTN und FLTN mit Länge 0 oder 8, NVARCHAR mit Länge in Bytes (0xFFFF = NULL)
	foreach (object[] zeile in zeilen)
	{
		schreiber.Write((byte)0xD1);
		for (int i = 0; i < zeile.Length; i++)
		{
			if (typen[i] == 0xE7)
			{
				byte[] text = zeile[i] is DBNull ? null : Encoding.Unicode.GetBytes(Convert.ToString(zeile[i], CultureInfo.InvariantCulture));
				schreiber.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
				schreiber.Write(text ?? new byte[0]);
			}
			else if (zeile[i] is DBNull)
			{
				schreiber.Write((byte)0);
			}
			else
			{
				schreiber.Write((byte)8);
				if (typen[i] == 0x26)
				{
					schreiber.Write(Convert.ToInt64(zeile[i], CultureInfo.InvariantCulture));
				}
				else
				{
					schreiber.Write(Convert.ToDouble(zeile[i], CultureInfo.InvariantCulture));
				}
			}
		}
	}
	SchreibenDone(schreiber, 0x10, 0xC1, zeilen.Count);
}

void SchreibenDone(BinaryWriter schreiber, ushort status, ushort befehl, long anzahl)
{
	schreiber.Write((byte)0xFD);
	schreiber.Write(status);
	schreiber.Write(befehl);
	schreiber.Write(anzahl);
}

(byte, byte[]) Lesen(NetworkStream verbindung)
{
	// Eine Nachricht aus Paketen: Typ, Status (0x01 = letztes), Länge big-endian mit den 8 Kopfbytes
	MemoryStream nachricht = new MemoryStream();
	byte[] kopf = new byte[8];
	do
	{
		verbindung.ReadExactly(kopf);
		byte[] teil = new byte[(kopf[2] << 8 | kopf[3]) - 8];
		verbindung.ReadExactly(teil);
		nachricht.Write(teil);
	}
	while ((kopf[1] & 0x01) == 0);
	return (kopf[0], nachricht.ToArray());
}

void Senden(NetworkStream verbindung, byte[] daten)
{
	// Antwortpakete (Typ 0x04) zu höchstens 4096 Bytes
	int position = 0;
	byte nummer = 1;
	do
	{
		int laenge = Math.Min(4088, daten.Length - position);
		byte letztes = (byte)(position + laenge == daten.Length ? 1 : 0);
		verbindung.Write(new byte[] { 0x04, letztes, (byte)((laenge + 8) >> 8), (byte)(laenge + 8), 0, 0, nummer++, 0 });
		verbindung.Write(daten, position, laenge);
		position += laenge;
	}
	while (position < daten.Length);
}
