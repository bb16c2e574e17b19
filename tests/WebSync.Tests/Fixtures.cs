/*
 * Sets up the test fixtures. Shop starts an in-process shop server on a free loopback port with
 * fixed credentials, and builds a MainWindow whose settings point at that server. Mandant creates
 * a fresh temporary mandant folder and writes export files and pictures into it. The static
 * builders produce tilde-delimited export records, each ending in an end marker and CRLF, which
 * the tests pass to Mandant.Write. A Shop must be disposed so that its server stops.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace WebSync.Tests
{
	/// <summary>The stand-in shop server, started on 127.0.0.1 with user "shop" and password "geheim".</summary>
	internal class Shop : IDisposable
	{
		/// <summary>
		/// The port is fixed by FreePort when this field initializer runs, before the constructor,
		/// so the server starts on the same URL that Window gives the program.
		/// </summary>
		public readonly string Url = "http://127.0.0.1:" + FreePort();
		public readonly ShopServer.ShopServer Server;

		public Shop(string sOrdersFile = null)
		{
			// The server gets the URL with a trailing slash. sOrdersFile is passed through as it
			// is and is null when a test needs no orders.
			Server = new ShopServer.ShopServer(Url + "/", "shop", "geheim", sOrdersFile);
			Server.Start();
		}

		public ShopServer.ShopService Service { get { return Server.Service; } }

		public MainWindow Window(Mandant mandant, params string[] arrCheckBoxes)
		{
			// These are name/value pairs as MainWindow expects them. Each listed checkbox is
			// appended as CheckBox plus its name, set to True, so Window(m, "Artikel") adds
			// CheckBoxArtikel=True.
			string[] arrSettings = { "BusProMandant", mandant.Folder, "ShopServer", Url, "Username", "shop", "Password", "geheim" };
			foreach (string sCheckBox in arrCheckBoxes)
				arrSettings = arrSettings.Concat(new[] { "CheckBox" + sCheckBox, "True" }).ToArray();
			return new MainWindow(arrSettings);
		}

		public static int FreePort()
		{
			// Binding to port 0 lets the system pick an unused port. The listener stops at once so
			// the server can bind that port itself.
			TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int iPort = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			return iPort;
		}

		public void Dispose()
		{
			Server.Stop();
		}
	}

	/// <summary>A BusPro Mandant folder with -control.dat and a pics folder.</summary>
	internal class Mandant
	{
		/// <summary>
		/// Each Mandant gets a new, randomly named folder under the temp path.
		/// </summary>
		public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

		public Mandant(bool bControlDat = true)
		{
			if (bControlDat) File.WriteAllText(Path.Combine(Folder, "-control.dat"), "");
		}

		/// <summary>
		/// The folder is created on every read, so it exists before a picture is saved into it.
		/// CreateDirectory leaves an existing folder as it is.
		/// </summary>
		public string Pics { get { return Directory.CreateDirectory(Path.Combine(Folder, "pics")).FullName; } }

		public void Write(string sFile, params string[] arrRecords)
		{
			File.WriteAllText(Path.Combine(Folder, sFile), string.Concat(arrRecords));
		}

		public void Picture(string sFile, int iWidth, int iHeight, Color color)
		{
			using (Bitmap bmp = new Bitmap(iWidth, iHeight))
			{
				using (Graphics g = Graphics.FromImage(bmp)) g.Clear(color);
				bmp.Save(Path.Combine(Pics, sFile), ImageFormat.Jpeg);
			}
		}

		/// <summary>A record of a BusPro export file: ~TAG~field~~field~~...~ENDREC~</summary>
		public static string Record(string sTag, params string[] arrFields)
		{
			// Fields are joined by a double tilde, so Record("X", "a", "b") gives ~X~a~~b~ENDREC~
			// followed by CRLF.
			return "~" + sTag + "~" + string.Join("~~", arrFields) + "~ENDREC~\r\n";
		}

		public static string Artikel(int iNr, string sArtikelnummer, string sPreis, string sBeschreibung, params string[] arrExtra)
		{
			// Fields beyond the 27 fixed ones come from arrExtra. The loader keeps these surplus
			// fields apart, as RuleTests checks.
			return Record("ITEMREC", new[] { iNr.ToString(), "2026-01-05", "2026-02-10", sArtikelnummer, "Artikel " + sArtikelnummer, "", "", "Stk", "0",
				"Kleinteile", "L1", "1", "2.10", sPreis, "L-7", "B-" + iNr, "2.00", "100", "10", "0", "250", "5", "0", "40", sBeschreibung, "0", "1" }.Concat(arrExtra).ToArray());
		}

		public static string Debitor(int iNr, string sKundennummer, string sName, string sNotiz, params string[] arrExtra)
		{
			return Record("CUSTREC", new[] { iNr.ToString(), "2026-01-05", "2026-02-10", sKundennummer, "Firma", sName, "HB", "Bahnhofstrasse 1", "",
				"8000 Zürich", "044 000 00 00", "", "info@kunde.example", "", sNotiz, "A", "D", "Post" }.Concat(arrExtra).ToArray());
		}

		/// <param name="arrStaffeln">menge, preis, % code for each tier given; the rest of the nine stay empty</param>
		public static string Spezialpreis(int iNr, string sKundennummer, string sArtikelnummer, params string[] arrStaffeln)
		{
			// The record has nine fixed fields, then nine tiers of three fields each: 9 + 27 = 36
			// fields.
			string[] arrFields = new string[36];
			new[] { iNr.ToString(), "1", sKundennummer, "2", sArtikelnummer, "", "", "CHF", "1" }.CopyTo(arrFields, 0);
			for (int i = 9; i < 36; i++)
				arrFields[i] = i - 9 < arrStaffeln.Length ? arrStaffeln[i - 9] : (i % 3 == 2 ? "" : "0");
			return Record("CPRCREC", arrFields);
		}
	}
}
