/*
 * Runs full syncs of articles, customers and special prices against the in-process shop server,
 * twice each. After the first run it checks the shop's stored data. After the second run it
 * counts, from the server's console log, which add, update and remove calls were made. Sync
 * captures that console output for one click of cmdStartSync, and Count tallies the log lines of
 * one call. A refused login must send nothing.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using ShopServer;
using Xunit;

namespace WebSync.Tests
{
	[Collection("Programm")]
	public class SyncTests
	{
		private const string const_Erfolg = "Synchronisation erfolgreich abgeschlossen!";

		// Runs the sync and returns what the shop wrote to its console
		private static string Sync(MainWindow main)
		{
			// Console output is redirected only for the click and restored in finally, so a
			// failing sync does not leave the console captured for later tests.
			TextWriter twConsole = Console.Out;
			StringWriter sw = new StringWriter();
			Console.SetOut(sw);
			try { main.Click("cmdStartSync"); }
			finally { Console.SetOut(twConsole); }
			return sw.ToString();
		}

		private static int Count(string sLog, string sCall)
		{
			// A line counts only when it starts with the call name and a colon, so UpdateArtikel
			// does not match UpdateArtikelDatei lines.
			return sLog.Split('\n').Count(s => s.StartsWith(sCall + ":"));
		}

		[Fact]
		public void ArticlesArePutAddedUpdatedAndRemovedWithTheirPicturesAndFiles()
		{
			Mandant mandant = new Mandant();
			mandant.Picture("bild.jpg", 400, 300, Color.Red);
			// These bytes are written as the pdf, and the shop must store exactly the same bytes.
			byte[] arrPdf = { 0x25, 0x50, 0x44, 0x46, 1, 2, 3 };
			File.WriteAllBytes(Path.Combine(mandant.Pics, "daten.pdf"), arrPdf);
			// A-100's description lists a picture, the pdf and a file that does not exist. The
			// missing file gives the only message of the first run, in place of the success
			// message.
			mandant.Write("Artikel.txt", Mandant.Artikel(1, "A-100", "4.20", "Schraube\r\n!X\r\n[pics]\r\nbild.jpg\r\ndaten.pdf\r\nfehlt.jpg\r\n"),
				Mandant.Artikel(2, "A-200", "0.35", ""), Mandant.Artikel(3, "A-300", "9.90", ""));
			using (Shop shop = new Shop())
			using (MainWindow main = shop.Window(mandant, "Artikel"))
			{
				Sync(main);
				Assert.Equal(new[] { "Die Datei [fehlt.jpg] für den Artikel [A-100] wurde nicht gefunden\r\n" }, main.Messages);
				Assert.Equal(new[] { "A-100", "A-200", "A-300" }, shop.Service.Artikel.Values.Select(a => a.Artikelnummer).OrderBy(s => s));
				int iArtikelId = shop.Service.Artikel.Single(a => a.Value.Artikelnummer == "A-100").Key;
				// Every stored file belongs to A-100, the only article with a [pics] block.
				Assert.All(shop.Service.Dateien.Values, d => Assert.Equal(iArtikelId, d.ArtikelId));
				ShopService.ArtikelDatei pdf = shop.Service.Dateien.Values.Single(d => !d.IstBild);
				// The pdf is file number 2, after the picture at 1, and has picture size id 0.
				Assert.Equal(new object[] { "daten.pdf", "application/pdf", 2, 0 }, new object[] { pdf.Filename, pdf.MimeType, pdf.DateiNummer, pdf.BildGroesseId });
				Assert.Equal(arrPdf, pdf.Data);
				// The expected sizes match the picture fitted into 80x80, 200x200 and 640x480 with
				// its aspect kept. 400x300 gives 80x60, 200x150 and 640x480, the largest one
				// scaled up.
				AssertPictureSizes(shop, new Size(80, 60), new Size(200, 150), new Size(640, 480));

				// Second run: A-100 dearer, with a new picture and without the pdf; A-200 unchanged; A-300 gone
				main.Messages.Clear();
				// The picture becomes portrait 300x400. Fitted the same way, it gives 60x80,
				// 150x200 and 360x480, where the height limits the largest.
				mandant.Picture("bild.jpg", 300, 400, Color.Blue);
				mandant.Write("Artikel.txt", Mandant.Artikel(1, "A-100", "4.50", "Schraube\r\n!X\r\n[pics]\r\nbild.jpg\r\n"), Mandant.Artikel(2, "A-200", "0.35", ""));
				string sLog = Sync(main);
				Assert.Equal(new[] { const_Erfolg }, main.Messages);
				// A-100 changed and is updated once, while unchanged A-200 is not sent. The three
				// picture sizes are updated, the dropped pdf is removed, and nothing is added.
				Assert.Equal(new[] { 1, 0, 3, 0, 1 }, new[] { "UpdateArtikel", "AddArtikel", "UpdateArtikelDatei", "AddArtikelDatei", "RemoveArtikelDatei" }.Select(s => Count(sLog, s)));
				Assert.Equal(new[] { "A-100", "A-200" }, shop.Service.Artikel.Values.Select(a => a.Artikelnummer).OrderBy(s => s));
				Assert.Equal(4.50m, shop.Service.Artikel[iArtikelId].PreisVk);
				AssertPictureSizes(shop, new Size(60, 80), new Size(150, 200), new Size(360, 480));
			}
		}

		// The shop holds the picture in its three sizes, as JPEG, aspect kept
		private static void AssertPictureSizes(Shop shop, params Size[] arrSizes)
		{
			// Pictures sorted by size id must have exactly the ids 1, 2 and 3, one entry per size.
			ShopService.ArtikelDatei[] arrBilder = shop.Service.Dateien.Values.Where(d => d.IstBild).OrderBy(d => d.BildGroesseId).ToArray();
			Assert.Equal(new[] { 1, 2, 3 }, arrBilder.Select(d => d.BildGroesseId));
			foreach (ShopService.ArtikelDatei bild in arrBilder)
				using (Image img = Image.FromStream(new MemoryStream(bild.Data)))
				{
					Assert.Equal(System.Drawing.Imaging.ImageFormat.Jpeg.Guid, img.RawFormat.Guid);
					// Size ids 1 to 3 index arrSizes from 0.
					Assert.Equal(arrSizes[bild.BildGroesseId - 1], img.Size);
					Assert.Equal(new object[] { "bild.jpg", "image/jpeg", 1 }, new object[] { bild.Filename, bild.MimeType, bild.DateiNummer });
				}
		}

		[Fact]
		public void CustomersAreAddedUpdatedAndRemovedWithTheirShopLogin()
		{
			Mandant mandant = new Mandant();
			// Only 10001's note carries a login. The other customers have empty notes.
			mandant.Write("Debitor.txt", Mandant.Debitor(1, "10001", "Muster AG", "muster:pw1"), Mandant.Debitor(2, "10002", "Beispiel GmbH", ""),
				Mandant.Debitor(3, "10003", "Alt AG", ""));
			using (Shop shop = new Shop())
			using (MainWindow main = shop.Window(mandant, "Kundenstamm"))
			{
				Sync(main);
				Assert.Equal(new[] { const_Erfolg }, main.Messages);
				Assert.Equal(new[] { "10001", "10002", "10003" }, shop.Service.Debitoren.Values.Select(d => d.Kundennummer).OrderBy(s => s));
				Teldevia.BusPro.SyncData.ssDebitorData2 muster = shop.Service.Debitoren.Values.Single(d => d.Kundennummer == "10001");
				Assert.Equal(new[] { "muster", "pw1", "8000 Zürich" }, new[] { muster.Benutzername, muster.Passwort, muster.PlzOrt });

				// 10001's password changes and 10003 is gone, which gives one update and one
				// remove. Unchanged 10002 is not sent.
				mandant.Write("Debitor.txt", Mandant.Debitor(1, "10001", "Muster AG", "muster:pw2"), Mandant.Debitor(2, "10002", "Beispiel GmbH", ""));
				string sLog = Sync(main);
				Assert.Equal(new[] { 1, 0, 1 }, new[] { "UpdateDebitor", "AddDebitor", "RemoveDebitor" }.Select(s => Count(sLog, s)));
				Assert.Equal(new[] { "10001", "10002" }, shop.Service.Debitoren.Values.Select(d => d.Kundennummer).OrderBy(s => s));
				Assert.Equal("pw2", shop.Service.Debitoren.Values.Single(d => d.Kundennummer == "10001").Passwort);
			}
		}

		[Fact]
		public void SpecialPricesAreAddedUpdatedAndRemovedWithTheirNineTiers()
		{
			Mandant mandant = new Mandant();
			// Record 1 has two tiers, the second of them a percent tier. The other records have
			// one tier each.
			mandant.Write("Spezialpreise.txt", Mandant.Spezialpreis(1, "10001", "A-100", "1", "4.00", "", "10", "5", "%"),
				Mandant.Spezialpreis(2, "10002", "A-100", "1", "3.90", ""), Mandant.Spezialpreis(3, "10003", "A-200", "1", "0.30", ""));
			using (Shop shop = new Shop())
			using (MainWindow main = shop.Window(mandant, "Spezialpreise"))
			{
				Sync(main);
				Assert.Equal(new[] { const_Erfolg }, main.Messages);
				Assert.Equal(3, shop.Service.Spezialpreise.Count);
				Teldevia.BusPro.SyncData.ssSpezialpreisData spez = shop.Service.Spezialpreise.Values.Single(s => s.Datensatznummer == 1);
				// Unused tiers among the nine read 0 and false.
				Assert.Equal(new[] { 1, 10, 0, 0, 0, 0, 0, 0, 0 }, spez.Menge);
				Assert.Equal(new[] { 4.00m, 5m, 0, 0, 0, 0, 0, 0, 0 }, spez.Preis);
				Assert.Equal(new[] { false, true, false, false, false, false, false, false, false }, spez.Prozent);

				// Record 1 gains a third tier, which must reach the shop as Preis[2] = 8. Record 3
				// is gone.
				mandant.Write("Spezialpreise.txt", Mandant.Spezialpreis(1, "10001", "A-100", "1", "4.00", "", "10", "5", "%", "50", "8", "%"),
					Mandant.Spezialpreis(2, "10002", "A-100", "1", "3.90", ""));
				string sLog = Sync(main);
				Assert.Equal(new[] { 1, 0, 1 }, new[] { "UpdateSpezialpreis", "AddSpezialpreis", "RemoveSpezialpreis" }.Select(s => Count(sLog, s)));
				Assert.Equal(new[] { 1, 2 }, shop.Service.Spezialpreise.Values.Select(s => s.Datensatznummer).OrderBy(i => i));
				Assert.Equal(8m, shop.Service.Spezialpreise.Values.Single(s => s.Datensatznummer == 1).Preis[2]);
			}
		}

		[Fact]
		public void RefusedLoginGivesItsMessageAndSendsNothing()
		{
			Mandant mandant = new Mandant();
			mandant.Write("Artikel.txt", Mandant.Artikel(1, "A-100", "4.20", ""));
			using (Shop shop = new Shop())
			using (MainWindow main = shop.Window(mandant, "Artikel"))
			{
				// Only the password box is changed, after the window has read the config, so the
				// login fails while every other entry is valid.
				main.Get<System.Windows.Forms.TextBox>("txtPassword").Text = "falsch";
				Sync(main);
				Assert.Equal(new[] { "Anmeldung fehlgeschlagen! Bitte prüfen Sie den Benutzernamen und das Passwort!" }, main.Messages);
				// After the refused login, no article reaches the shop.
				Assert.Empty(shop.Service.Artikel);
			}
		}
	}
}
