/*
 * Holds one article record as plain properties, which XmlSerializer sends through AddArtikel and
 * UpdateArtikel of Sync2. CalculateChecksum fills Checksumme from all other properties through
 * ssChecksum.
 */
using System;

namespace Teldevia.BusPro.SyncData
{
	/// <summary>
	/// Article as it is sent to the shop.
	/// </summary>
	public class ssArtikelData
	{
		public int Datensatznummer { get; set; }
		public DateTime Erstellungsdatum { get; set; }
		public DateTime Mutationsdatum { get; set; }
		public string Artikelnummer { get; set; }
		public string Bezeichnung1 { get; set; }
		public string Bezeichnung2 { get; set; }
		public string Bezeichnung3 { get; set; }
		public string Einheit { get; set; }
		public int Dezimalstellen { get; set; }
		public string Gruppe { get; set; }
		public string Lagerposition { get; set; }
		public int VstCode { get; set; }
		public int MwstCode { get; set; }
		public decimal PreisEk { get; set; }
		public decimal PreisVk { get; set; }
		public int Preiseinheit { get; set; }
		public string Lieferantennummer { get; set; }
		public string Bestellnummer { get; set; }
		public decimal Bewertungspreis { get; set; }
		public int Bestellmenge { get; set; }
		public int Mindestbestand { get; set; }
		public string Beschreibung { get; set; }
		public decimal LagerBestellt { get; set; }
		public decimal LagerAnLager { get; set; }
		public decimal LagerReserviert { get; set; }
		public decimal LagerStorniert { get; set; }
		public decimal LagerVerkauft { get; set; }
		public string WeitereFelder { get; set; }
		public string Checksumme { get; set; }

		/// <summary>
		/// Checksumme itself is not part of the input, so repeated calls give the same value, but
		/// nothing refreshes it when another property changes. DateTime and decimal values are
		/// formatted with the invariant culture, so regional settings don't alter the result.
		/// Argument order counts: swapping two arguments with different values changes the
		/// checksum.
		/// </summary>
		public void CalculateChecksum()
		{
			Checksumme = ssChecksum.Calculate(Datensatznummer, Erstellungsdatum, Mutationsdatum, Artikelnummer,
				Bezeichnung1, Bezeichnung2, Bezeichnung3, Einheit, Dezimalstellen, Gruppe, Lagerposition, VstCode, MwstCode,
				PreisEk, PreisVk, Preiseinheit, Lieferantennummer, Bestellnummer, Bewertungspreis, Bestellmenge, Mindestbestand,
				Beschreibung, LagerBestellt, LagerAnLager, LagerReserviert, LagerStorniert, LagerVerkauft, WeitereFelder);
		}
	}
}
