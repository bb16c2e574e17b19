/*
 * Wraps the shop's SOAP web service for syncing articles, article files, customers and special
 * prices and for fetching new orders. Each public method makes one blocking HTTP POST through
 * SoapHttpClientProtocol.Invoke, which serializes the arguments into a wrapper element named after
 * the method and returns the deserialized result at index 0 of an array. Login yields a session
 * Guid, and every other method takes such a Guid as its first argument. A SOAP fault from the
 * server surfaces as a SoapException from Invoke, before any cast runs.
 */
using System;
using System.Data;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;

namespace Teldevia.BusPro.SyncData
{
	/// <summary>
	/// Client of the shop's web service Sync2.asmx (SOAP 1.1, document/literal), as a web reference proxy.
	/// The sync info calls return the table "syncinfo": id, datensatznummer, checksumme, and for the files
	/// also datei_nummer, bild_groesse_id (1 to 3, 0 for a file that is no picture) and sync_state.
	/// </summary>
	[WebServiceBinding(Name = "Sync2Soap", Namespace = Sync2.const_Namespace)]
	public class Sync2 : SoapHttpClientProtocol
	{
		/// <summary>
		/// Used for every call's SOAPAction header (namespace plus method name) and for its request
		/// and response namespaces. ShopServer reads it too, so changing it changes the XML on both
		/// sides.
		/// </summary>
		public const string const_Namespace = "http://tempuri.org/";

		/// <summary>
		/// Builds the endpoint from the server's base address. Trailing slashes are trimmed, so a
		/// base of x/ and one of x both give x/Sync2.asmx. A null sServer throws
		/// NullReferenceException here.
		/// </summary>
		public Sync2(string sServer)
		{
			this.Url = sServer.TrimEnd('/') + "/Sync2.asmx";
		}

