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
			return syncInfo(gSessionId, Artikel, a => a.Datensatznummer, a => a.Checksumme);
		}

		public int AddArtikel(Guid gSessionId, ssArtikelData oArtikel)
		{
			return add(gSessionId, "AddArtikel", Artikel, oArtikel, describe);
		}

		public bool UpdateArtikel(Guid gSessionId, ssArtikelData oArtikel)
		{
			return update(gSessionId, "UpdateArtikel", Artikel, oArtikel, a => a.Datensatznummer, describe);
		}

		public bool RemoveArtikel(Guid gSessionId, int[] arrIds)
		{
			remove(gSessionId, "RemoveArtikel", Artikel, arrIds, describe);
			foreach (ArtikelDatei datei in Dateien.Values.Where(d => arrIds.Contains(d.ArtikelId)).ToList())
				Dateien.Remove(datei.Id);
			return true;
		}

		private static string describe(ssArtikelData oArtikel)
		{
			return oArtikel.Artikelnummer + " " + oArtikel.Bezeichnung1 + " " + oArtikel.PreisVk;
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
			return syncInfo(gSessionId, Debitoren, d => d.Datensatznummer, d => d.Checksumme);
		}

		public int AddDebitor(Guid gSessionId, ssDebitorData2 oDebitor)
		{
			return add(gSessionId, "AddDebitor", Debitoren, oDebitor, describe);
		}

		public bool UpdateDebitor(Guid gSessionId, ssDebitorData2 oDebitor)
		{
			return update(gSessionId, "UpdateDebitor", Debitoren, oDebitor, d => d.Datensatznummer, describe);
		}

		public bool RemoveDebitor(Guid gSessionId, int[] arrIds)
		{
			return remove(gSessionId, "RemoveDebitor", Debitoren, arrIds, describe);
		}

		private static string describe(ssDebitorData2 oDebitor)
		{
			return oDebitor.Kundennummer + " " + oDebitor.Name + " " + oDebitor.Benutzername;
		}
		#endregion

		#region Spezialpreise
		public DataSet GetSpezialpreisSyncInfo(Guid gSessionId)
		{
			return syncInfo(gSessionId, Spezialpreise, s => s.Datensatznummer, s => s.Checksumme);
		}

		public int AddSpezialpreis(Guid gSessionId, ssSpezialpreisData oSpezialpreis)
		{
			return add(gSessionId, "AddSpezialpreis", Spezialpreise, oSpezialpreis, describe);
		}

		public bool UpdateSpezialpreis(Guid gSessionId, ssSpezialpreisData oSpezialpreis)
		{
			return update(gSessionId, "UpdateSpezialpreis", Spezialpreise, oSpezialpreis, s => s.Datensatznummer, describe);
		}

		public bool RemoveSpezialpreis(Guid gSessionId, int[] arrIds)
		{
			return remove(gSessionId, "RemoveSpezialpreis", Spezialpreise, arrIds, describe);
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

		#region Datensätze
		private int add<T>(Guid gSessionId, string sCall, Dictionary<int, T> store, T oData, Func<T, string> describe)
		{
			checkSession(gSessionId);
			int iId = m_iNextId++;
			store[iId] = oData;
			Console.WriteLine(sCall + ": " + iId + " " + describe(oData));
			return iId;
		}

		private bool update<T>(Guid gSessionId, string sCall, Dictionary<int, T> store, T oData, Func<T, int> datensatznummer, Func<T, string> describe)
		{
			checkSession(gSessionId);
			int iId = store.Single(kv => datensatznummer(kv.Value) == datensatznummer(oData)).Key;
			store[iId] = oData;
			Console.WriteLine(sCall + ": " + iId + " " + describe(oData));
			return true;
		}

		private bool remove<T>(Guid gSessionId, string sCall, Dictionary<int, T> store, int[] arrIds, Func<T, string> describe)
		{
			checkSession(gSessionId);
			foreach (int iId in arrIds)
			{
				Console.WriteLine(sCall + ": " + iId + " " + describe(store[iId]));
				store.Remove(iId);
			}
			return true;
		}

		private DataSet syncInfo<T>(Guid gSessionId, Dictionary<int, T> store, Func<T, int> datensatznummer, Func<T, string> checksumme)
		{
			checkSession(gSessionId);
			return syncInfo(store.Select(kv => new object[] { kv.Key, datensatznummer(kv.Value), checksumme(kv.Value) }), false);
		}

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
		#endregion
	}
}
