// Stand-in for the online shop's server (see ShopServer.cs): the calls of Sync2 on data held in memory.
// Each call that changes data writes one line to the console.
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.IO;
using System.Linq;
using Teldevia.BusPro.SyncData;

namespace ShopServer
{
	public class ShopService
	{
		public class ArtikelDatei
		{
			public int Id, ArtikelId, BildGroesseId, DateiNummer;
			public bool IstBild;
			public string Filename, MimeType, Checksumme;
			public byte[] Data;
		}

		private readonly string m_sUsername;
		private readonly string m_sPassword;
		private readonly HashSet<Guid> m_Sessions = new HashSet<Guid>();
		private readonly HashSet<int> m_ExportierteAuftraege = new HashSet<int>();
		private readonly DS_BusProAuftrag2 m_dsAuftraege = new DS_BusProAuftrag2();
		private int m_iNextId = 1;

		public readonly Dictionary<int, ssArtikelData> Artikel = new Dictionary<int, ssArtikelData>();
		public readonly Dictionary<int, ArtikelDatei> Dateien = new Dictionary<int, ArtikelDatei>();
		public readonly Dictionary<int, ssDebitorData2> Debitoren = new Dictionary<int, ssDebitorData2>();
		public readonly Dictionary<int, ssSpezialpreisData> Spezialpreise = new Dictionary<int, ssSpezialpreisData>();
		public readonly ssShopInformation ShopInformation = new ssShopInformation
			{ BildBreite1 = 80, BildHoehe1 = 80, BildBreite2 = 200, BildHoehe2 = 200, BildBreite3 = 640, BildHoehe3 = 480 };

		public ShopService(string sUsername, string sPassword, string sOrdersFile)
		{
			m_sUsername = sUsername;
			m_sPassword = sPassword;
			if (sOrdersFile != null)
				m_dsAuftraege.ReadXml(sOrdersFile);
		}

		#region Anmeldung
		public Guid Login(string sUsername, string sPassword)
		{
			if (sUsername != m_sUsername || sPassword != m_sPassword)
			{
				Console.WriteLine("Login: abgelehnt für " + sUsername);
				return Guid.Empty;
			}
			Guid gSessionId = Guid.NewGuid();
			m_Sessions.Add(gSessionId);
			Console.WriteLine("Login: " + sUsername);
			return gSessionId;
		}

		public void Logout(Guid gSessionId)
		{
			m_Sessions.Remove(gSessionId);
		}

		public ssShopInformation GetShopInformation(Guid gSessionId)
		{
			checkSession(gSessionId);
			return ShopInformation;
		}

		private void checkSession(Guid gSessionId)
		{
			if (!m_Sessions.Contains(gSessionId))
				throw new InvalidOperationException("Keine gültige Sitzung");
		}
		#endregion

		#region Artikel
		public DataSet GetArtikelSyncInfo(Guid gSessionId)
		{
			checkSession(gSessionId);
			return syncInfo(Artikel.Select(kv => new object[] { kv.Key, kv.Value.Datensatznummer, kv.Value.Checksumme }), false);
		}

		public int AddArtikel(Guid gSessionId, ssArtikelData oArtikel)
		{
			checkSession(gSessionId);
			int iId = m_iNextId++;
			Artikel[iId] = oArtikel;
			Console.WriteLine("AddArtikel: " + iId + " " + oArtikel.Artikelnummer + " " + oArtikel.Bezeichnung1 + " " + oArtikel.PreisVk);
			return iId;
		}

		public bool UpdateArtikel(Guid gSessionId, ssArtikelData oArtikel)
		{
			checkSession(gSessionId);
			int iId = Artikel.Single(kv => kv.Value.Datensatznummer == oArtikel.Datensatznummer).Key;
			Artikel[iId] = oArtikel;
			Console.WriteLine("UpdateArtikel: " + iId + " " + oArtikel.Artikelnummer + " " + oArtikel.Bezeichnung1 + " " + oArtikel.PreisVk);
			return true;
		}

		public bool RemoveArtikel(Guid gSessionId, int[] arrIds)
		{
			checkSession(gSessionId);
			foreach (int iId in arrIds)
			{
				Console.WriteLine("RemoveArtikel: " + iId + " " + Artikel[iId].Artikelnummer);
				Artikel.Remove(iId);
				foreach (ArtikelDatei datei in Dateien.Values.Where(d => d.ArtikelId == iId).ToList())
					Dateien.Remove(datei.Id);
			}
			return true;
		}
		#endregion

