/*
 * Holds one special price whose nine quantity and price tiers sit in three parallel arrays of
 * nine, where index i is tier i+1. The Set methods take 1-based tier numbers, and
 * CalculateChecksum hashes the single fields and all three arrays through ssChecksum.
 */
namespace Teldevia.BusPro.SyncData
{
	/// <summary>
	/// Special price of a customer or customer group for an article or article group, in nine tiers.
	/// </summary>
	public class ssSpezialpreisData
	{
		public int Datensatznummer { get; set; }
		public int DatensatznummerKunde { get; set; }
		public string Kundennummer { get; set; }
		public int DatensatznummerArtikel { get; set; }
		public string Artikelnummer { get; set; }
		public string Kundengruppe { get; set; }
		public string Artikelgruppe { get; set; }
		public string Waehrung { get; set; }
		public string Steuercode { get; set; }
		public int[] Menge { get; set; } = new int[9];
		public decimal[] Preis { get; set; } = new decimal[9];
		public bool[] Prozent { get; set; } = new bool[9];
		public string Checksumme { get; set; }

		#region Staffeln 1 bis 9
		public void SetMenge(int iStaffel, int iMenge)
		{
			// iStaffel runs from 1 to 9: SetMenge(1, 10) writes Menge[0], and with the default
			// arrays 0 or 10 throws IndexOutOfRangeException.
			Menge[iStaffel - 1] = iMenge;
		}

		public void SetPreis(int iStaffel, decimal decPreis)
		{
			Preis[iStaffel - 1] = decPreis;
		}

		public void SetProzent(int iStaffel, bool bProzent)
		{
			Prozent[iStaffel - 1] = bProzent;
		}
		#endregion

		public void CalculateChecksum()
		{
			// ssChecksum flattens the arrays element by element, so with the default arrays all 27
			// tier values count.
			Checksumme = ssChecksum.Calculate(Datensatznummer, DatensatznummerKunde, Kundennummer, DatensatznummerArtikel,
				Artikelnummer, Kundengruppe, Artikelgruppe, Waehrung, Steuercode,
				Menge, Preis, Prozent);
		}
	}
}
