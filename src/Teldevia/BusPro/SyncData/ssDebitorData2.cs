/*
 * Holds one customer record, with the shop login Benutzername and Passwort, for AddDebitor and
 * UpdateDebitor of Sync2. CalculateChecksum hashes every other property into Checksumme through
 * ssChecksum.
 */
using System;

namespace Teldevia.BusPro.SyncData
{
	/// <summary>
	/// Customer as it is sent to the shop, with the shop login of the customer.
	/// </summary>
	public class ssDebitorData2
	{
		public int Datensatznummer { get; set; }
		public DateTime Erstellungsdatum { get; set; }
		public DateTime Mutationsdatum { get; set; }
		public string Kundennummer { get; set; }
		public string Anrede { get; set; }
		public string Name { get; set; }
		public string Zustaendig { get; set; }
		public string Strasse { get; set; }
		public string Postfach { get; set; }
		public string PlzOrt { get; set; }
		public string Telefon { get; set; }
		public string Telefax { get; set; }
		public string Email { get; set; }
		public string Url { get; set; }
		public string Gruppe { get; set; }
		public string Sprache { get; set; }
		public string Versandart { get; set; }
		public string Benutzername { get; set; }
		public string Passwort { get; set; }
		public string WeitereFelder { get; set; }
		public string Checksumme { get; set; }

		public void CalculateChecksum()
		{
			// Each value enters as its length, a colon, its text and a semicolon. A null string
			// and an empty one both give "0:;", so switching between them leaves the checksum
			// unchanged.
			Checksumme = ssChecksum.Calculate(Datensatznummer, Erstellungsdatum, Mutationsdatum, Kundennummer, Anrede, Name,
				Zustaendig, Strasse, Postfach, PlzOrt, Telefon, Telefax, Email, Url, Gruppe, Sprache, Versandart,
				Benutzername, Passwort, WeitereFelder);
		}
	}
}