		#region Artikel-Dateien
		public DataSet GetArtikelDateiSyncInfoAll(Guid gSessionId)
		{
			checkSession(gSessionId);
			return syncInfo(Dateien.Values.Select(d => new object[] { d.Id, Artikel[d.ArtikelId].Datensatznummer, d.Checksumme, d.DateiNummer, d.BildGroesseId, 0 }), true);
		}

		public int AddArtikelDatei(Guid gSessionId, int iArtikelId, bool bIstBild, int iBildGroesseId, int iDateiNummer, string sFilename, string sMimeType, byte[] arrData, string sChecksumme)
		{
			checkSession(gSessionId);
			if (!Artikel.ContainsKey(iArtikelId))
				throw new ArgumentException("Unbekannter Artikel " + iArtikelId);
			ArtikelDatei datei = new ArtikelDatei { Id = m_iNextId++, ArtikelId = iArtikelId };
			storeDatei("AddArtikelDatei", datei, bIstBild, iBildGroesseId, iDateiNummer, sFilename, sMimeType, arrData, sChecksumme);
			return datei.Id;
		}

		public bool UpdateArtikelDatei(Guid gSessionId, int iArtikelId, int iId, bool bIstBild, int iBildGroesseId, int iDateiNummer, string sFilename, string sMimeType, byte[] arrData, string sChecksumme)
		{
			checkSession(gSessionId);
			storeDatei("UpdateArtikelDatei", Dateien[iId], bIstBild, iBildGroesseId, iDateiNummer, sFilename, sMimeType, arrData, sChecksumme);
			return true;
		}

		public bool RemoveArtikelDatei(Guid gSessionId, int iArtikelId, int iId)
		{
			checkSession(gSessionId);
			Console.WriteLine("RemoveArtikelDatei: " + iId + " " + Dateien[iId].Filename + " von Artikel " + iArtikelId);
			return Dateien.Remove(iId);
		}

		private void storeDatei(string sCall, ArtikelDatei datei, bool bIstBild, int iBildGroesseId, int iDateiNummer, string sFilename, string sMimeType, byte[] arrData, string sChecksumme)
		{
			datei.IstBild = bIstBild;
			datei.BildGroesseId = iBildGroesseId;
			datei.DateiNummer = iDateiNummer;
			datei.Filename = sFilename;
			datei.MimeType = sMimeType;
			datei.Data = arrData;
			datei.Checksumme = sChecksumme;
			Dateien[datei.Id] = datei;

			string sSize = "";
			if (bIstBild)
				using (Image img = Image.FromStream(new MemoryStream(arrData)))
					sSize = " " + img.Width + "x" + img.Height;
			Console.WriteLine(sCall + ": " + datei.Id + " " + sFilename + " (Datei " + iDateiNummer + ", Grösse " + iBildGroesseId + sSize + ", "
				+ sMimeType + ", " + arrData.Length + " Bytes) für Artikel " + datei.ArtikelId);
		}
		#endregion

		#region Debitoren
		public DataSet GetDebitorSyncInfo(Guid gSessionId)
		{
			checkSession(gSessionId);
			return syncInfo(Debitoren.Select(kv => new object[] { kv.Key, kv.Value.Datensatznummer, kv.Value.Checksumme }), false);
		}

		public int AddDebitor(Guid gSessionId, ssDebitorData2 oDebitor)
		{
			checkSession(gSessionId);
			int iId = m_iNextId++;
			Debitoren[iId] = oDebitor;
			Console.WriteLine("AddDebitor: " + iId + " " + oDebitor.Kundennummer + " " + oDebitor.Name + " " + oDebitor.Benutzername);
			return iId;
		}

		public bool UpdateDebitor(Guid gSessionId, ssDebitorData2 oDebitor)
		{
			checkSession(gSessionId);
			int iId = Debitoren.Single(kv => kv.Value.Datensatznummer == oDebitor.Datensatznummer).Key;
			Debitoren[iId] = oDebitor;
			Console.WriteLine("UpdateDebitor: " + iId + " " + oDebitor.Kundennummer + " " + oDebitor.Name + " " + oDebitor.Benutzername);
			return true;
		}