		/// <summary>
		/// Wrapped, literal style: the request is one Login element whose children are named
		/// sUsername and sPassword after the C# parameters. Renaming a parameter therefore changes
		/// the XML the server sees, and the same holds for every method below.
		/// </summary>
		[SoapDocumentMethod(const_Namespace + "Login", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public Guid Login(string sUsername, string sPassword)
		{
			// Invoke returns the return value followed by any out values; with no out parameters,
			// the array has just the one element read here.
			return (Guid)this.Invoke("Login", new object[] { sUsername, sPassword })[0];
		}

		[SoapDocumentMethod(const_Namespace + "Logout", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public void Logout(Guid gSessionId)
		{
			// As a void method, the call still sends the request and waits for the empty response,
			// and a fault still throws.
			this.Invoke("Logout", new object[] { gSessionId });
		}

		[SoapDocumentMethod(const_Namespace + "GetShopInformation", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public ssShopInformation GetShopInformation(Guid gSessionId)
		{
			// The result gives the width and height of picture sizes 1 to 3, which the
			// iBildGroesseId arguments of the file calls name.
			return (ssShopInformation)this.Invoke("GetShopInformation", new object[] { gSessionId })[0];
		}

		[SoapDocumentMethod(const_Namespace + "GetArtikelSyncInfo", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public DataSet GetArtikelSyncInfo(Guid gSessionId)
		{
			// XmlSerializer rebuilds the DataSet on the client from the schema and data in the
			// response. A row's checksumme can be set against a value from CalculateChecksum to
			// see whether a record differs.
			return (DataSet)this.Invoke("GetArtikelSyncInfo", new object[] { gSessionId })[0];
		}

		[SoapDocumentMethod(const_Namespace + "AddArtikel", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public int AddArtikel(Guid gSessionId, ssArtikelData oArtikel)
		{
			// oArtikel is serialized property by property, Checksumme included, so
			// CalculateChecksum must run first if the sent checksum is to match the other fields.
			return (int)this.Invoke("AddArtikel", new object[] { gSessionId, oArtikel })[0];
		}

		[SoapDocumentMethod(const_Namespace + "UpdateArtikel", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool UpdateArtikel(Guid gSessionId, ssArtikelData oArtikel)
		{
			return (bool)this.Invoke("UpdateArtikel", new object[] { gSessionId, oArtikel })[0];
		}

		[SoapDocumentMethod(const_Namespace + "RemoveArtikel", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool RemoveArtikel(Guid gSessionId, int[] arrIds)
		{
			return (bool)this.Invoke("RemoveArtikel", new object[] { gSessionId, arrIds })[0];
		}

		[SoapDocumentMethod(const_Namespace + "GetArtikelDateiSyncInfoAll", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public DataSet GetArtikelDateiSyncInfoAll(Guid gSessionId)
		{
			return (DataSet)this.Invoke("GetArtikelDateiSyncInfoAll", new object[] { gSessionId })[0];
		}

		[SoapDocumentMethod(const_Namespace + "AddArtikelDatei", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public int AddArtikelDatei(Guid gSessionId, int iArtikelId, bool bIstBild, int iBildGroesseId, int iDateiNummer, string sFilename, string sMimeType, byte[] arrData, string sChecksumme)
		{
			// arrData travels base64-encoded inside the XML, so a 300000-byte file becomes 400000
			// characters of request body. bIstBild goes with iBildGroesseId: 0 for a file that is
			// no picture, 1 to 3 for a picture size from GetShopInformation.
			return (int)this.Invoke("AddArtikelDatei", new object[] { gSessionId, iArtikelId, bIstBild, iBildGroesseId, iDateiNummer, sFilename, sMimeType, arrData, sChecksumme })[0];
		}

		[SoapDocumentMethod(const_Namespace + "UpdateArtikelDatei", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool UpdateArtikelDatei(Guid gSessionId, int iArtikelId, int iId, bool bIstBild, int iBildGroesseId, int iDateiNummer, string sFilename, string sMimeType, byte[] arrData, string sChecksumme)
		{
			// Takes both the article id and the file's own iId, and sends every field, including
			// the full file content, not only the changed ones.
			return (bool)this.Invoke("UpdateArtikelDatei", new object[] { gSessionId, iArtikelId, iId, bIstBild, iBildGroesseId, iDateiNummer, sFilename, sMimeType, arrData, sChecksumme })[0];
		}

		[SoapDocumentMethod(const_Namespace + "RemoveArtikelDatei", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool RemoveArtikelDatei(Guid gSessionId, int iArtikelId, int iId)
		{
			return (bool)this.Invoke("RemoveArtikelDatei", new object[] { gSessionId, iArtikelId, iId })[0];
		}

		[SoapDocumentMethod(const_Namespace + "GetDebitorSyncInfo", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public DataSet GetDebitorSyncInfo(Guid gSessionId)
		{
			return (DataSet)this.Invoke("GetDebitorSyncInfo", new object[] { gSessionId })[0];
		}

		[SoapDocumentMethod(const_Namespace + "AddDebitor", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public int AddDebitor(Guid gSessionId, ssDebitorData2 oDebitor)
		{
			return (int)this.Invoke("AddDebitor", new object[] { gSessionId, oDebitor })[0];
		}

		[SoapDocumentMethod(const_Namespace + "UpdateDebitor", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool UpdateDebitor(Guid gSessionId, ssDebitorData2 oDebitor)
		{
			return (bool)this.Invoke("UpdateDebitor", new object[] { gSessionId, oDebitor })[0];
		}

		[SoapDocumentMethod(const_Namespace + "RemoveDebitor", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool RemoveDebitor(Guid gSessionId, int[] arrIds)
		{
			return (bool)this.Invoke("RemoveDebitor", new object[] { gSessionId, arrIds })[0];
		}

		[SoapDocumentMethod(const_Namespace + "GetSpezialpreisSyncInfo", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public DataSet GetSpezialpreisSyncInfo(Guid gSessionId)
		{
			return (DataSet)this.Invoke("GetSpezialpreisSyncInfo", new object[] { gSessionId })[0];
		}

		[SoapDocumentMethod(const_Namespace + "AddSpezialpreis", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public int AddSpezialpreis(Guid gSessionId, ssSpezialpreisData oSpezialpreis)
		{
			// The nine tiers travel as the three arrays Menge, Preis and Prozent, with index 0
			// holding tier 1.
			return (int)this.Invoke("AddSpezialpreis", new object[] { gSessionId, oSpezialpreis })[0];
		}

		[SoapDocumentMethod(const_Namespace + "UpdateSpezialpreis", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool UpdateSpezialpreis(Guid gSessionId, ssSpezialpreisData oSpezialpreis)
		{
			return (bool)this.Invoke("UpdateSpezialpreis", new object[] { gSessionId, oSpezialpreis })[0];
		}

		[SoapDocumentMethod(const_Namespace + "RemoveSpezialpreis", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool RemoveSpezialpreis(Guid gSessionId, int[] arrIds)
		{
			return (bool)this.Invoke("RemoveSpezialpreis", new object[] { gSessionId, arrIds })[0];
		}

		[SoapDocumentMethod(const_Namespace + "GetNeueAuftraege", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public DS_BusProAuftrag2 GetNeueAuftraege(Guid gSessionId)
		{
			return (DS_BusProAuftrag2)this.Invoke("GetNeueAuftraege", new object[] { gSessionId })[0];
		}

		[SoapDocumentMethod(const_Namespace + "UpdateAuftragExportFlag", RequestNamespace = const_Namespace, ResponseNamespace = const_Namespace, Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Wrapped)]
		public bool UpdateAuftragExportFlag(Guid gSessionId, int[] arrAuftragIds)
		{
			return (bool)this.Invoke("UpdateAuftragExportFlag", new object[] { gSessionId, arrAuftragIds })[0];
		}
	}
}
