/*
 * Tests how the program reads and judges its data. It covers splitting export files into records
 * and fields, asking for a missing export file, record checksums reacting to every field, and
 * which picture names an article description yields. ExtraFields reads the XML kept for surplus
 * fields back into a row. Changed supplies a value that differs from a property's default.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Teldevia.BusPro.SyncData;
using Xunit;

namespace WebSync.Tests
{
	[Collection("Programm")]
	public class RuleTests
	{
		private static DataRow ExtraFields(string sXml)
		{
			DataSet ds = new DataSet();
			ds.ReadXml(new StringReader(sXml));
			// The surplus fields are expected in the first row of a table named tabFields, one
			// column per field.
			return ds.Tables["tabFields"].Rows[0];
		}

		[Fact]
		public void ExportFilesAreSplitIntoRecordsAndFieldsKeepingExtraFieldsAsXmlAndSkippingShortRecords()
		{
			Mandant mandant = new Mandant();
			// Artikel.txt opens with a header line and ends with an ITEMREC of 26 fields, one
			// short of the 27 fixed ones. Only the first article is expected to load.
			mandant.Write("Artikel.txt", "Kopf\r\n", Mandant.Artikel(1, "A-1", "1.50", "Zeile 1\r\nZeile ~2", "rot", "gross"),
				Mandant.Record("ITEMREC", Enumerable.Repeat("2", 26).ToArray()));
			// The note field in user:password form gives the shop login. A note without a colon
			// leaves both login fields empty. The last CUSTREC has 17 of the 18 fixed fields.
			mandant.Write("Debitor.txt", Mandant.Debitor(1, "10001", "Muster", "muster:geheim", "VIP"), Mandant.Debitor(2, "10002", "Ohne", "nur Notiz"),
				Mandant.Record("CUSTREC", Enumerable.Repeat("3", 17).ToArray()));
			// Of the three CPRCREC records, only the full first one is expected in the table. The
			// second record has one field fewer than 36.
			mandant.Write("Spezialpreise.txt", Mandant.Spezialpreis(1, "10001", "A-1", "5", "2.5", "%", "10", "3", ""),
				Mandant.Record("CPRCREC", Enumerable.Repeat("2", 35).ToArray()), Mandant.Record("CPRCREC", Enumerable.Repeat("3", 37).ToArray()));
			using (MainWindow main = new MainWindow("BusProMandant", mandant.Folder, "CheckBoxArtikel", "True", "CheckBoxKundenstamm", "True", "CheckBoxSpezialpreise", "True"))
			{
				DS_BusProData2 ds = new DS_BusProData2();
				main.Call("loadBusProDataFiles", ds);

				Assert.Equal(1, ds.artikel.Count);
				DS_BusProData2.artikelRow drArtikel = ds.artikel[0];
				// The description keeps its CRLF and its single tilde, because only a double tilde
				// separates fields.
				Assert.Equal(new object[] { 1, "A-1", 1.50m, 2.10m, "Zeile 1\r\nZeile ~2", 0, 1 },
					new object[] { drArtikel.datensatznummer, drArtikel.artikelnummer, drArtikel.preis_vk, drArtikel.preis_ek, drArtikel.beschreibung, drArtikel.vst_code, drArtikel.preiseinheit });
				// The two surplus fields come back in order as the columns of the extra-field row.
				Assert.Equal(new object[] { "rot", "gross" }, ExtraFields(drArtikel.weitere_felder).ItemArray);

				Assert.Equal(2, ds.debitor.Count);
				Assert.Equal(new[] { "muster", "geheim", "A", "Post" }, new[] { ds.debitor[0].benutzername, ds.debitor[0].passwort, ds.debitor[0].gruppe, ds.debitor[0].versandart });
				Assert.Equal(new object[] { "VIP" }, ExtraFields(ds.debitor[0].weitere_felder).ItemArray);
				Assert.Equal(new[] { "", "" }, new[] { ds.debitor[1].benutzername, ds.debitor[1].passwort });
				// A record without surplus fields leaves weitere_felder null rather than holding
				// empty XML.
				Assert.True(ds.debitor[1].Isweitere_felderNull());

				Assert.Equal(1, ds.spezialpreis.Count);
				DS_BusProData2.spezialpreisRow drSpez = ds.spezialpreis[0];
				// Tier 1 has the % code and reads true. Tier 2 has an empty code and reads false.
				// The unfilled tier 3 reads as quantity 0.
				Assert.Equal(new object[] { 5, 2.5m, true, 10, 3m, false, 0 }, new object[] { drSpez.menge1, drSpez.preis1, drSpez.prozent1, drSpez.menge2, drSpez.preis2, drSpez.prozent2, drSpez.menge3 });
			}
		}

		[Fact]
		public void MissingExportFileIsAskedForItsNameKeptAndSkippedWhenCancelled()
		{
			Mandant mandant = new Mandant();
			// This second folder has no -control.dat and holds the export file under another name.
			Mandant elsewhere = new Mandant(false);
			elsewhere.Write("Export.txt", Mandant.Artikel(1, "A-1", "1.50", ""));
			using (MainWindow main = new MainWindow("BusProMandant", mandant.Folder, "CheckBoxArtikel", "True"))
			{
				DS_BusProData2 ds = new DS_BusProData2();
				// Artikel.txt is missing, so the program opens a file dialog. Cancel loads no
				// articles and keeps Artikel.txt as the remembered name.
				main.Run(() => main.Call("loadBusProDataFiles", ds), dialog => DialogResult.Cancel);
				Assert.Equal(0, ds.artikel.Count);
				Assert.Equal("Artikel.txt", main.Get<string>("m_sArtikelFile"));

				// The chosen file is read, and its name without the folder replaces the remembered
				// one. Both runs showed the dialog, so its title is recorded twice.
				main.Run(() => main.Call("loadBusProDataFiles", ds), dialog => MainWindow.Choose(dialog, Path.Combine(elsewhere.Folder, "Export.txt")));
				Assert.Equal(new[] { "Artikel Export-Datei öffnen", "Artikel Export-Datei öffnen" }, main.Messages);
				Assert.Equal("A-1", ds.artikel[0].artikelnummer);
				Assert.Equal("Export.txt", main.Get<string>("m_sArtikelFile"));
			}
		}

		// Gives each data field of the record a new value in turn: every change must give a checksum not seen before
		[Theory]
		[InlineData(typeof(ssArtikelData))]
		[InlineData(typeof(ssDebitorData2))]
		[InlineData(typeof(ssSpezialpreisData))]
		public void ChecksumChangesWithEveryField(Type type)
		{
			// The record starts with default values. The first check, with an empty field name,
			// records the checksum of the untouched record.
			object oRecord = Activator.CreateInstance(type);
			HashSet<string> checksums = new HashSet<string>();
			Action<string> assertNew = sField =>
			{
				type.GetMethod("CalculateChecksum").Invoke(oRecord, null);
				Assert.True(checksums.Add((string)type.GetProperty("Checksumme").GetValue(oRecord)), sField);
			};
			assertNew("");
			foreach (PropertyInfo pi in type.GetProperties().Where(p => p.Name != "Checksumme"))
			{
				// For array properties, each element of the array the property returns is set and
				// checked on its own. A checksum that ignores one tier then fails with the
				// property name and index.
				IList arrTiers = pi.GetValue(oRecord) as Array;
				if (arrTiers == null)
				{
					pi.SetValue(oRecord, Changed(pi.PropertyType));
					assertNew(pi.Name);
				}
				else
					for (int i = 0; i < arrTiers.Count; i++)
					{
						arrTiers[i] = Changed(pi.PropertyType.GetElementType());
						assertNew(pi.Name + i);
					}
			}
		}

		/// <summary>
		/// Returns a value unlike the default for each type: x for strings, a fixed date for
		/// DateTime, and otherwise 1 converted to the type. That conversion gives true for bool and
		/// 1 for number types.
		/// </summary>
		private static object Changed(Type type)
		{
			if (type == typeof(string)) return "x";
			if (type == typeof(DateTime)) return new DateTime(2026, 12, 24);
			return Convert.ChangeType(1, type);
		}

		[Fact]
		public void PictureNamesComeFromThePicsBlockOfTheXPartOfTheDescription()
		{
			using (MainWindow main = new MainWindow())
			{
				// Only the [pics] block after the !X marker counts, up to the next ! line, and
				// empty lines inside it are skipped. A [pics] block before !X, or in a text
				// without !X, yields nothing.
				ArrayList alFiles = (ArrayList)main.Call("getFilesInArtikelDescription",
					"Text davor [pics]\r\n[pics]\r\nnicht.jpg\r\n!X\r\n[extern]\r\nhttp://hersteller.example\r\n[pics]\r\nbild1.jpg\r\n\r\ndaten.pdf\r\n!Y\r\nnachher.jpg");
				Assert.Equal(new object[] { "bild1.jpg", "daten.pdf" }, alFiles.ToArray());
				Assert.Empty((ArrayList)main.Call("getFilesInArtikelDescription", "Nur Text\r\n[pics]\r\nbild.jpg"));
			}
		}
	}
}