		public bool RemoveDebitor(Guid gSessionId, int[] arrIds)
		{
			checkSession(gSessionId);
			foreach (int iId in arrIds)
			{
				Console.WriteLine("RemoveDebitor: " + iId + " " + Debitoren[iId].Kundennummer);
				Debitoren.Remove(iId);
			}
			return true;
		}
		#endregion

		#region Spezialpreise
		public DataSet GetSpezialpreisSyncInfo(Guid gSessionId)
		{
			checkSession(gSessionId);
			return syncInfo(Spezialpreise.Select(kv => new object[] { kv.Key, kv.Value.Datensatznummer, kv.Value.Checksumme }), false);
		}

		public int AddSpezialpreis(Guid gSessionId, ssSpezialpreisData oSpezialpreis)
		{
			checkSession(gSessionId);
			int iId = m_iNextId++;
			Spezialpreise[iId] = oSpezialpreis;
			Console.WriteLine("AddSpezialpreis: " + iId + " " + describe(oSpezialpreis));
			return iId;
		}

		public bool UpdateSpezialpreis(Guid gSessionId, ssSpezialpreisData oSpezialpreis)
		{
			checkSession(gSessionId);
			int iId = Spezialpreise.Single(kv => kv.Value.Datensatznummer == oSpezialpreis.Datensatznummer).Key;
			Spezialpreise[iId] = oSpezialpreis;
			Console.WriteLine("UpdateSpezialpreis: " + iId + " " + describe(oSpezialpreis));
			return true;
		}

		public bool RemoveSpezialpreis(Guid gSessionId, int[] arrIds)
		{
			checkSession(gSessionId);
			foreach (int iId in arrIds)
			{
				Console.WriteLine("RemoveSpezialpreis: " + iId + " " + describe(Spezialpreise[iId]));
				Spezialpreise.Remove(iId);
			}
			return true;
		}

		private static string describe(ssSpezialpreisData oSpez)
		{
			string s = "Kunde " + oSpez.Kundennummer + oSpez.Kundengruppe + ", Artikel " + oSpez.Artikelnummer + oSpez.Artikelgruppe + ":";
			for (int i = 0; i < 9; i++)
				if (oSpez.Menge[i] != 0 || oSpez.Preis[i] != 0)
					s += " ab " + oSpez.Menge[i] + " " + oSpez.Preis[i] + (oSpez.Prozent[i] ? "%" : "");
			return s;
		}
		#endregion

		#region Aufträge
		public DS_BusProAuftrag2 GetNeueAuftraege(Guid gSessionId)
		{
			checkSession(gSessionId);
			DS_BusProAuftrag2 dsNeu = (DS_BusProAuftrag2)m_dsAuftraege.Copy();
			foreach (DS_BusProAuftrag2.auftragRow drAuftrag in dsNeu.auftrag.Select().Cast<DS_BusProAuftrag2.auftragRow>())
				if (m_ExportierteAuftraege.Contains(drAuftrag.auftrag_id))
				{
					foreach (DS_BusProAuftrag2.positionRow drPosition in drAuftrag.GetpositionRows())
						drPosition.Delete();
					drAuftrag.Delete();
				}
			dsNeu.AcceptChanges();
			return dsNeu;
		}

		public bool UpdateAuftragExportFlag(Guid gSessionId, int[] arrAuftragIds)
		{
			checkSession(gSessionId);
			foreach (int iId in arrAuftragIds)
				m_ExportierteAuftraege.Add(iId);
			Console.WriteLine("UpdateAuftragExportFlag: " + string.Join(", ", arrAuftragIds));
			return true;
		}
		#endregion

		// The table "syncinfo": id, datensatznummer, checksumme, for files also datei_nummer, bild_groesse_id, sync_state
		private static DataSet syncInfo(IEnumerable<object[]> rows, bool bDateien)
		{
			DataSet ds = new DataSet("SyncInfo");
			DataTable dt = ds.Tables.Add("syncinfo");
			dt.Columns.Add("id", typeof(int));
			dt.Columns.Add("datensatznummer", typeof(int));
			dt.Columns.Add("checksumme", typeof(string));
			if (bDateien)
			{
				dt.Columns.Add("datei_nummer", typeof(int));
				dt.Columns.Add("bild_groesse_id", typeof(int));
				dt.Columns.Add("sync_state", typeof(int));
			}
			foreach (object[] row in rows)
				dt.Rows.Add(row);
			return ds;
		}
	}
}
