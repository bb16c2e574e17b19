/*
 * Tests the main window at start and its input checks. Settings from the config must appear in the
 * controls, and the picture folder button must fill the picture path. Each missing entry must stop
 * the sync with its own message. An unreachable server must offer the error details and still save
 * the settings.
 */
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;
using Xunit;

namespace WebSync.Tests
{
	[Collection("Programm")]
	public class StartTests
	{
		[Fact]
		public void StartShowsTitleIconModeAndTheSettingsOfTheLastRun()
		{
			// BusProVersion 8 must select the version 8 radio button. CheckBoxArtikel is absent
			// from the config, so chkArtikel stays unchecked.
			using (MainWindow main = new MainWindow("BusProMandant", "/daten/mandant", "ShopServer", "http://shop.example", "Username", "anna",
				"Password", "geheim", "CheckBoxKundenstamm", "True", "BusProVersion", "8"))
			{
				Assert.Equal("BusPro WebShop Synchronisation (Version 1.0)", main.Form.Text);
				Assert.NotNull(main.Form.Icon);
				ComboBox drpSyncMode = main.Get<ComboBox>("drpSyncMode");
				Assert.Equal("BusPro Export Datei", drpSyncMode.Text);
				// The sync mode list shows its text but is disabled.
				Assert.False(drpSyncMode.Enabled);
				Assert.Equal("/daten/mandant", main.Get<TextBox>("txtBusProMandant").Text);
				// The picture path is the mandant path with \pics appended as text, even though
				// the mandant path uses forward slashes.
				Assert.Equal(@"/daten/mandant\pics", main.Get<TextBox>("txtPicturePath").Text);
				Assert.Equal("http://shop.example", main.Get<TextBox>("txtServer").Text);
				Assert.Equal("anna", main.Get<TextBox>("txtUsername").Text);
				Assert.Equal("geheim", main.Get<TextBox>("txtPassword").Text);
				Assert.True(main.Get<CheckBox>("chkKunden").Checked);
				Assert.False(main.Get<CheckBox>("chkArtikel").Checked);
				Assert.True(main.Get<RadioButton>("radioBusPro8").Checked);
			}
		}

		[Fact]
		public void PictureFolderButtonPutsTheChosenFolderIntoBildverzeichnis()
		{
			using (MainWindow main = new MainWindow())
			{
				string sChosen = null;
				main.Click("cmdSearchPicturePath", dialog =>
				{
					// The first root of the folder dialog's tree is expanded and its first child
					// selected. The child's path is read through its RealPath property by
					// reflection.
					TreeView tvFolders = MainWindow.ControlsOf<TreeView>(dialog).Single();
					TreeNode node = tvFolders.Nodes[0];
					node.Expand();
					tvFolders.SelectedNode = node.Nodes[0];
					sChosen = (string)node.Nodes[0].GetType().GetProperty("RealPath").GetValue(node.Nodes[0]);
					return DialogResult.OK;
				});
				// The picked folder must exist and appear unchanged in the picture path box.
				Assert.True(Directory.Exists(sChosen));
				Assert.Equal(sChosen, main.Get<TextBox>("txtPicturePath").Text);
			}
		}

		[Theory]
		[InlineData("", "ShopServer", "http://127.0.0.1:1", "Bitte wählen Sie zuerst einen BusPro Mandanten aus!")]
		[InlineData("ohne", "ShopServer", "http://127.0.0.1:1", "Der gewählte BusPro Mandant existiert nicht!")]
		[InlineData("mit", "ShopServer", "", "Bitte geben Sie zuerst die Adresse des BusPro Shop-Servers ein!")]
		[InlineData("mit", "Username", "", "Bitte geben Sie den Benuternamen, sowie das Passwort für den BusPro Shop ein!")]
		[InlineData("mit", "Password", "", "Bitte geben Sie den Benuternamen, sowie das Passwort für den BusPro Shop ein!")]
		[InlineData("mit", "CheckBoxArtikel", "False", "Es sind keine Daten für die Synchronisation ausgewählt!\r\nBitte wählen Sie mindest einen Synchronisation-Typ!")]
		public void MissingEntryGivesItsMessageAndSendsNothing(string sMandant, string sSetting, string sValue, string sMessage)
		{
			// An empty sMandant leaves the folder setting empty. ohne creates a folder without
			// -control.dat, and mit creates one with it.
			string sFolder = "";
			if (sMandant.Length > 0)
			{
				sFolder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
				if (sMandant == "mit") File.WriteAllText(Path.Combine(sFolder, "-control.dat"), "");
			}
			string[] arrSettings = { "BusProMandant", sFolder, "ShopServer", "http://127.0.0.1:1", "Username", "shop", "Password", "geheim", "CheckBoxArtikel", "True" };
			// Each value follows its name in the pair array, so IndexOf + 1 replaces that
			// setting's value. The pair CheckBoxArtikel, False turns off the only sync type.
			arrSettings[System.Array.IndexOf(arrSettings, sSetting) + 1] = sValue;
			using (MainWindow main = new MainWindow(arrSettings))
			{
				main.Click("cmdStartSync");
				Assert.Equal(new[] { sMessage }, main.Messages);
				// A failed check must not create a sync object.
				Assert.Null(main.Get<object>("m_Sync"));
			}
		}

		[Fact]
		public void UnreachableServerOffersTheDetailsInTheErrorWindowAndSavesTheSettings()
		{
			// A free port is found and released at once, so nothing listens there when the sync
			// connects.
			TcpListener free = new TcpListener(IPAddress.Loopback, 0);
			free.Start();
			string sServer = "http://127.0.0.1:" + ((IPEndPoint)free.LocalEndpoint).Port;
			free.Stop();
			string sMandant = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
			File.WriteAllText(Path.Combine(sMandant, "-control.dat"), "");
			using (MainWindow main = new MainWindow("BusProMandant", sMandant, "Username", "shop", "Password", "geheim", "CheckBoxBestellungen", "True"))
			{
				// The server is typed into the box rather than set in the config. The later config
				// check therefore shows that the box value was saved.
				main.Get<TextBox>("txtServer").Text = sServer;
				// Yes opens the details, which become the second message. They hold a stack trace,
				// recognised by the text "at ".
				main.Click("cmdStartSync", dialog => DialogResult.Yes);
				Assert.Equal(2, main.Messages.Count);
				Assert.Equal("Fehler bei der Verbindung zum BusPro Shop Server!\r\n\r\nWeitere Informationen anzeigen?", main.Messages[0]);
				Assert.Contains("at ", main.Messages[1]);
				Assert.Contains("<ShopServer>" + sServer + "</ShopServer>", File.ReadAllText(MainWindow.ConfigFile));
			}
		}
	}
}
