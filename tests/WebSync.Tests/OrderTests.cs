/*
 * Tests the order side of the sync. It covers choosing a mandant folder and turning the orders
 * served from orders.xml into one keystroke macro per order plus an import macro. It also covers a
 * mandant's own template and a fault in it, download mode running the sync on Show, and the
 * placeholder rules of the template replacement. Macro reads a written macro back and checks its
 * 128-byte header. Import builds the import macro text that the tests expect.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Teldevia.BusPro.SyncData;
using Xunit;

namespace WebSync.Tests
{
	[Collection("Programm")]
	public class OrderTests
	{
		/// <summary>
		/// The orders file comes from the test output folder and is handed to the shop server.
		/// </summary>
		private static readonly string const_Orders = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "orders.xml");

		[Fact]
		public void ChoosingTheMandantFillsItCopiesTheMissingMacrosAndMakesPics()
		{
			string sMakro = Path.Combine(MainWindow.ProgramFolder, "makro");
			// Templates are written into the program's makro folder. With the version set to 7,
			// only the version_7 files are expected in the mandant, not the version_8 one.
			string[] arrShipped = { "version_7/-9.mac", "version_7/-91.mac", "version_7/-912.mac", "version_8/-92.mac" };
			foreach (string sFile in arrShipped)
				File.WriteAllText(Path.Combine(sMakro, sFile), sFile);
			Mandant mandant = new Mandant();
			// -91.mac already exists and must keep its content. -912.mac has an old write time and
			// is expected to be replaced by the template.
			File.WriteAllText(Path.Combine(mandant.Folder, "-91.mac"), "eigen");
			File.WriteAllText(Path.Combine(mandant.Folder, "-912.mac"), "alt");
			File.SetLastWriteTime(Path.Combine(mandant.Folder, "-912.mac"), new DateTime(2005, 12, 10));
			try
			{
				using (MainWindow main = new MainWindow("BusProVersion", "7"))
				{
					main.Click("cmdSearchMandant", dialog => MainWindow.Choose(dialog, Path.Combine(mandant.Folder, "-control.dat")));
					Assert.Equal(mandant.Folder, main.Get<TextBox>("txtBusProMandant").Text);
					Assert.Equal(mandant.Folder + @"\pics", main.Get<TextBox>("txtPicturePath").Text);
				}
				// Ordinal order sorts by character code, so names starting with '-' come before
				// PICS, and -9.mac comes before -91.mac. The picture folder is expected under that
				// uppercase name.
				Assert.Equal(new[] { "-9.mac", "-91.mac", "-912.mac", "-control.dat", "PICS" }, Directory.GetFileSystemEntries(mandant.Folder).Select(Path.GetFileName).OrderBy(s => s, StringComparer.Ordinal));
				Assert.Equal(new[] { "version_7/-9.mac", "eigen", "version_7/-912.mac" }, new[] { "-9.mac", "-91.mac", "-912.mac" }.Select(s => File.ReadAllText(Path.Combine(mandant.Folder, s))));
			}
			finally
			{
				// The templates are removed even when an assertion fails, so other tests see the
				// makro folder as ProgramFolder copied it.
				foreach (string sFile in arrShipped)
					File.Delete(Path.Combine(sMakro, sFile));
			}
		}

		// The macro text after the 128-byte header, whose first byte is the BusPro version's
		private static string Macro(Mandant mandant, string sFile, string sDescription)
		{
			byte[] arrMacro = File.ReadAllBytes(Path.Combine(mandant.Folder, sFile));
			// The header holds four fixed bytes, then 124 bytes with the description in UTF-8.
			// Only the start of the description is compared.
			Assert.Equal(new byte[] { 0, 0xff, 0, 0 }, arrMacro.Take(4));
			Assert.StartsWith(sDescription, Encoding.UTF8.GetString(arrMacro, 4, 124));
			return Encoding.UTF8.GetString(arrMacro, 128, arrMacro.Length - 128);
		}

		private static string Import(Mandant mandant, params int[] arrIds)
		{
			// Each order id adds one line that runs that order's macro and then deletes its file.
			// Ids 1001 and 1002 give two such lines after the mode line.
			return "<MODE>I-<MODE>Q+\r\n" + string.Concat(arrIds.Select(i => "<F9>-A-" + i + "<CR><CF10>DEL " + mandant.Folder + @"\-A-" + i + ".mac<TAB>J<TAB>J<F2>\r\n"));
		}

		[Fact]
		public void OrdersBecomeMacrosListedInTheImportMacroAndAreFlaggedAsExported()
		{
			Mandant mandant = new Mandant();
			using (Shop shop = new Shop(const_Orders))
			using (MainWindow main = shop.Window(mandant, "Bestellungen"))
			{
				// No answer is given, so Run sets OK on the single success message box.
				main.Click("cmdStartSync");
				Assert.Equal(new[] { "Synchronisation erfolgreich abgeschlossen!" }, main.Messages);
				Assert.Equal(File.ReadAllText(Path.Combine(MainWindow.ProgramFolder, "makro", "version_7", "orders.mtp")), File.ReadAllText(Path.Combine(mandant.Folder, "orders.mtp")));
				// The expected texts are the version_7 template filled for each order. Order 1001
				// has a customer number, and order 1002 gets K? in its place. Each order has one
				// line per position, with the shipping cost as its last position.
				Assert.Equal("<MODE>I-<MODE>Q+\r\n<F5>10001<CR>\r\nMuster AG<TAB>Bahnhofstrasse 1<TAB>8000 Zürich<CR>\r\nOnline-Bestellung 1001<TAB>Bitte vor 12 Uhr liefern<CR>\r\n"
					+ "A-100<TAB>2.5<CR>\r\nA-200<TAB>10<CR>\r\nVERSAND<TAB>12.5<CR>\r\n<F2>\r\n", Macro(mandant, "-A-1001.mac", "Online-Bestellung 1001 vom "));
				Assert.Equal("<MODE>I-<MODE>Q+\r\n<F5>K?<CR>\r\nHans Neu<TAB>Seeweg 7<TAB>6000 Luzern<CR>\r\nOnline-Bestellung 1002<TAB><CR>\r\n"
					+ "A-100<TAB>1<CR>\r\nVERSAND<TAB>9<CR>\r\n<F2>\r\n", Macro(mandant, "-A-1002.mac", "Online-Bestellung 1002 vom "));
				Assert.Equal(Import(mandant, 1001, 1002), Macro(mandant, "-AIMP.mac", "Online-Aufträge importieren"));

				// BusPro imported and deleted 1001; the next run gets no order again and lists only 1002
				File.Delete(Path.Combine(mandant.Folder, "-A-1001.mac"));
				main.Messages.Clear();
				main.Click("cmdStartSync");
				Assert.Equal(new[] { "Synchronisation erfolgreich abgeschlossen!" }, main.Messages);
				// 1001 is not written again, because the first run flagged it as exported on the
				// server.
				Assert.Equal(new[] { "-A-1002.mac", "-AIMP.mac" }, Directory.GetFiles(mandant.Folder, "-A*").Select(Path.GetFileName).OrderBy(s => s));
				Assert.Equal(Import(mandant, 1002), Macro(mandant, "-AIMP.mac", "Online-Aufträge importieren"));
			}
		}

		[Fact]
		public void MandantsOwnTemplateIsUsedAndAFaultInItEndsTheSyncWithItsMessage()
		{
			Mandant mandant = new Mandant();
			// The mandant's own orders.mtp is used instead of the shipped template. Its
			// placeholder [gibtsnicht] is unknown to the program, and that fault must stop the
			// sync.
			mandant.Write("orders.mtp", "{POS}[menge]{/POS}[gibtsnicht]");
			using (Shop shop = new Shop(const_Orders))
			using (MainWindow main = shop.Window(mandant, "Bestellungen"))
			{
				// No declines the offer of details, so only the error message itself is recorded.
				main.Click("cmdStartSync", dialog => DialogResult.No);
				Assert.Equal(new[] { "Wärend der Synchronisation ist ein unbekannter Fehler aufgetreten!\r\n\r\nWeitere Informationen anzeigen?" }, main.Messages);
				// The mandant's template stays as written, and no order macro is left in the
				// folder.
				Assert.Equal("{POS}[menge]{/POS}[gibtsnicht]", File.ReadAllText(Path.Combine(mandant.Folder, "orders.mtp")));
				Assert.Empty(Directory.GetFiles(mandant.Folder, "-A*"));
			}
		}

		[Fact]
		public void DownloadModeWritesTheOrderMacrosWhileItsWindowShowsAndCloses()
		{
			Mandant mandant = new Mandant();
			using (Shop shop = new Shop(const_Orders))
			using (MainWindow main = shop.Window(mandant, "Bestellungen"))
			{
				// Setting DownloadMode before Show makes showing the form run the order download.
				// The form is expected to close and be disposed when the download is done.
				main.Form.DownloadMode = true;
				main.Run(() => main.Form.Show());
				// frmDownloadMessage shows up but is not modal, so Run records no message text for
				// it.
				Assert.Equal(new[] { "frmDownloadMessage" }, main.Seen);
				Assert.Empty(main.Messages);
				Assert.True(main.Form.IsDisposed);
				Assert.Equal(new[] { "-A-1001.mac", "-A-1002.mac", "-AIMP.mac" }, Directory.GetFiles(mandant.Folder, "-A*").Select(Path.GetFileName).OrderBy(s => s));
			}
		}

		[Fact]
		public void PlaceholdersFollowTheirRules()
		{
			DS_BusProAuftrag2 ds = new DS_BusProAuftrag2();
			// The order has an empty customer number, and its custom XML holds a note with a CRLF
			// inside.
			DS_BusProAuftrag2.auftragRow drAuftrag = ds.auftrag.AddauftragRow(7, "", "Neu", "", "", 12.50m, "<p><i><key>notiz</key><value>a\r\nb</value></i></p>");
			DS_BusProAuftrag2.positionRow drPosition = ds.position.AddpositionRow(1, drAuftrag, "A-1", 2.500m, null);
			using (MainWindow main = new MainWindow())
			{
				// The third argument tells replaceMakroValues whether the customer number is
				// empty. It is read from the row at each call, so the later change to 10001 takes
				// effect.
				Func<System.Data.DataRow, string, string> replace = (dr, sTemplate) => (string)main.Call("replaceMakroValues", dr, sTemplate, drAuftrag.kundennummer.Length == 0);
				// Worked through for the empty number: [kundennummer] gives ?, and with ,K it
				// gives K?. The value 12.50 prints as 12.5. replacecr turns the CRLF into <CR>. An
				// unknown custom field gives an empty string.
				Assert.Equal("? K? 12.5 a<CR>b|a\r\nb||xNeuy", replace(drAuftrag, "[kundennummer] [kundennummer,K] [versandkosten] [custom_notiz,replacecr]|[custom_notiz]|[custom_fehlt]|x[name]y"));
				// A ;n suffix keeps the value while the customer number is empty. Once the number
				// is set below, the same fields come out empty.
				Assert.Equal("Neu|a<CR>b", replace(drAuftrag, "[name;n]|[custom_notiz,replacecr;n]"));
				Assert.Equal("2.5 A-1", replace(drPosition, "[menge] [artikelnummer]"));
				drAuftrag.kundennummer = "10001";
				drAuftrag.versandkosten = 9m;
				drPosition.menge = 3m;
				Assert.Equal("10001 10001 9", replace(drAuftrag, "[kundennummer] [kundennummer,K] [versandkosten]"));
				Assert.Equal("x|y|Neu", replace(drAuftrag, "x[name;n]|[custom_notiz;n]y|[name]"));
				// Quantities drop trailing zeros, so 2.500 printed as 2.5 and 3 prints as 3.
				Assert.Equal("3", replace(drPosition, "[menge]"));
			}
		}
	}
}
