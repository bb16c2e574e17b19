/*
 * Windows Forms tool that pushes articles, customers and special prices from a Mandant folder to a
 * shop server through Sync2, and turns downloaded orders into macro files in that folder. A run
 * locks the inputs and logs in for a session Guid, then fetches shop information and fills a
 * DS_BusProData2 from export text files or a linked Access database. Each ticked type is then
 * reconciled by record number and checksum against the server's syncinfo table, with records
 * added, updated or removed. Files named in an article description are uploaded too, and pictures
 * are resized into three JPEG sizes. Orders are rendered through a template into one macro per
 * order plus a master -AIMP.mac, and the settings are read from and written back to an XML config
 * next to the executable. Started with -download, the form only downloads orders on load and then
 * closes.
 */
using System;
using System.Drawing;
using System.Collections;
using System.ComponentModel;
using System.Windows.Forms;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Data.OleDb;
using System.Xml;

using Teldevia.BusPro.SyncData;


namespace Teldevia.BusPro.WebSync
{
	/// <summary>
	/// Single form holding both the UI and all sync logic. Every server call, file read and macro
	/// write runs on the UI thread, and Application.DoEvents inside the long loops keeps the window
	/// repainting.
	/// </summary>
	public class frmMain : System.Windows.Forms.Form
	{
		#region ODBC
		
		/// <summary>
		/// Handle-type, success and fetch-direction constants with the values defined by the ODBC
		/// API, for use with the native declarations below.
		/// </summary>
		public const int SQL_HANDLE_ENV = 1;
		public const int SQL_HANDLE_DBC = 2;
		public const int SQL_HANDLE_STMT = 3;
		public const int SQL_HANDLE_DESC = 4;
		public const int SQL_SUCCESS = 0;
        public const int SQL_FETCH_NEXT = 1;

		#region DLL Header Funktionen für ODBC
		
		/// <summary>
		/// P/Invoke entry points into the ODBC driver manager. They allocate an environment or
		/// other handle, enumerate data source names into caller-supplied StringBuilder buffers
		/// whose capacities are passed as the length arguments, and free a handle.
		/// </summary>
		[DllImport("ODBC32.DLL")]
		public static extern short SQLAllocEnv(out IntPtr handle);
		[DllImport("ODBC32.DLL")]
		public static extern short SQLAllocHandle(short HandleType,IntPtr InputHandle, out IntPtr OutputHandle);
        [DllImport("ODBC32.DLL")]
        public static extern short SQLDataSources(IntPtr hEnc,System.UInt16 Direction,System.Text.StringBuilder ServerName,short BufferLength1,ref short NameLength1Ptr, System.Text.StringBuilder Description,short BufferLength2,ref short NameLength2Ptr);
        [DllImport("ODBC32.DLL")]
        public static extern short SQLFreeHandle(short HandleType,IntPtr Handle);

        #endregion
		
		#endregion


		#region Private Felder

		/// <summary>
		/// Code branches on SelectedIndex: 0 is the export-file path and 1 the Access/OLE DB path.
		/// The config file stores the item text instead, and loadSettings maps it back to an index.
		/// </summary>
		private System.Windows.Forms.ComboBox drpSyncMode;
		private System.Windows.Forms.Label lblSyncMode;
        private System.Windows.Forms.Label lblBusProMandant;
        private System.Windows.Forms.TextBox txtBusProMandant;
        private System.Windows.Forms.Button cmdSearchMandant;
		private System.Windows.Forms.TextBox txtUsername;
		private System.Windows.Forms.Label lblBenutzername;
		private System.Windows.Forms.TextBox txtPassword;
		private System.Windows.Forms.Label lblPassword;
        private System.Windows.Forms.GroupBox grpSyncSelection;
		private System.Windows.Forms.CheckBox chkArtikel;
		private System.Windows.Forms.CheckBox chkKunden;
		private System.Windows.Forms.CheckBox chkSpezialpreise;
        private System.Windows.Forms.CheckBox chkBestellungen;
		private System.Windows.Forms.Button cmdStartSync;
        private System.Windows.Forms.TextBox txtServer;
		private System.Windows.Forms.Label lblServer;
		
		/// <summary>
		/// Web service client, created anew for each run from the server box text. All of its calls
		/// here take the session Guid returned by Login.
		/// </summary>
		private Sync2		m_Sync								= null;
		/// <summary>
		/// Session returned by Login. Guid.Empty means the login was refused, and every later call
		/// in a run passes this value.
		/// </summary>
		private Guid		m_gSessionId						= new Guid();
		/// <summary>
		/// Fetched right after login. Its three width/height pairs are the target boxes for the
		/// three picture sizes that processArtikelDatei uploads.
		/// </summary>
		private ssShopInformation m_ShopInfo					= null;

		/// <summary>
		/// Spring-sized panel that spans the status bar and shows the current step of a run.
		/// </summary>
		private StatusBarPanel	m_sbPanelInfo					= null;
		/// <summary>
		/// Read only by showDebugMessage, which appends to it only while the window exists and is
		/// visible.
		/// </summary>
		private frmErrorMessage m_frmDebug						= null;
		private System.Windows.Forms.StatusBar sbStatus;
        private System.Windows.Forms.Button cmdBrowseAccessDb;
        private System.Windows.Forms.TextBox txtAccessDb;

		/// <summary>
		/// Order macro template. It is looked up in the Mandant folder and copied there from the
		/// version subfolder of the program's makro directory when absent.
		/// </summary>
		private const string	const_MakroTemplateFilename		= "orders.mtp";
        /// <summary>
        /// Settings file name, resolved against Application.StartupPath by loadSettings and
        /// saveSettings.
        /// </summary>
        private const string    const_ConfigFile                = "WebSync.config";

        /// <summary>
        /// Collects non-fatal problems of one run, currently missing article files, and is reset at
        /// the start of each run. A non-empty buffer at the end replaces the success message with
        /// frmErrorMessage.
        /// </summary>
        private StringBuilder	m_sbSyncErrors;

        /// <summary>
        /// Per-run cache of the server's file syncinfo for all articles. It is filled on the first
        /// processArtikelDatei call, which also writes sync_state into its rows, and cleared at the
        /// end of the run so the next run fetches fresh data.
        /// </summary>
        private DataSet         m_dsSyncInfoFiles;

        /// <summary>
        /// Set from the command line before Application.Run and read only by frmMain_Load.
        /// </summary>
        private bool            m_bDownloadMode;

        /// <summary>
        /// Bare file names, without folder, of the three export files, resolved against the Mandant
        /// folder. loadSettings fills them or sets defaults, and the load methods replace them with
        /// the name the user picks.
        /// </summary>
        private string          m_sArtikelFile;
        private string          m_sDebitorFile;
        private string          m_sSpezpreisFile;
        private System.Windows.Forms.TextBox txtPicturePath;
        private System.Windows.Forms.Button cmdSearchPicturePath;
        private System.Windows.Forms.Label lblPicturePath;
        private System.Windows.Forms.GroupBox grpBusProVersion;
        private System.Windows.Forms.RadioButton radioBusPro8;
        private System.Windows.Forms.RadioButton radioBusPro7;

        /// <summary>
        /// Designer container; released in Dispose when not null.
        /// </summary>
        private System.ComponentModel.Container components = null;
		
        #endregion

		#region Constructors

		/// <summary>
		/// InitializeComponent must run first because initializeForm touches the controls. The
		/// blank file names are assigned before initializeForm so that loadSettings, which it
		/// calls, overwrites them rather than being overwritten.
		/// </summary>
		public frmMain()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();

            m_sbSyncErrors = new StringBuilder();
            m_dsSyncInfoFiles = null;
            m_bDownloadMode = false;

            // Filenames
            m_sArtikelFile = "";
            m_sDebitorFile = "";
            m_sSpezpreisFile = "";

			initializeForm();
		}
		
		#endregion
 
		
		#region Initialisation

		/// <summary>
		/// Adds the only sync mode item and disables the box, so after loadSettings index 0, the
		/// export-file path, is the selected mode.
		/// </summary>
		private void initializeForm()
		{
			this.drpSyncMode.Items.Add("BusPro Export Datei");
			drpSyncMode.SelectedIndex = 0;
			drpSyncMode.Enabled = false;

			// The panel is created in code rather than in the designer; Spring makes it take all
			// free width of the status bar.
			this.m_sbPanelInfo = new StatusBarPanel();
			this.m_sbPanelInfo.Text = "";
			this.m_sbPanelInfo.AutoSize = StatusBarPanelAutoSize.Spring;
			this.sbStatus.Panels.Add(m_sbPanelInfo);

            // Settings are loaded before the title is set, and before any handler runs, so the
            // controls already hold the last run's values when Load fires.
            loadSettings();

			// Only the Major and Minor parts of this assembly's version go into the caption; build
			// and revision are dropped.
			System.Reflection.Assembly asm = System.Reflection.Assembly.GetAssembly(typeof(frmMain));
            this.Text += " (Version " + asm.GetName().Version.Major.ToString() + "." + asm.GetName().Version.Minor.ToString() + ")";

		}
		#endregion

		#region Dispose

		/// <summary>
		/// Standard designer dispose pattern; only the designer container is released explicitly.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		#endregion

		#region Component Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
            System.Resources.ResourceManager resources = new System.Resources.ResourceManager(typeof(frmMain));
            this.drpSyncMode = new System.Windows.Forms.ComboBox();
            this.lblSyncMode = new System.Windows.Forms.Label();
            this.lblBusProMandant = new System.Windows.Forms.Label();
            this.txtBusProMandant = new System.Windows.Forms.TextBox();
            this.cmdSearchMandant = new System.Windows.Forms.Button();
            this.txtUsername = new System.Windows.Forms.TextBox();
            this.lblBenutzername = new System.Windows.Forms.Label();
            this.txtPassword = new System.Windows.Forms.TextBox();
            this.lblPassword = new System.Windows.Forms.Label();
            this.grpSyncSelection = new System.Windows.Forms.GroupBox();
            this.chkBestellungen = new System.Windows.Forms.CheckBox();
            this.chkSpezialpreise = new System.Windows.Forms.CheckBox();
            this.chkKunden = new System.Windows.Forms.CheckBox();
            this.chkArtikel = new System.Windows.Forms.CheckBox();
            this.cmdStartSync = new System.Windows.Forms.Button();
            this.txtServer = new System.Windows.Forms.TextBox();
            this.lblServer = new System.Windows.Forms.Label();
            this.sbStatus = new System.Windows.Forms.StatusBar();
            this.cmdBrowseAccessDb = new System.Windows.Forms.Button();
            this.txtAccessDb = new System.Windows.Forms.TextBox();
            this.txtPicturePath = new System.Windows.Forms.TextBox();
            this.cmdSearchPicturePath = new System.Windows.Forms.Button();
            this.lblPicturePath = new System.Windows.Forms.Label();
            this.grpBusProVersion = new System.Windows.Forms.GroupBox();
            this.radioBusPro8 = new System.Windows.Forms.RadioButton();
            this.radioBusPro7 = new System.Windows.Forms.RadioButton();
            this.grpSyncSelection.SuspendLayout();
            this.grpBusProVersion.SuspendLayout();
            this.SuspendLayout();
            // 
            // drpSyncMode
            // 
            this.drpSyncMode.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.drpSyncMode.Enabled = false;
            this.drpSyncMode.Location = new System.Drawing.Point(144, 8);
            this.drpSyncMode.MaxDropDownItems = 2;
            this.drpSyncMode.Name = "drpSyncMode";
            this.drpSyncMode.Size = new System.Drawing.Size(184, 21);
            this.drpSyncMode.TabIndex = 1;
            this.drpSyncMode.SelectedIndexChanged += new System.EventHandler(this.drpSyncMode_SelectedIndexChanged);
            // 
            // lblSyncMode
            // 
            this.lblSyncMode.Location = new System.Drawing.Point(0, 8);
            this.lblSyncMode.Name = "lblSyncMode";
            this.lblSyncMode.Size = new System.Drawing.Size(136, 18);
            this.lblSyncMode.TabIndex = 2;
            this.lblSyncMode.Text = "Synchronisations-Modus:";
            this.lblSyncMode.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // lblBusProMandant
            // 
            this.lblBusProMandant.Location = new System.Drawing.Point(0, 42);
            this.lblBusProMandant.Name = "lblBusProMandant";
            this.lblBusProMandant.Size = new System.Drawing.Size(136, 18);
            this.lblBusProMandant.TabIndex = 4;
            this.lblBusProMandant.Text = "BusPro Mandant:";
            this.lblBusProMandant.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtBusProMandant
            // 
            this.txtBusProMandant.Location = new System.Drawing.Point(144, 41);
            this.txtBusProMandant.Name = "txtBusProMandant";
            this.txtBusProMandant.ReadOnly = true;
            this.txtBusProMandant.Size = new System.Drawing.Size(152, 20);
            this.txtBusProMandant.TabIndex = 2;
            this.txtBusProMandant.Text = "";
            // 
            // cmdSearchMandant
            // 
            this.cmdSearchMandant.Location = new System.Drawing.Point(304, 40);
            this.cmdSearchMandant.Name = "cmdSearchMandant";
            this.cmdSearchMandant.Size = new System.Drawing.Size(24, 23);
            this.cmdSearchMandant.TabIndex = 3;
            this.cmdSearchMandant.Text = "...";
            this.cmdSearchMandant.Click += new System.EventHandler(this.cmdSearchMandant_Click);
            // 
            // txtUsername
            // 
            this.txtUsername.Location = new System.Drawing.Point(144, 136);
            this.txtUsername.Name = "txtUsername";
            this.txtUsername.Size = new System.Drawing.Size(184, 20);
            this.txtUsername.TabIndex = 5;
            this.txtUsername.Text = "";
            // 
            // lblBenutzername
            // 
            this.lblBenutzername.Location = new System.Drawing.Point(0, 136);
            this.lblBenutzername.Name = "lblBenutzername";
            this.lblBenutzername.Size = new System.Drawing.Size(136, 18);
            this.lblBenutzername.TabIndex = 7;
            this.lblBenutzername.Text = "Benutzername:";
            this.lblBenutzername.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // txtPassword
            // 
            this.txtPassword.Location = new System.Drawing.Point(144, 168);
            this.txtPassword.Name = "txtPassword";
            this.txtPassword.PasswordChar = '#';
            this.txtPassword.Size = new System.Drawing.Size(184, 20);
            this.txtPassword.TabIndex = 6;
            this.txtPassword.Text = "";
            // 
            // lblPassword
            // 
            this.lblPassword.Location = new System.Drawing.Point(0, 168);
            this.lblPassword.Name = "lblPassword";
            this.lblPassword.Size = new System.Drawing.Size(136, 18);
            this.lblPassword.TabIndex = 9;
            this.lblPassword.Text = "Passwort:";
            this.lblPassword.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // grpSyncSelection
            // 
            this.grpSyncSelection.Controls.Add(this.chkBestellungen);
            this.grpSyncSelection.Controls.Add(this.chkSpezialpreise);
            this.grpSyncSelection.Controls.Add(this.chkKunden);
            this.grpSyncSelection.Controls.Add(this.chkArtikel);
            this.grpSyncSelection.Location = new System.Drawing.Point(352, 72);
            this.grpSyncSelection.Name = "grpSyncSelection";
            this.grpSyncSelection.Size = new System.Drawing.Size(192, 96);
            this.grpSyncSelection.TabIndex = 11;
            this.grpSyncSelection.TabStop = false;
            this.grpSyncSelection.Text = "Daten Synchronisieren";
            // 
            // chkBestellungen
            // 
            this.chkBestellungen.Location = new System.Drawing.Point(8, 56);
            this.chkBestellungen.Name = "chkBestellungen";
            this.chkBestellungen.Size = new System.Drawing.Size(104, 16);
            this.chkBestellungen.TabIndex = 11;
            this.chkBestellungen.Text = "Bestellungen";
            // 
            // chkSpezialpreise
            // 
            this.chkSpezialpreise.Location = new System.Drawing.Point(8, 72);
            this.chkSpezialpreise.Name = "chkSpezialpreise";
            this.chkSpezialpreise.Size = new System.Drawing.Size(104, 16);
            this.chkSpezialpreise.TabIndex = 12;
            this.chkSpezialpreise.Text = "Spezialpreise";
            // 
            // chkKunden
            // 
            this.chkKunden.Location = new System.Drawing.Point(8, 40);
            this.chkKunden.Name = "chkKunden";
            this.chkKunden.Size = new System.Drawing.Size(104, 16);
            this.chkKunden.TabIndex = 10;
            this.chkKunden.Text = "Kundenstamm";
            // 
            // chkArtikel
            // 
            this.chkArtikel.Location = new System.Drawing.Point(8, 24);
            this.chkArtikel.Name = "chkArtikel";
            this.chkArtikel.Size = new System.Drawing.Size(104, 16);
            this.chkArtikel.TabIndex = 9;
            this.chkArtikel.Text = "Artikel";
            // 
            // cmdStartSync
            // 
            this.cmdStartSync.Location = new System.Drawing.Point(352, 176);
            this.cmdStartSync.Name = "cmdStartSync";
            this.cmdStartSync.Size = new System.Drawing.Size(192, 23);
            this.cmdStartSync.TabIndex = 13;
            this.cmdStartSync.Text = "Synchronisation starten";
            this.cmdStartSync.Click += new System.EventHandler(this.cmdStartSync_Click);
            // 
            // txtServer
            // 
            this.txtServer.Location = new System.Drawing.Point(144, 104);
            this.txtServer.Name = "txtServer";
            this.txtServer.Size = new System.Drawing.Size(184, 20);
            this.txtServer.TabIndex = 4;
            this.txtServer.Text = "http://www.onlineshop.example";
            // 
            // lblServer
            // 
            this.lblServer.Location = new System.Drawing.Point(0, 104);
            this.lblServer.Name = "lblServer";
            this.lblServer.Size = new System.Drawing.Size(136, 18);
            this.lblServer.TabIndex = 14;
            this.lblServer.Text = "BusPro Shop Server:";
            this.lblServer.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // sbStatus
            // 
            this.sbStatus.Location = new System.Drawing.Point(0, 206);
            this.sbStatus.Name = "sbStatus";
            this.sbStatus.ShowPanels = true;
            this.sbStatus.Size = new System.Drawing.Size(574, 22);
            this.sbStatus.SizingGrip = false;
            this.sbStatus.TabIndex = 16;
            // 
            // cmdBrowseAccessDb
            // 
            this.cmdBrowseAccessDb.Location = new System.Drawing.Point(184, 176);
            this.cmdBrowseAccessDb.Name = "cmdBrowseAccessDb";
            this.cmdBrowseAccessDb.Size = new System.Drawing.Size(24, 23);
            this.cmdBrowseAccessDb.TabIndex = 8;
            this.cmdBrowseAccessDb.Text = "...";
            this.cmdBrowseAccessDb.Click += new System.EventHandler(this.cmdBrowseAccessDb_Click);
            // 
            // txtAccessDb
            // 
            this.txtAccessDb.Location = new System.Drawing.Point(16, 176);
            this.txtAccessDb.Name = "txtAccessDb";
            this.txtAccessDb.ReadOnly = true;
            this.txtAccessDb.Size = new System.Drawing.Size(160, 20);
            this.txtAccessDb.TabIndex = 7;
            this.txtAccessDb.Text = "";
            // 
            // txtPicturePath
            // 
            this.txtPicturePath.Location = new System.Drawing.Point(144, 72);
            this.txtPicturePath.Name = "txtPicturePath";
            this.txtPicturePath.ReadOnly = true;
            this.txtPicturePath.Size = new System.Drawing.Size(152, 20);
            this.txtPicturePath.TabIndex = 17;
            this.txtPicturePath.Text = "";
            // 
            // cmdSearchPicturePath
            // 
            this.cmdSearchPicturePath.Location = new System.Drawing.Point(304, 72);
            this.cmdSearchPicturePath.Name = "cmdSearchPicturePath";
            this.cmdSearchPicturePath.Size = new System.Drawing.Size(24, 23);
            this.cmdSearchPicturePath.TabIndex = 18;
            this.cmdSearchPicturePath.Text = "...";
            this.cmdSearchPicturePath.Click += new System.EventHandler(this.cmdSearchPicturePath_Click);
            // 
            // lblPicturePath
            // 
            this.lblPicturePath.Location = new System.Drawing.Point(0, 72);
            this.lblPicturePath.Name = "lblPicturePath";
            this.lblPicturePath.Size = new System.Drawing.Size(136, 18);
            this.lblPicturePath.TabIndex = 19;
            this.lblPicturePath.Text = "Bildverzeichnis:";
            this.lblPicturePath.TextAlign = System.Drawing.ContentAlignment.TopRight;
            // 
            // grpBusProVersion
            // 
            this.grpBusProVersion.Controls.Add(this.radioBusPro8);
            this.grpBusProVersion.Controls.Add(this.radioBusPro7);
            this.grpBusProVersion.Location = new System.Drawing.Point(352, 8);
            this.grpBusProVersion.Name = "grpBusProVersion";
            this.grpBusProVersion.Size = new System.Drawing.Size(192, 60);
            this.grpBusProVersion.TabIndex = 22;
            this.grpBusProVersion.TabStop = false;
            this.grpBusProVersion.Text = "BusPro Version";
            // 
            // radioBusPro8
            // 
            this.radioBusPro8.Location = new System.Drawing.Point(8, 40);
            this.radioBusPro8.Name = "radioBusPro8";
            this.radioBusPro8.Size = new System.Drawing.Size(80, 16);
            this.radioBusPro8.TabIndex = 23;
            this.radioBusPro8.Text = "Version 8";
            // 
            // radioBusPro7
            // 
            this.radioBusPro7.Location = new System.Drawing.Point(8, 20);
            this.radioBusPro7.Name = "radioBusPro7";
            this.radioBusPro7.Size = new System.Drawing.Size(80, 16);
            this.radioBusPro7.TabIndex = 22;
            this.radioBusPro7.Text = "Version 7";
            // 
            // frmMain
            // 
            this.AutoScaleBaseSize = new System.Drawing.Size(5, 13);
            this.ClientSize = new System.Drawing.Size(574, 228);
            this.Controls.Add(this.grpBusProVersion);
            this.Controls.Add(this.txtPicturePath);
            this.Controls.Add(this.txtServer);
            this.Controls.Add(this.txtPassword);
            this.Controls.Add(this.txtUsername);
            this.Controls.Add(this.txtBusProMandant);
            this.Controls.Add(this.cmdSearchPicturePath);
            this.Controls.Add(this.lblPicturePath);
            this.Controls.Add(this.sbStatus);
            this.Controls.Add(this.lblServer);
            this.Controls.Add(this.cmdStartSync);
            this.Controls.Add(this.grpSyncSelection);
            this.Controls.Add(this.lblPassword);
            this.Controls.Add(this.lblBenutzername);
            this.Controls.Add(this.cmdSearchMandant);
            this.Controls.Add(this.lblBusProMandant);
            this.Controls.Add(this.drpSyncMode);
            this.Controls.Add(this.lblSyncMode);
            this.Controls.Add(this.txtAccessDb);
            this.Controls.Add(this.cmdBrowseAccessDb);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.Fixed3D;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "frmMain";
            this.SizeGripStyle = System.Windows.Forms.SizeGripStyle.Hide;
            this.Text = "BusPro WebShop Synchronisation";
            this.Load += new System.EventHandler(this.frmMain_Load);
            this.grpSyncSelection.ResumeLayout(false);
            this.grpBusProVersion.ResumeLayout(false);
            this.ResumeLayout(false);

        }
		#endregion

		#region Main
		/// <summary>
		/// Single-threaded apartment is required for the OLE-based common dialogs the form opens.
		/// </summary>
		[STAThread]
		static void Main(string[] args) 
		{
            frmMain frm = new frmMain();
            // Download mode is enabled only for exactly one argument equal to -download in any
            // letter case. Any other argument list starts the interactive form.
            if (args.Length == 1 && args[0].Length > 0 && args[0].ToLower().CompareTo("-download") == 0)
                frm.DownloadMode = true;

            Application.Run(frm);
		}
		#endregion

		#region Button - und Control-Events
		/// <summary>
		/// Hides the Access database box and its browse button for index 0 and shows them for any
		/// other index, the OLE DB path that needs the .mdb file.
		/// </summary>
		private void drpSyncMode_SelectedIndexChanged(object sender, System.EventArgs e)
		{
			if (drpSyncMode.SelectedIndex == 0)
			{
				txtAccessDb.Visible = false;
				cmdBrowseAccessDb.Visible = false;
			}
			else
			{
				txtAccessDb.Visible = true;
				cmdBrowseAccessDb.Visible = true;
			}
		}

        /// <summary>
        /// The Mandant is chosen through its -control.dat file, and the folder holding that file
        /// becomes the Mandant path used by every later file operation.
        /// </summary>
        private void cmdSearchMandant_Click(object sender, System.EventArgs e)
        {
            OpenFileDialog BrowseControlDat = new OpenFileDialog();
            BrowseControlDat.CheckFileExists = true;
            BrowseControlDat.Title = "BusPro Mandant auswählen";
            BrowseControlDat.CheckPathExists = true;
            BrowseControlDat.Filter = "BusPro Mandant (-conrol.dat)|-control.dat";

            DialogResult ret = BrowseControlDat.ShowDialog(this);

            // The suffix check includes the directory separator, so only a file named exactly
            // -control.dat, in any letter case, is accepted.
            if (ret == DialogResult.OK && BrowseControlDat.FileName.ToLower().EndsWith(Path.DirectorySeparatorChar + "-control.dat"))
            {
                // Cuts the 13 characters of "\-control.dat", so C:\data\m1\-control.dat becomes
                // C:\data\m1. The picture folder is reset to its pics subfolder.
                txtBusProMandant.Text = BrowseControlDat.FileName.Substring(0, BrowseControlDat.FileName.Length - 13);
                txtPicturePath.Text = txtBusProMandant.Text + @"\pics";

                // Macro files are seeded into the newly chosen folder at once, using whichever
                // version radio button is checked at that moment.
                copyMakroFiles();
            }
        }

        /// <summary>
        /// Copies the .mac and .LST files from the program's makro\version_7 or makro\version_8
        /// folder into the Mandant folder. A file is copied only if the source exists and the
        /// destination does not, so copies already in the Mandant folder are kept. With neither
        /// radio button checked, nothing is copied, but the PICS folder is still created.
        /// </summary>
        private void copyMakroFiles()
        {
            string sSourcePathMakro = Application.StartupPath + @"\makro\";
            string sDestinationPathMakro = txtBusProMandant.Text + @"\";

            if (radioBusPro7.Checked == true)
            {
                if (File.Exists(sSourcePathMakro + @"version_7\-9.mac") && !File.Exists(sDestinationPathMakro + @"-9.mac"))
                    File.Copy(sSourcePathMakro + @"version_7\-9.mac", sDestinationPathMakro + @"-9.mac");
                if (File.Exists(sSourcePathMakro + @"version_7\-91.mac") && !File.Exists(sDestinationPathMakro + @"-91.mac"))
                    File.Copy(sSourcePathMakro + @"version_7\-91.mac", sDestinationPathMakro + @"-91.mac");
                if (File.Exists(sSourcePathMakro + @"version_7\-92.mac") && !File.Exists(sDestinationPathMakro + @"-92.mac"))
                    File.Copy(sSourcePathMakro + @"version_7\-92.mac", sDestinationPathMakro + @"-92.mac");
                if (File.Exists(sSourcePathMakro + @"version_7\-911.mac") && !File.Exists(sDestinationPathMakro + @"-911.mac"))
                    File.Copy(sSourcePathMakro + @"version_7\-911.mac", sDestinationPathMakro + @"-911.mac");
                if (File.Exists(sSourcePathMakro + @"version_7\-912.mac"))
                {
                    if (!File.Exists(sDestinationPathMakro + @"-912.mac"))
                        File.Copy(sSourcePathMakro + @"version_7\-912.mac", sDestinationPathMakro + @"-912.mac");
                    else
                    {
                        FileInfo fi = new FileInfo(sDestinationPathMakro + @"-912.mac");
                        // -912.mac is the one file replaced in place. An existing copy whose last
                        // write time is before a fixed cutoff is overwritten (third argument
                        // true), and a newer one is left alone.
                        if (fi.LastWriteTime < new DateTime(2005, 12, 11, 0, 0, 0))
                            File.Copy(sSourcePathMakro + @"version_7\-912.mac", sDestinationPathMakro + @"-912.mac", true);
                    }
                }
                if (File.Exists(sSourcePathMakro + @"version_7\-921.mac") && !File.Exists(sDestinationPathMakro + @"-921.mac"))
                    File.Copy(sSourcePathMakro + @"version_7\-921.mac", sDestinationPathMakro + @"-921.mac");
                if (File.Exists(sSourcePathMakro + @"version_7\-922.mac") && !File.Exists(sDestinationPathMakro + @"-922.mac"))
                    File.Copy(sSourcePathMakro + @"version_7\-922.mac", sDestinationPathMakro + @"-922.mac");
                if (File.Exists(sSourcePathMakro + @"version_7\-923.mac") && !File.Exists(sDestinationPathMakro + @"-923.mac"))
                    File.Copy(sSourcePathMakro + @"version_7\-923.mac", sDestinationPathMakro + @"-923.mac");
                if (File.Exists(sSourcePathMakro + @"version_7\S-ITEM.LST") && !File.Exists(sDestinationPathMakro + @"S-ITEM.LST"))
                    File.Copy(sSourcePathMakro + @"version_7\S-ITEM.LST", sDestinationPathMakro + @"S-ITEM.LST");
                if (File.Exists(sSourcePathMakro + @"version_7\S-PRC.LST") && !File.Exists(sDestinationPathMakro + @"S-PRC.LST"))
                    File.Copy(sSourcePathMakro + @"version_7\S-PRC.LST", sDestinationPathMakro + @"S-PRC.LST");
                if (File.Exists(sSourcePathMakro + @"version_7\S-CUST.LST") && !File.Exists(sDestinationPathMakro + @"S-CUST.LST"))
                    File.Copy(sSourcePathMakro + @"version_7\S-CUST.LST", sDestinationPathMakro + @"S-CUST.LST");
            }
            else if (radioBusPro8.Checked == true)
            {
                if (File.Exists(sSourcePathMakro + @"version_8\-9.mac") && !File.Exists(sDestinationPathMakro + @"-9.mac"))
                    File.Copy(sSourcePathMakro + @"version_8\-9.mac", sDestinationPathMakro + @"-9.mac");
                if (File.Exists(sSourcePathMakro + @"version_8\-91.mac") && !File.Exists(sDestinationPathMakro + @"-91.mac"))
                    File.Copy(sSourcePathMakro + @"version_8\-91.mac", sDestinationPathMakro + @"-91.mac");
                if (File.Exists(sSourcePathMakro + @"version_8\-92.mac") && !File.Exists(sDestinationPathMakro + @"-92.mac"))
                    File.Copy(sSourcePathMakro + @"version_8\-92.mac", sDestinationPathMakro + @"-92.mac");
                if (File.Exists(sSourcePathMakro + @"version_8\-911.mac") && !File.Exists(sDestinationPathMakro + @"-911.mac"))
                    File.Copy(sSourcePathMakro + @"version_8\-911.mac", sDestinationPathMakro + @"-911.mac");
                if (File.Exists(sSourcePathMakro + @"version_8\-912.mac"))
                {
                    if (!File.Exists(sDestinationPathMakro + @"-912.mac"))
                        File.Copy(sSourcePathMakro + @"version_8\-912.mac", sDestinationPathMakro + @"-912.mac");
                    else
                    {
                        FileInfo fi = new FileInfo(sDestinationPathMakro + @"-912.mac");
                        if (fi.LastWriteTime < new DateTime(2005, 12, 11, 0, 0, 0))
                            File.Copy(sSourcePathMakro + @"version_8\-912.mac", sDestinationPathMakro + @"-912.mac", true);
                    }
                }
                if (File.Exists(sSourcePathMakro + @"version_8\-921.mac") && !File.Exists(sDestinationPathMakro + @"-921.mac"))
                    File.Copy(sSourcePathMakro + @"version_8\-921.mac", sDestinationPathMakro + @"-921.mac");
                if (File.Exists(sSourcePathMakro + @"version_8\-922.mac") && !File.Exists(sDestinationPathMakro + @"-922.mac"))
                    File.Copy(sSourcePathMakro + @"version_8\-922.mac", sDestinationPathMakro + @"-922.mac");
                if (File.Exists(sSourcePathMakro + @"version_8\-923.mac") && !File.Exists(sDestinationPathMakro + @"-923.mac"))
                    File.Copy(sSourcePathMakro + @"version_8\-923.mac", sDestinationPathMakro + @"-923.mac");
                if (File.Exists(sSourcePathMakro + @"version_8\S-ITEM.LST") && !File.Exists(sDestinationPathMakro + @"S-ITEM.LST"))
                    File.Copy(sSourcePathMakro + @"version_8\S-ITEM.LST", sDestinationPathMakro + @"S-ITEM.LST");
                if (File.Exists(sSourcePathMakro + @"version_8\S-PRC.LST") && !File.Exists(sDestinationPathMakro + @"S-PRC.LST"))
                    File.Copy(sSourcePathMakro + @"version_8\S-PRC.LST", sDestinationPathMakro + @"S-PRC.LST");
                if (File.Exists(sSourcePathMakro + @"version_8\S-CUST.LST") && !File.Exists(sDestinationPathMakro + @"S-CUST.LST"))
                    File.Copy(sSourcePathMakro + @"version_8\S-CUST.LST", sDestinationPathMakro + @"S-CUST.LST");
            }

            // Bildverzeichnis anlegen
            if (!Directory.Exists(sDestinationPathMakro + @"PICS")) Directory.CreateDirectory(sDestinationPathMakro + @"PICS");
        }

		/// <summary>
		/// Only records the chosen .mdb path. loadBusProDataOdbc later opens it through the Jet OLE
		/// DB provider.
		/// </summary>
		private void cmdBrowseAccessDb_Click(object sender, System.EventArgs e)
		{
			OpenFileDialog BrowseAccessDb = new OpenFileDialog();
			BrowseAccessDb.CheckFileExists = true;
			BrowseAccessDb.Title = "Access Datei mit Link auf BusPro Mandant auswählen";
			BrowseAccessDb.CheckPathExists = true;
			BrowseAccessDb.Filter = "Access Dateien (*.mdb)|*.mdb";

			DialogResult ret = BrowseAccessDb.ShowDialog(this);
			if (ret == DialogResult.OK)
				txtAccessDb.Text = BrowseAccessDb.FileName;
		}

        /// <summary>
        /// The folder picked here becomes the base that getPathAndMimeType resolves every
        /// description file name against. The dialog is disposed explicitly after use.
        /// </summary>
        private void cmdSearchPicturePath_Click(object sender, System.EventArgs e)
        {
            JALVIVIK.Windows.Forms.ShellFolderBrowser browseDialog = new JALVIVIK.Windows.Forms.ShellFolderBrowser();
            browseDialog.Title = "Bildverzeichnis auswählen";

            bool ret = browseDialog.ShowDialog(this);
            if (ret == true)
                txtPicturePath.Text = browseDialog.FolderPath;
            browseDialog.Dispose();
        }

		/// <summary>
		/// Checks run in a fixed order and stop at the first failure with a message. The order is:
		/// Mandant chosen, its -control.dat present, server, username and password non-empty, an
		/// Access file for mode 1, and at least one data type ticked.
		/// </summary>
		private void cmdStartSync_Click(object sender, System.EventArgs e)
		{
			#region Parameter prüfen
			if (txtBusProMandant.Text.Length == 0)
			{
				this.showErrorMessage("Bitte wählen Sie zuerst einen BusPro Mandanten aus!",null);
				return;
			}
			if (File.Exists(txtBusProMandant.Text + @"\-control.dat") == false)
			{
				this.showErrorMessage("Der gewählte BusPro Mandant existiert nicht!", null);
				return;
			}
			if (this.txtServer.Text.Length == 0)
			{
				this.showErrorMessage("Bitte geben Sie zuerst die Adresse des BusPro Shop-Servers ein!",null);
				return;
			}
			if (this.txtUsername.Text.Length == 0 || this.txtPassword.Text.Length == 0)
			{
				this.showErrorMessage("Bitte geben Sie den Benuternamen, sowie das Passwort für den BusPro Shop ein!",null);
				return;
			}
			// Passes for mode 0, or for mode 1 with a non-empty Access path; any other state stops
			// here.
			if (!((drpSyncMode.SelectedIndex == 1 && this.txtAccessDb.Text.Length > 0) || drpSyncMode.SelectedIndex == 0))
			{
				this.showErrorMessage("Biite geben Sie für die Synchronisation via ODBC die verknüpfte Access-Datenbank an!",null);
				return;
			}
			if (chkArtikel.Checked == false && chkBestellungen.Checked == false && chkKunden.Checked == false && chkSpezialpreise.Checked == false)
			{
				this.showErrorMessage("Es sind keine Daten für die Synchronisation ausgewählt!\r\nBitte wählen Sie mindest einen Synchronisation-Typ!",null);
				return;
			}
			#endregion

			doSynchronisation();
		}
		#endregion

		#region Shop-Synchronisation
		/// <summary>
		/// Runs one full sync on the UI thread. It locks the inputs, logs in and fetches shop info,
		/// then loads local data and pushes articles, customers and special prices in that order.
		/// It then downloads orders, reports and logs out. Connection and login failures land in
		/// the outer catch and anything later in the inner one; either way the rest of the try is
		/// skipped, but saveSettings and the re-enabling still run.
		/// </summary>
		private void doSynchronisation()
		{
			this.cmdStartSync.Enabled = false;
			this.drpSyncMode.Enabled = false;
			this.cmdSearchMandant.Enabled = false;
            this.cmdSearchPicturePath.Enabled = false;
			this.cmdBrowseAccessDb.Enabled = false;
			this.txtServer.Enabled = false;
			this.txtUsername.Enabled = false;
			this.txtPassword.Enabled = false;
			this.grpSyncSelection.Enabled = false;
            this.grpBusProVersion.Enabled = false;
			// Forces a repaint so the disabled controls show before the blocking server calls
			// start.
			this.Update();

			// A fresh buffer per run, so problems from an earlier run are not reported again.
			m_sbSyncErrors = new StringBuilder();

			m_Sync = new Sync2(this.txtServer.Text);

			try
			{
				this.m_sbPanelInfo.Text = "Anmeldung am BusPro WebShop Server...";
				m_gSessionId = m_Sync.Login(this.txtUsername.Text,this.txtPassword.Text);
				try
				{
					// A refused login returns Guid.Empty rather than throwing, so it gets its own
					// message in the else branch.
					if (m_gSessionId != Guid.Empty)
					{
						this.m_sbPanelInfo.Text = "Herunterladen der Shop Informationen...";
						this.m_ShopInfo = m_Sync.GetShopInformation(m_gSessionId);
						this.m_sbPanelInfo.Text = "";

						// A fresh typed dataset per run. The load methods add rows to it and leave
						// the reference unchanged.
						DS_BusProData2 dsBusProData = new DS_BusProData2();

						if (drpSyncMode.SelectedIndex == 0)
							loadBusProDataFiles(ref dsBusProData);
						else if (drpSyncMode.SelectedIndex == 1)
							loadBusProDataOdbc(ref dsBusProData);
						else
						{
							showErrorMessage("Das angeforderte Synchronisations-Modul konnte nicht gefunden werden!",null);
						}

                        // Each type is sent only if ticked and loaded with at least one row. The
                        // row check matters because the sync methods delete every server record
                        // missing from the local table. An empty or cancelled export would
                        // otherwise clear that type on the server.
                        if (chkArtikel.Checked == true && dsBusProData.artikel.Count > 0) synchronizeArtikelData(dsBusProData.artikel);
                        if (chkKunden.Checked == true && dsBusProData.debitor.Count > 0) synchronizeDebitorData(dsBusProData.debitor);
                        if (chkSpezialpreise.Checked == true && dsBusProData.spezialpreis.Count > 0) synchronizeSpezialpreisData(dsBusProData.spezialpreis);

						// Orders do not depend on the loaded data, so they are downloaded whenever
						// ticked, even if nothing was uploaded.
						if (chkBestellungen.Checked == true)
                            downloadAuftraege();

						this.m_sbPanelInfo.Text = "";
						// Collected non-fatal problems replace the success box, so the user sees
						// which files were missing.
						if (m_sbSyncErrors.Length > 0)
						{
							frmErrorMessage frm = new frmErrorMessage();
							frm.ErrorMessage = m_sbSyncErrors.ToString();
							frm.ShowDialog(this);
						}
						else
							MessageBox.Show(this, "Synchronisation erfolgreich abgeschlossen!" , "BusPro WebShop Synchronisation", MessageBoxButtons.OK, MessageBoxIcon.Information);
					}
					else
						this.showErrorMessage("Anmeldung fehlgeschlagen! Bitte prüfen Sie den Benutzernamen und das Passwort!",null);

					// Logout is reached only when nothing above threw; an exception skips it.
					m_Sync.Logout(this.m_gSessionId);
                }
                catch (Exception ex)
                {
                    this.showErrorMessage("Wärend der Synchronisation ist ein unbekannter Fehler aufgetreten!", ex);
                }
			}
			catch (Exception ex)
			{
				this.showErrorMessage("Fehler bei der Verbindung zum BusPro Shop Server!",ex);
			}

            // Runs after success or failure, so the values entered, including the password box
            // text, are written to the config file on every run.
            saveSettings();

            this.m_sbPanelInfo.Text = "";
			this.cmdStartSync.Enabled = true;
			this.cmdSearchMandant.Enabled = true;
            this.cmdSearchPicturePath.Enabled = true;
			this.cmdBrowseAccessDb.Enabled = true;
			this.txtServer.Enabled = true;
			this.txtUsername.Enabled = true;
			this.txtPassword.Enabled = true;
			this.grpSyncSelection.Enabled = true;
            this.grpBusProVersion.Enabled = true;

            // Drops the file syncinfo cache so processArtikelDatei fetches current data in the
            // next run.
            m_dsSyncInfoFiles = null;
        }

        /// <summary>
        /// Unattended counterpart of doSynchronisation, used in download mode. It relies on the
        /// values loadSettings put into the controls and shows frmDownloadMessage as a notice. It
        /// downloads orders only, and only if the saved Bestellungen check box was ticked. No
        /// success box is shown, but errors still appear as dialogs.
        /// </summary>
        private void downloadBestellungen()
        {
            this.cmdStartSync.Enabled = false;
            this.drpSyncMode.Enabled = false;
            this.cmdSearchMandant.Enabled = false;
            this.cmdSearchPicturePath.Enabled = false;
            this.cmdBrowseAccessDb.Enabled = false;
            this.txtServer.Enabled = false;
            this.txtUsername.Enabled = false;
            this.txtPassword.Enabled = false;
            this.grpSyncSelection.Enabled = false;
            this.grpBusProVersion.Enabled = false;
            this.Update();

            frmDownloadMessage frmDownload = new frmDownloadMessage();
            frmDownload.Show();
            // Lets the notice window paint before the blocking login call.
            Application.DoEvents();

            m_sbSyncErrors = new StringBuilder();

            m_Sync = new Sync2(this.txtServer.Text);

            try
            {
                this.m_sbPanelInfo.Text = "Anmeldung am BusPro WebShop Server...";
                m_gSessionId = m_Sync.Login(this.txtUsername.Text, this.txtPassword.Text);
                try
                {
                    if (m_gSessionId != Guid.Empty)
                    {
                        this.m_sbPanelInfo.Text = "Herunterladen der Shop Informationen...";
                        this.m_ShopInfo = m_Sync.GetShopInformation(m_gSessionId);
                        this.m_sbPanelInfo.Text = "";

                        DS_BusProData2 dsBusProData = new DS_BusProData2();

                        if (drpSyncMode.SelectedIndex == 0)
                        {
                        }
                        else if (drpSyncMode.SelectedIndex == 1)
                        {
                        }
                        else
                            showErrorMessage("Das angeforderte Synchronisations-Modul konnte nicht gefunden werden!", null);


                        // The Bestellungen check box comes from the saved settings; if it was
                        // saved unticked, this run logs in and out without fetching any orders.
                        if (chkBestellungen.Checked == true)
                            downloadAuftraege();

                        this.m_sbPanelInfo.Text = "";
                        if (m_sbSyncErrors.Length > 0)
                        {
                            frmErrorMessage frm = new frmErrorMessage();
                            frm.ErrorMessage = m_sbSyncErrors.ToString();
                            frm.ShowDialog(this);
                        }
                    }
                    else
                        this.showErrorMessage("Anmeldung fehlgeschlagen! Bitte prüfen Sie den Benutzernamen und das Passwort!", null);

                    m_Sync.Logout(this.m_gSessionId);
                }
                catch (Exception ex)
                {
                    this.showErrorMessage("Wärend der Synchronisation ist ein unbekannter Fehler aufgetreten!", ex);
                }
            }
            catch (Exception ex)
            {
                this.showErrorMessage("Fehler bei der Verbindung zum BusPro Shop Server!", ex);
            }

            // Settings are saved again after the run.
            saveSettings();

            this.m_sbPanelInfo.Text = "";
            // The notice is closed only after all work and the settings save are done.
            frmDownload.Close();
            frmDownload.Dispose();


            this.cmdStartSync.Enabled = true;
            this.cmdSearchMandant.Enabled = true;
            this.cmdSearchPicturePath.Enabled = true;
            this.cmdBrowseAccessDb.Enabled = true;
            this.txtServer.Enabled = true;
            this.txtUsername.Enabled = true;
            this.txtPassword.Enabled = true;
            this.grpSyncSelection.Enabled = true;
            this.grpBusProVersion.Enabled = true;

            m_dsSyncInfoFiles = null;
        }
		#endregion

		#region Daten-Synchronisation
		#region Artikel-Synchronisation
		/// <summary>
		/// Reads the tables [-ITEM], [-CUST] and [-CUSTPRC] from the Access database in
		/// txtAccessDb, whatever boxes are ticked, and maps each row into the typed tables. Columns
		/// read with a direct (int) or (decimal) cast must hold exactly that type. Convert.ToInt32
		/// fails on a null value. Either failure propagates to doSynchronisation's inner catch.
		/// Text columns are trimmed.
		/// </summary>
		private void loadBusProDataOdbc(ref DS_BusProData2 dsBusProData)
		{
			string sConnectionString = "Provider=Microsoft.Jet.OLEDB.4.0;Data Source=" + txtAccessDb.Text + ";";
			OleDbConnection dbConnect = new OleDbConnection(sConnectionString);
			dbConnect.Open();

			#region Artikel Daten laden
			OleDbCommand dbCommand = null;
			DataTable dtMyArtikelDaten = null;
			OleDbDataAdapter dbDataAdapter = null;
			dbCommand = new OleDbCommand("SELECT * FROM [-ITEM]", dbConnect);
			dtMyArtikelDaten = new DataTable();
			dbDataAdapter = new OleDbDataAdapter(dbCommand);
			dbDataAdapter.Fill(dtMyArtikelDaten);
			if (dtMyArtikelDaten.Rows.Count > 0)
			{
				foreach (DataRow drAr in dtMyArtikelDaten.Rows)
				{
					DS_BusProData2.artikelRow nArtikelRow = dsBusProData.artikel.NewartikelRow();
					nArtikelRow.datensatznummer = (int)drAr["ITEMRecNo"];
					// A null creation or change timestamp becomes a fixed fallback value, so the
					// typed column is never left null.
					if (drAr["ITEMCreated"] != System.DBNull.Value)
						nArtikelRow.erstellungsdatum = (DateTime)drAr["ITEMCreated"];
					else
						nArtikelRow.erstellungsdatum = new DateTime(2000,1,1,1,0,0);
					if (drAr["ITEMChanged"] != System.DBNull.Value)
						nArtikelRow.mutationsdatum = (DateTime)drAr["ITEMChanged"];
					else
						nArtikelRow.mutationsdatum = new DateTime(2000,1,1,1,0,0);
					nArtikelRow.artikelnummer = drAr["Artikelnummer"].ToString().Trim();
					nArtikelRow.bezeichnung1 = drAr["Bezeichnung_1"].ToString().Trim();
					nArtikelRow.bezeichnung2 = drAr["Bezeichnung_2"].ToString().Trim();
					nArtikelRow.bezeichnung3 = drAr["Bezeichnung_3"].ToString().Trim();
					nArtikelRow.einheit = drAr["Einheit"].ToString().Trim();
					nArtikelRow.dezimalstellen = Convert.ToInt32(drAr["Dezimalstellen"]);
					nArtikelRow.gruppe = drAr["Gruppe"].ToString().Trim();
					nArtikelRow.lagerposition = drAr["Lagerposition"].ToString().Trim();
					nArtikelRow.vst_code = Convert.ToInt32(drAr["VST-Code"]);
					nArtikelRow.mwst_code = Convert.ToInt32(drAr["MWST-Code"]);
					nArtikelRow.preis_ek = (decimal)drAr["Einkaufspreis"];
					nArtikelRow.preis_vk = (decimal)drAr["Verkaufspreis"];
					nArtikelRow.preiseinheit = Convert.ToInt32(drAr["Preiseinheit"]);
					nArtikelRow.lieferanten_nr = drAr["Lieferant"].ToString().Trim();
					nArtikelRow.bestellnummer = drAr["Bestellnummer"].ToString().Trim();
					nArtikelRow.bewertungspreis = (decimal)drAr["Bewertungspreis"];
					nArtikelRow.bestellmenge = Convert.ToInt32(drAr["Bestellmenge"]);
					nArtikelRow.mindestbestand = Convert.ToInt32(drAr["Mindestbestand"]);
					nArtikelRow.beschreibung = drAr["Zusatztext"].ToString().Trim();
					nArtikelRow.lager_bestellt = (decimal)drAr["Bestellt"];
					nArtikelRow.lager_anlager = (decimal)drAr["An_Lager"];
					nArtikelRow.lager_reserviert = (decimal)drAr["Reserviert"];
					nArtikelRow.lager_storniert = (decimal)drAr["Gestrichen"];
					nArtikelRow.lager_verkauft = (decimal)drAr["Verkauft"];
					// Rows from this path carry no extra fields and an empty checksum; the
					// checksum used for comparison is computed later in getSsArtikelData.
					nArtikelRow.weitere_felder = "";
					nArtikelRow.checksumme = "";
					nArtikelRow.sync_state = 0;

					dsBusProData.artikel.AddartikelRow(nArtikelRow);
				}
			}
			#endregion

			#region Debitor Daten laden
			dbCommand = new OleDbCommand("SELECT * FROM [-CUST]", dbConnect);
			DataTable dtMyDebitorDaten = new DataTable();
			dbDataAdapter = new OleDbDataAdapter(dbCommand);
			dbDataAdapter.Fill(dtMyDebitorDaten);
			if (dtMyDebitorDaten.Rows.Count > 0)
			{
				foreach (DataRow drDebi in dtMyDebitorDaten.Rows)
				{
					DS_BusProData2.debitorRow nDebitorRow = dsBusProData.debitor.NewdebitorRow();
					nDebitorRow.datensatznummer = (int)drDebi["CUSTRecNo"];
					if (drDebi["CUSTCreated"] != System.DBNull.Value)
						nDebitorRow.erstellungsdatum = (DateTime)drDebi["CUSTCreated"];
					else
						nDebitorRow.erstellungsdatum = new DateTime(2000,1,1,1,0,0);
					if (drDebi["CUSTChanged"] != System.DBNull.Value)
						nDebitorRow.mutationsdatum = (DateTime)drDebi["CUSTChanged"];
					else
						nDebitorRow.mutationsdatum = new DateTime(2000,1,1,1,0,0);
					nDebitorRow.kundennummer = drDebi["Kunden-Nr"].ToString().Trim();
					nDebitorRow.anrede = drDebi["Anrede"].ToString().Trim();
					nDebitorRow.name = drDebi["Name"].ToString().Trim();
					nDebitorRow.zustaendig = drDebi["Zuständig"].ToString().Trim();
					nDebitorRow.strasse = drDebi["Strasse"].ToString().Trim();
					nDebitorRow.postfach = drDebi["Postfach"].ToString().Trim();
					nDebitorRow.plz_ort = drDebi["PLZ_/_Ort"].ToString().Trim();
					nDebitorRow.telefon = drDebi["Telefon"].ToString().Trim();
					nDebitorRow.telefax = drDebi["Telefax"].ToString().Trim();
					nDebitorRow.email = drDebi["EMail"].ToString().Trim();
					nDebitorRow.url = drDebi["URL"].ToString().Trim();
					nDebitorRow.gruppe = drDebi["Gruppe"].ToString().Trim();
					nDebitorRow.sprache = drDebi["Sprache"].ToString().Trim();
					nDebitorRow.versandart = drDebi["Versandart"].ToString().Trim();
					// Notiz may carry shop credentials as user:password. Only a trimmed value with
					// exactly one colon is used: "u1:pw" gives u1 and pw, while "a:b:c" or a value
					// without a colon gives two empty strings. No length cap is applied here.
					if (drDebi["Notiz"].ToString().Length > 0)
					{
						string[] usr = drDebi["Notiz"].ToString().Trim().Split(":".ToCharArray());
						if (usr.Length == 2)
						{
							nDebitorRow.benutzername = usr[0];
							nDebitorRow.passwort = usr[1];
						}
						else
						{
							nDebitorRow.benutzername = "";
							nDebitorRow.passwort = "";
						}
					}
					else
					{
						nDebitorRow.benutzername = "";
						nDebitorRow.passwort = "";
					}
					nDebitorRow.checksumme = "";
					nDebitorRow.sync_state = 0;

					dsBusProData.debitor.AdddebitorRow(nDebitorRow);
				}
			}
			#endregion

			#region Spezialpreis laden
			// Special prices are read last because their customer and article record numbers are
			// resolved against the two tables already loaded above.
			dbCommand = new OleDbCommand("SELECT * FROM [-CUSTPRC]", dbConnect);
			DataTable dtMyDebitorPreisgruppe = new DataTable();
			dbDataAdapter = new OleDbDataAdapter(dbCommand);
			dbDataAdapter.Fill(dtMyDebitorPreisgruppe);
			if (dtMyDebitorPreisgruppe.Rows.Count > 0)
			{
				foreach(DataRow drSpez in dtMyDebitorPreisgruppe.Rows)
				{
					DS_BusProData2.spezialpreisRow nSpezialpreisRow = dsBusProData.spezialpreis.NewspezialpreisRow();
					nSpezialpreisRow.datensatznummer = (int)drSpez["CUSTPRCRecNo"];
					if (drSpez["Kunden-Nr"].ToString().Length > 0)
					{
						// Doubles single quotes for DataTable filter syntax, so A'B is searched as
						// 'A''B'. Exactly one hit supplies its CUSTRecNo; none or several give 0.
						DataRow[] drSpezDebi = dtMyDebitorDaten.Select("[Kunden-Nr]='" + drSpez["Kunden-Nr"].ToString().Trim().Replace("'","''") + "'");
						if (drSpezDebi.Length == 1)
							nSpezialpreisRow.datensatznummer_kunde = (int)drSpezDebi[0]["CUSTRecNo"];
						else
							nSpezialpreisRow.datensatznummer_kunde = 0;
					}
					else
						nSpezialpreisRow.datensatznummer_kunde = 0;
					nSpezialpreisRow.kundennummer = drSpez["Kunden-Nr"].ToString().Trim();
					if (drSpez["Artikelnummer"].ToString().Length > 0)
					{
						// Same lookup for the article: exactly one row with that Artikelnummer
						// supplies its ITEMRecNo, otherwise 0.
						DataRow[] drSpezArtikel = dtMyArtikelDaten.Select("Artikelnummer='" + drSpez["Artikelnummer"].ToString().Trim().Replace("'","''") + "'");
						if (drSpezArtikel.Length == 1)
							nSpezialpreisRow.datensatznummer_artikel = (int)drSpezArtikel[0]["ITEMRecNo"];
						else
							nSpezialpreisRow.datensatznummer_artikel = 0;
					}
					else
						nSpezialpreisRow.datensatznummer_artikel = 0;
					nSpezialpreisRow.artikelnummer = drSpez["Artikelnummer"].ToString().Trim();
					nSpezialpreisRow.kundengruppe = drSpez["Kundengruppe"].ToString().Trim();
					nSpezialpreisRow.artikelgruppe = drSpez["Artikelgruppe"].ToString().Trim();
					nSpezialpreisRow.waehrung = drSpez["Währung"].ToString().Trim();
					nSpezialpreisRow.steuercode = drSpez["Steuercode"].ToString().Trim();
					// Copies nine quantity, price and percent triples by building column names.
					// For j=3 it reads Menge_3, Preise/Rabatt_3 and %_Code_3 into menge3, preis3
					// and prozent3. The percent flag is set only when the code is exactly "%".
					for (int j = 1; j <= 9; j++)
					{
						nSpezialpreisRow["menge" + j.ToString()]	= Convert.ToInt32(drSpez["Menge_"+ j.ToString()]);
						nSpezialpreisRow["preis" + j.ToString()]	= Convert.ToDecimal(drSpez["Preise/Rabatt_"+ j.ToString()]);
						if (drSpez["%_Code_"+ j.ToString()].ToString().CompareTo("%") == 0)
							nSpezialpreisRow["prozent" + j.ToString()]	= true;
						else
							nSpezialpreisRow["prozent" + j.ToString()]	= false;
					}
					nSpezialpreisRow.checksumme = "";
					nSpezialpreisRow.sync_state = 0;

					dsBusProData.spezialpreis.AddspezialpreisRow(nSpezialpreisRow);
				}
			}
			#endregion

			// Closing happens only on the success path, after all three tables are read.
			dbConnect.Close();
		}

		/// <summary>
		/// Unlike the OLE DB path, only the ticked types are loaded, so an unticked type leaves its
		/// table empty and is skipped by doSynchronisation.
		/// </summary>
		private void loadBusProDataFiles(ref DS_BusProData2 dsBusProData)
		{
			if (chkArtikel.Checked == true)
				loadBusProArtikelFile(ref dsBusProData);
			if (chkKunden.Checked == true)
				loadBusProDebitorFile(ref dsBusProData);
			if (chkSpezialpreise.Checked == true)
				loadBusProSpezialpreisFile(ref dsBusProData);
		}

        /// <summary>
        /// Reads the article export from the Mandant folder under the remembered name
        /// m_sArtikelFile, asking the user for a file if it is not there. Only the chosen file's
        /// name is remembered, so the next run looks for that name in the Mandant folder again.
        /// Cancelling loads nothing. The whole file is read at once in the system's default ANSI
        /// code page.
        /// </summary>
        private void loadBusProArtikelFile(ref DS_BusProData2 dsBusProData)
        {
            string sFile = m_sArtikelFile;

            if (!File.Exists(txtBusProMandant.Text + @"\" + sFile))
            {
                OpenFileDialog BrowseExportFile = new OpenFileDialog();
                BrowseExportFile.Title= "Artikel Export-Datei öffnen";
                BrowseExportFile.Filter = "Text Dateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*";
                BrowseExportFile.FilterIndex = 0;
                BrowseExportFile.InitialDirectory = txtBusProMandant.Text;
                if (BrowseExportFile.ShowDialog(this) == DialogResult.OK)
                {
                    sFile = BrowseExportFile.FileName;

                    FileInfo fi = new FileInfo(BrowseExportFile.FileName);
                    // Only the name is kept; a file picked from another folder is therefore not
                    // found there next time and the dialog appears again.
                    m_sArtikelFile = fi.Name;
                }
                else
                    sFile = "";
            }
            else
                sFile = txtBusProMandant.Text + @"\" + sFile;

            if (sFile.Length > 0)
            {
                StreamReader sr = new StreamReader(sFile, Encoding.Default);
                string sMyFileContents = sr.ReadToEnd();
                sr.Close();

                // Captures the body between ~ITEMREC~ and ~ENDREC~. The long alternation accepts
                // any text not containing ~ENDREC~, so a body stops at the first end marker and
                // each record becomes its own match. Text outside the markers is ignored, and the
                // markers match in any letter case.
                Regex srqRegExRecord = new Regex(@"\x7EITEMREC\x7E(?<1>([^\x7E]|\x7E[^E]|\x7EE[^N]|\x7EEN[^D]|\x7EEND[^R]|\x7EENDR[^E]|\x7EENDRE[^C]|\x7EENDREC[^\x7E])*)\x7EENDREC\x7E", RegexOptions.IgnoreCase|RegexOptions.ExplicitCapture);
                Regex srqRegExFieldSplit = new Regex(@"(?:\x7E\x7E)", RegexOptions.IgnoreCase|RegexOptions.ExplicitCapture);


                // Matches the Regular Expression
                for (Match srqMatch = srqRegExRecord.Match(sMyFileContents);srqMatch.Success; srqMatch = srqMatch.NextMatch())
                {
                    // Keeps the window responsive while a large file is parsed.
                    Application.DoEvents();

                    // Split on ~~ (that is only a single ~)
                    string[] substrings = srqRegExFieldSplit.Split(srqMatch.Groups[1].Value);

                    // Records with fewer than 27 fields are skipped silently, and Split keeps
                    // empty fields so positions stay fixed. The order differs from the OLE DB
                    // table: mwst_code is at 11, vst_code at 25 and preiseinheit at 26. The
                    // convert helpers turn bad values into 0 or the fallback date instead of
                    // failing.
                    if (substrings.Length >= 27)
                    {
                        DS_BusProData2.artikelRow nArtikelRow = dsBusProData.artikel.NewartikelRow();
                        nArtikelRow.datensatznummer = convertToInt(substrings[0]);
                        nArtikelRow.erstellungsdatum = convertToDateTime(substrings[1]);
                        nArtikelRow.mutationsdatum = convertToDateTime(substrings[2]);
                        nArtikelRow.artikelnummer = substrings[3];
                        nArtikelRow.bezeichnung1 = substrings[4];
                        nArtikelRow.bezeichnung2 = substrings[5];
                        nArtikelRow.bezeichnung3 = substrings[6];
                        nArtikelRow.einheit = substrings[7];
                        nArtikelRow.dezimalstellen = convertToInt(substrings[8]);
                        nArtikelRow.gruppe = substrings[9];
                        nArtikelRow.lagerposition = substrings[10];
                        nArtikelRow.mwst_code = convertToInt(substrings[11]);
                        nArtikelRow.preis_ek = convertToDecimal(substrings[12]);
                        nArtikelRow.preis_vk = convertToDecimal(substrings[13]);
                        nArtikelRow.lieferanten_nr = substrings[14];
                        nArtikelRow.bestellnummer = substrings[15];
                        nArtikelRow.bewertungspreis = convertToDecimal(substrings[16]);
                        nArtikelRow.bestellmenge = convertToInt(substrings[17]);
                        nArtikelRow.mindestbestand = convertToInt(substrings[18]);
                        nArtikelRow.lager_bestellt = convertToDecimal(substrings[19]);
                        nArtikelRow.lager_anlager = convertToDecimal(substrings[20]);
                        nArtikelRow.lager_reserviert = convertToDecimal(substrings[21]);
                        nArtikelRow.lager_storniert = convertToDecimal(substrings[22]);
                        nArtikelRow.lager_verkauft = convertToDecimal(substrings[23]);
                        nArtikelRow.beschreibung = substrings[24];
                        nArtikelRow.vst_code = convertToInt(substrings[25]);
                        nArtikelRow.preiseinheit = convertToInt(substrings[26]);
                        nArtikelRow.sync_state = 0;

                        #region Zusatzfelder lesen und abspeichern
                        // Fields after the 27th are kept as XML: a DataSet CustFields with one row
                        // in table tabFields, columns f1, f2 and so on. With 30 fields, indices
                        // 27-29 become f1-f3. With exactly 27 fields, weitere_felder stays null,
                        // which getSsArtikelData turns into an empty string.
                        if (substrings.Length > 27)
                        {
                            DataTable dtTemp = new DataTable("tabFields");
                            for (int i = 27; i < substrings.Length; i++)
                                dtTemp.Columns.Add("f" + (i-26).ToString(),typeof(string));
                            DataRow drTemp = dtTemp.NewRow();
                            for (int i = 27; i < substrings.Length; i++)
                                drTemp[i-27] = substrings[i];
                            dtTemp.Rows.Add(drTemp);

                            DataSet dsXml = new DataSet("CustFields");
                            dsXml.Tables.Add(dtTemp);
                            StringBuilder sb = new StringBuilder();
                            StringWriter sw = new StringWriter(sb);
                            XmlTextWriter xmlWriter = new XmlTextWriter(sw);
                            dsXml.WriteXml(xmlWriter);
                            xmlWriter.Close();
                            sw.Close();

                            nArtikelRow.weitere_felder = sb.ToString();
                        }
                        #endregion

                        dsBusProData.artikel.AddartikelRow(nArtikelRow);
                    }
                }
            }
        }

		/// <summary>
		/// Reconciles local articles with the server's syncinfo rows (datensatznummer, id,
		/// checksumme). A record number unknown to the server is added. A known one is updated only
		/// when its ssArtikelData checksum differs. Several server rows for one number are reported
		/// in a blocking dialog and skipped. Server rows whose record number no longer exists
		/// locally are then deleted in one call.
		/// </summary>
		private void synchronizeArtikelData(DS_BusProData2.artikelDataTable dtArtikel)
		{
			this.m_sbPanelInfo.Text = "Empfangen von Artikel-Informationen...";
            DataSet dsSyncInfo = m_Sync.GetArtikelSyncInfo(m_gSessionId);
            DataTable dtSyncInfo = dsSyncInfo.Tables["syncinfo"];

            foreach (DS_BusProData2.artikelRow arBus in dtArtikel.Rows)
            {
                Application.DoEvents();
                DataRow[] drSyncInfos = dtSyncInfo.Select("datensatznummer=" + arBus.datensatznummer.ToString());
                if (drSyncInfos.Length == 0)
				{
                    this.m_sbPanelInfo.Text = "Upload von Artikel " + arBus.artikelnummer + "...";
					// The id returned by AddArtikel is the server id processArtikelDatei needs to
					// attach files. For known records the id comes from the syncinfo row instead.
					int iId = m_Sync.AddArtikel(m_gSessionId, this.getSsArtikelData(arBus));
                    arBus.sync_state = 1;
                    // Files are handled only for articles with a non-empty description, since the
                    // file list comes from that text.
                    if (arBus.beschreibung.Length > 0) processArtikelDatei(iId, arBus.datensatznummer, arBus);
				}
				else if (drSyncInfos.Length == 1)
				{
                    ssArtikelData ssArtBus = this.getSsArtikelData(arBus);
                    this.m_sbPanelInfo.Text = "Prüfen von Artikel " + ssArtBus.Artikelnummer + "...";

					// Files are processed whether or not the article checksum matched, because
					// their own checksums are compared separately in processArtikelDatei.
					if (((string)drSyncInfos[0]["checksumme"]).CompareTo(ssArtBus.Checksumme) != 0)
					{
                        this.m_sbPanelInfo.Text = "Aktualisierung von Artikel " + ssArtBus.Artikelnummer + "...";
						m_Sync.UpdateArtikel(m_gSessionId,ssArtBus);
                        if (arBus.beschreibung.Length > 0) processArtikelDatei((int)drSyncInfos[0]["id"], arBus.datensatznummer, arBus); // must do, because of description could has changed!
					}
                    else
                        if (arBus.beschreibung.Length > 0) processArtikelDatei((int)drSyncInfos[0]["id"], arBus.datensatznummer, arBus);
				}
				else
					this.showErrorMessage("Der Artikel " + arBus.artikelnummer + " existiert mehrfach auf dem Shop Server!",null);
            }

            ArrayList alArtIdsToRemove = new ArrayList();
            foreach (DataRow drSync in dtSyncInfo.Rows)
            {
                // FindBydatensatznummer looks up the local table's primary key, so deletion is
                // decided by record number alone.
                DS_BusProData2.artikelRow drArt = dtArtikel.FindBydatensatznummer((int)drSync["datensatznummer"]);
                if (drArt == null)
                    alArtIdsToRemove.Add(drSync["id"]);
            }

            if (alArtIdsToRemove.Count > 0)
            {
                this.m_sbPanelInfo.Text = "Löschen von Artikel...";
                // ToArray(typeof(int)) requires every boxed id to be an int; any other numeric
                // type throws InvalidCastException.
                int[] arrArtIdsToRemove = (int[])alArtIdsToRemove.ToArray(typeof(int));
                m_Sync.RemoveArtikel(m_gSessionId,arrArtIdsToRemove);
            }
		}
		
        /// <summary>
        /// Copies the row into the transfer object and lets it compute the checksum that
        /// synchronizeArtikelData compares with the server's. A row field not copied here never
        /// reaches the server. The local sync_state and checksumme columns are not sent.
        /// </summary>
        private ssArtikelData getSsArtikelData(DS_BusProData2.artikelRow drArtikel)
        {
            ssArtikelData ssArt = new ssArtikelData();
            ssArt.Datensatznummer = drArtikel.datensatznummer;
            ssArt.Erstellungsdatum = drArtikel.erstellungsdatum;
            ssArt.Mutationsdatum = drArtikel.mutationsdatum;
            ssArt.Artikelnummer = drArtikel.artikelnummer;
            ssArt.Bezeichnung1 = drArtikel.bezeichnung1;
            ssArt.Bezeichnung2 = drArtikel.bezeichnung2;
            ssArt.Bezeichnung3 = drArtikel.bezeichnung3;
            ssArt.Einheit = drArtikel.einheit;
            ssArt.Dezimalstellen = drArtikel.dezimalstellen;
            ssArt.Gruppe = drArtikel.gruppe;
            ssArt.Lagerposition = drArtikel.lagerposition;
            ssArt.VstCode = drArtikel.vst_code;
            ssArt.MwstCode = drArtikel.mwst_code;
            ssArt.PreisEk = drArtikel.preis_ek;
            ssArt.PreisVk = drArtikel.preis_vk;
            ssArt.Preiseinheit = drArtikel.preiseinheit;
            ssArt.Lieferantennummer = drArtikel.lieferanten_nr;
            ssArt.Bestellnummer = drArtikel.bestellnummer;
            ssArt.Bewertungspreis = drArtikel.bewertungspreis;
            ssArt.Bestellmenge = drArtikel.bestellmenge;
            ssArt.Mindestbestand = drArtikel.mindestbestand;
            ssArt.Beschreibung = drArtikel.beschreibung;
            ssArt.LagerBestellt = drArtikel.lager_bestellt;
            ssArt.LagerAnLager = drArtikel.lager_anlager;
            ssArt.LagerReserviert = drArtikel.lager_reserviert;
            ssArt.LagerStorniert = drArtikel.lager_storniert;
            ssArt.LagerVerkauft = drArtikel.lager_verkauft;
            // Rows from a file without extra fields have a null weitere_felder; it is sent as an
            // empty string.
            if (drArtikel.Isweitere_felderNull() == false)
                ssArt.WeitereFelder = drArtikel.weitere_felder;
            else
                ssArt.WeitereFelder = "";
		
            ssArt.CalculateChecksum();

            return ssArt;
        }
    
        /// <summary>
        /// Uploads, updates or deletes the files an article's description lists under [pics].
        /// Server rows are matched by record number and by datei_nummer, the 1-based position of
        /// the name in that list, so reordering the list compares each name with a different server
        /// entry. A matched row's sync_state is set to 1 when re-uploaded or deleted and to 2 when
        /// unchanged. This article's rows still at 0 afterwards are deleted.
        /// </summary>
        private void processArtikelDatei(int iArtikelId, int iArtikelDatensatznummer, DS_BusProData2.artikelRow drArtikel)
        {
            DataSet dsSyncInfoFiles = null;
            // The syncinfo for all articles is fetched once per run and reused for every later
            // article.
            if (m_dsSyncInfoFiles == null)
            {
                this.m_sbPanelInfo.Text = "Empfangen von Bild-Informationen...";
                m_dsSyncInfoFiles = m_Sync.GetArtikelDateiSyncInfoAll(m_gSessionId);
                dsSyncInfoFiles = m_dsSyncInfoFiles;
            }
            else
                dsSyncInfoFiles = m_dsSyncInfoFiles;
			
            ArrayList srqFilenameList = this.getFilesInArtikelDescription(drArtikel.beschreibung);
            // Returns early only when this article lists no files and the server holds no file
            // rows for any article at all.
            if (srqFilenameList.Count > 0 || dsSyncInfoFiles.Tables["syncinfo"].Rows.Count > 0)
            {
                DataTable dtSyncInfoFiles = dsSyncInfoFiles.Tables["syncinfo"];
                // Select returns the table's own rows, so sync_state written through drDatei below
                // is visible in this array for the final cleanup.
                DataRow[] drSyncInfoFiles = dtSyncInfoFiles.Select("datensatznummer=" + iArtikelDatensatznummer);

                for (int i = 1; i <= srqFilenameList.Count; i++)
				{
					Application.DoEvents();
                    
                    string sFilePath = "";
					string sMimeType = "";
					bool   bIstBild  = false;
                    string sFilename = (string)srqFilenameList[i-1];
					// A name that does not resolve to an existing file is logged in
					// m_sbSyncErrors, and its server rows, if any, stay at 0 and are deleted at
					// the end.
					if (getPathAndMimeType(sFilename,out sMimeType,out sFilePath,out bIstBild))
					{
						// Reads the whole file into memory; its bytes are both uploaded and
						// hashed.
						FileStream fs = new FileStream(sFilePath, FileMode.Open,FileAccess.Read);
						byte[] arrImageData = new byte[Convert.ToInt32(fs.Length)];
						fs.Read(arrImageData,0,arrImageData.Length);
						fs.Close();

						// The SHA1 checksum, Base64-encoded, covers the original file bytes, not
						// the resized copies, so the comparison changes only when the source file
						// changes.
						SHA1 sha = new SHA1CryptoServiceProvider();
						string sChecksum = Convert.ToBase64String(sha.ComputeHash(arrImageData));

						// Holds all server rows for this article and list position. A picture is
						// expected as three rows, one per size, and a plain file as one.
						DataRow[] drDatei = dtSyncInfoFiles.Select("datei_nummer=" + i.ToString() + " AND datensatznummer=" + iArtikelDatensatznummer);

						if (drDatei.Length > 0)
						{
							#region Wenn eine Datei mehrmals vorhanden ist
							if (bIstBild == true)
							{
								#region Das ist ein Bild
								// Exactly three rows: only the first row's checksum is compared.
								// If it differs, each row is updated in place with the picture
								// resized to the shop size given by its bild_groesse_id of 1, 2 or
								// 3.
								if (drDatei.Length == 3)
								{
									if (((string)drDatei[0]["checksumme"]).CompareTo(sChecksum) != 0)
									{
										foreach (DataRow drBild in drDatei)
										{
											int iImageWidth = 0;
											int iImageHeight = 0;
											int iImageNr = 0;

											int iImageId = (int)drBild["bild_groesse_id"];
											switch (iImageId)
											{
												case 1:
													iImageNr = 1;
													iImageWidth = m_ShopInfo.BildBreite1;
													iImageHeight = m_ShopInfo.BildHoehe1;
													break;
												case 2:
													iImageNr = 2;
													iImageWidth = m_ShopInfo.BildBreite2;
													iImageHeight = m_ShopInfo.BildHoehe2;
													break;
												case 3:
													iImageNr = 3;
													iImageWidth = m_ShopInfo.BildBreite3;
													iImageHeight = m_ShopInfo.BildHoehe3;
													break;
											}

											// Each size is resized from the original bytes and
											// sent with the same checksum, so all three rows stay
											// comparable through the first one.
											this.m_sbPanelInfo.Text = "Bild \"" + sFilename + "\" wird übertragen...";
											m_Sync.UpdateArtikelDatei(m_gSessionId,iArtikelId,(int)drBild["id"],bIstBild,iImageNr,i,sFilename,sMimeType,
                                                resizeImage(arrImageData,iImageWidth,iImageHeight),sChecksum);

											drBild["sync_state"] = 1;
										}
									}
									else
									{
										// Marking 2 keeps unchanged rows out of the deletion pass
										// at the end.
										foreach(DataRow drBild in drDatei)
											drBild["sync_state"] = 2;
									}
								}
								else
								{
									// Any row count other than three is treated as inconsistent.
									// Every row is deleted and marked 1, then the three sizes are
									// added fresh with size numbers 1, 2 and 3.
									this.m_sbPanelInfo.Text = "Bild \"" + sFilename + "\" wird übertragen...";
									foreach(DataRow drBild in drDatei)
									{
										m_Sync.RemoveArtikelDatei(m_gSessionId,iArtikelId,(int)drBild["id"]);
										drBild["sync_state"] = 1;
									}
									m_Sync.AddArtikelDatei(m_gSessionId,iArtikelId,bIstBild,1,i,sFilename,sMimeType,resizeImage(arrImageData,m_ShopInfo.BildBreite1,m_ShopInfo.BildHoehe1),sChecksum);
									m_Sync.AddArtikelDatei(m_gSessionId,iArtikelId,bIstBild,2,i,sFilename,sMimeType,resizeImage(arrImageData,m_ShopInfo.BildBreite2,m_ShopInfo.BildHoehe2),sChecksum);
									m_Sync.AddArtikelDatei(m_gSessionId,iArtikelId,bIstBild,3,i,sFilename,sMimeType,resizeImage(arrImageData,m_ShopInfo.BildBreite3,m_ShopInfo.BildHoehe3),sChecksum);
								}
								#endregion
							}
							else
							{
								#region Keine Bild, sondern eine Datei
								// A plain file is expected as exactly one row with size number 0,
								// updated only when its checksum differs.
								if (drDatei.Length == 1)
								{
									if (((string)drDatei[0]["checksumme"]).CompareTo(sChecksum) != 0)
									{
										this.m_sbPanelInfo.Text = "Datei \"" + sFilename + "\" wird übertragen...";
										m_Sync.UpdateArtikelDatei(m_gSessionId,iArtikelId,(int)drDatei[0]["id"],bIstBild,0,i,sFilename,sMimeType,arrImageData,sChecksum);
										drDatei[0]["sync_state"] = 1;
									}
									else
										drDatei[0]["sync_state"] = 2;
								}
								else
								{
									// Several rows for one plain file are all deleted and replaced
									// by a single new one.
									this.m_sbPanelInfo.Text = "Datei \"" + sFilename + "\" wird übertragen...";
									foreach(DataRow drBild in drDatei)
									{
										m_Sync.RemoveArtikelDatei(m_gSessionId,iArtikelId,(int)drBild["id"]);
										drBild["sync_state"] = 1;
									}

									m_Sync.AddArtikelDatei(m_gSessionId,iArtikelId,bIstBild,0,i,sFilename,sMimeType,arrImageData,sChecksum);
								}
								#endregion
							}
							#endregion
						}
						else 
						{
							#region Datei nicht vorhanden
							// No server row yet for this position: a picture is added in all three
							// sizes, a plain file once, unresized, with size number 0.
							if (bIstBild == true)
							{
								#region Bild nicht vorhanden
								this.m_sbPanelInfo.Text = "Bild \"" + sFilename + "\" wird übertragen...";
								m_Sync.AddArtikelDatei(m_gSessionId,iArtikelId,bIstBild,1,i,sFilename,sMimeType,resizeImage(arrImageData,m_ShopInfo.BildBreite1,m_ShopInfo.BildHoehe1),sChecksum);
								m_Sync.AddArtikelDatei(m_gSessionId,iArtikelId,bIstBild,2,i,sFilename,sMimeType,resizeImage(arrImageData,m_ShopInfo.BildBreite2,m_ShopInfo.BildHoehe2),sChecksum);
								m_Sync.AddArtikelDatei(m_gSessionId,iArtikelId,bIstBild,3,i,sFilename,sMimeType,resizeImage(arrImageData,m_ShopInfo.BildBreite3,m_ShopInfo.BildHoehe3),sChecksum);
								#endregion
							}
							else
							{
								#region keine Bilddatei nicht vorhanden
								this.m_sbPanelInfo.Text = "Datei \"" + sFilename + "\" wird übertragen...";
								m_Sync.AddArtikelDatei(m_gSessionId,iArtikelId,bIstBild,0,i,sFilename,sMimeType,arrImageData,sChecksum);
								#endregion
							}
							#endregion
						}
					}
					else
						this.m_sbSyncErrors.Append("Die Datei [" + sFilename + "] für den Artikel [" + drArtikel.artikelnummer + "] wurde nicht gefunden\r\n");
				}

                // Von der Bilddatenbank alte Bilder und Dateien löschen, falls sie nicht mehr in der Beschreibung des Artikels stehen
                if (drSyncInfoFiles.Length > 0)
                {
                    // Rows still at 0 were not matched by any current position. If the list shrank
                    // from three names to two, the rows with datei_nummer 3 are deleted here.
                    foreach(DataRow drSyncInfo in drSyncInfoFiles)
                    {
                        if ((int)drSyncInfo["sync_state"] == 0)
                        {
                            this.m_sbPanelInfo.Text = "Abgleich von Bildern und Dateien....";
                            m_Sync.RemoveArtikelDatei(m_gSessionId,iArtikelId,(int)drSyncInfo["id"]);
                        }
                    }
                }
			}
        }

        /// <summary>
        /// Scales the picture to fit inside the given box while keeping its aspect ratio and
        /// returns it as JPEG at quality 70. The limiting side takes the box size and the other
        /// follows the ratio. Smaller pictures are enlarged to the box in the same way.
        /// </summary>
        private byte[] resizeImage(byte[] bSrcImage, int iNewMaxWidth, int iNewMaxHeight)
        {
            Image srcBmp;
            int iNewWidth = iNewMaxWidth;
            int iNewHeight = iNewMaxHeight;

            MemoryStream m = new MemoryStream(bSrcImage);
            srcBmp = Image.FromStream(m);

            float aspekt = Convert.ToSingle(srcBmp.Width) / Convert.ToSingle(srcBmp.Height);
            float aspekt2 = Convert.ToSingle(iNewMaxWidth) / Convert.ToSingle(iNewMaxHeight);

            // Compares the box ratio with the picture ratio. 800x600 (1.333) into a 200x200 box
            // (1.0) takes the else branch and yields 200x150. 600x800 (0.75) takes the first
            // branch and yields 150x200.
            if (aspekt2 >= aspekt)
                iNewWidth = Convert.ToInt32(iNewHeight * aspekt);
            else
                iNewHeight = Convert.ToInt32(iNewWidth / aspekt);
			 
            Bitmap destBmp = new Bitmap(iNewWidth,iNewHeight);
            Graphics g = Graphics.FromImage(destBmp);
            // High-quality smoothing and bicubic interpolation are chosen for the downscaled shop
            // pictures.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g.DrawImage(srcBmp, new Rectangle(0,0,iNewWidth,iNewHeight), 0, 0, srcBmp.Width, srcBmp.Height, GraphicsUnit.Pixel);
            g.Dispose();
            srcBmp.Dispose();
            m.Close();

            MemoryStream destStream = new MemoryStream();
            System.Drawing.Imaging.EncoderParameters arrEncParams = new System.Drawing.Imaging.EncoderParameters(1);
            // The quality parameter applies only to the JPEG encoder looked up by getEncoderInfo.
            arrEncParams.Param[0] = new System.Drawing.Imaging.EncoderParameter(System.Drawing.Imaging.Encoder.Quality,70L);
            destBmp.Save(destStream,getEncoderInfo("image/jpeg"),arrEncParams);
            destBmp.Dispose();

            byte[] arrNewImage = destStream.ToArray();
            destStream.Close();

            return arrNewImage;
        }

        /// <summary>
        /// Linear search over the installed GDI+ encoders by MIME type; returns null when none
        /// matches.
        /// </summary>
        private System.Drawing.Imaging.ImageCodecInfo getEncoderInfo(String mimeType)
        {
            int j;
            System.Drawing.Imaging.ImageCodecInfo[] encoders = System.Drawing.Imaging.ImageCodecInfo.GetImageEncoders();
            for(j = 0; j < encoders.Length; ++j)
            {
                if(encoders[j].MimeType == mimeType)
                    return encoders[j];
            }
            return null;
        }

        /// <summary>
        /// Resolves a description file name against the picture folder, adding a backslash if
        /// needed, so D:\pics plus a.jpg gives D:\pics\a.jpg. Returns whether the file exists; any
        /// exception during the check is swallowed and reported as not found.
        /// </summary>
        private bool getPathAndMimeType(string sFilename,out string sMimeType,out string sFilePath, out bool bIstBild)
        {
            bool bFileFound = false;
            bIstBild = false;
            sMimeType = "";
            sFilePath = "";

            sFilePath = txtPicturePath.Text;
            if (!sFilePath.EndsWith(@"\")) sFilePath += @"\";
            sFilePath += sFilename;
			
            try 
            {
                if (File.Exists(sFilePath) == true)
                {
                    bFileFound = true;

                    FileInfo fi = new FileInfo(sFilePath);
                    // The extension is lower-cased, so .JPG and .jpg match alike. Every picture
                    // extension reports image/jpeg, matching the JPEG that resizeImage produces.
                    // .pdf maps to application/pdf and everything else to
                    // application/x-msdownload.
                    switch (fi.Extension.ToLower())
                    {
                        case ".gif":
                            sMimeType = @"image/jpeg";
                            bIstBild = true;
                            break;
                        case ".jpeg": 
                        case ".jpg":
                        case ".tif":
                        case ".tiff":
                        case ".bmp":
                            sMimeType = @"image/jpeg";
                            bIstBild = true;
                            break;
                        case ".pdf":
                            sMimeType = @"application/pdf";
                            bIstBild = false;
                            break;
                        default:
                            sMimeType = @"application/x-msdownload";
                            bIstBild = false;
                            break;
                    }
                }
            }
            catch {}

            return bFileFound;
        }

        /// <summary>
        /// Returns the file names listed under [pics] in the description's !X block. For the lines
        /// "!X", "[extern]", "ref", "[pics]", "a.jpg", "b.pdf" the result is a.jpg then b.pdf. That
        /// order defines the datei_nummer used by processArtikelDatei. Empty lines are dropped, and
        /// a missing block or section gives an empty list.
        /// </summary>
        private ArrayList getFilesInArtikelDescription(string sDescription)
		{
			/* Struktur der Bild-Beschreibung
			 * !X
			 * [extern]
			 * nur externe Referenzen für diesen Artikel
			 * Mehrere externe Referenzen mit CRLF getrennt!
			 * [pics]
			 * Referenz zur 1. ARTIKEL-Grafik
			 * Referenz zur 2. ARTIKEL-Grafik
			 * ...
			*/

			ArrayList al = new ArrayList();
			StringBuilder sb = new StringBuilder();
			
			#region Inforamtionsblock aus der Artikelbeschreibung Extrahieren (!X bis zum ersten [Befehl])
			// With Multiline, ^ matches at line starts. A capture begins after a line-initial !X
			// and runs until a newline that is followed by "!", and every such block is
			// concatenated.
			Regex srqRegExDescStart = new Regex(@"^!X(?<1>(?:[^\n]|\n[^!])*)",RegexOptions.IgnoreCase|RegexOptions.Multiline);
			for (Match srqMatch = srqRegExDescStart.Match(sDescription);srqMatch.Success; srqMatch = srqMatch.NextMatch())
				sb.Append(srqMatch.Groups[1].Value);
			#endregion

			#region Übersetze die Descriptions und hole die Bilder raus
			if (sb.Length > 0)
			{
				// Splits the block into sections, each a line starting with [name] plus the text
				// up to the next "[". Names are trimmed and compared in lower case, so [PICS]
				// counts too, and other sections such as [extern] are ignored.
				Regex srqRegEx = new Regex(@"^\[(?<command>[^\]]*)\](?<content>[^\[]*)",RegexOptions.IgnoreCase|RegexOptions.Multiline|RegexOptions.ExplicitCapture);
				
				for (Match srqMatch = srqRegEx.Match(sb.ToString());srqMatch.Success; srqMatch = srqMatch.NextMatch())
				{
					string sComand = srqMatch.Groups["command"].Value.Trim().ToLower();
					if (sComand.CompareTo("pics") == 0)
					{
						string sContent = srqMatch.Groups["content"].Value.Trim();
						if (sContent.StartsWith("\r\n")) sContent = sContent.Substring(2,sContent.Length - 2);
						if (sContent.StartsWith("\n")) sContent = sContent.Substring(1,sContent.Length - 1);
						// The content is reread line by line through a StreamReader, which accepts
						// both CRLF and LF line ends.
						MemoryStream ms = new MemoryStream(Encoding.Default.GetBytes(sContent));
						StreamReader sr = new StreamReader(ms);
						while (sr.Peek() > -1)
						{
							string sLine = sr.ReadLine();
							if (sLine.Length > 0)
								al.Add(sLine);
						}
					}
				}

			}
			#endregion
			
			return al;
		}

        /// <summary>
        /// Same file lookup and record parsing as loadBusProArtikelFile, for customer records
        /// between ~CUSTREC~ and ~ENDREC~, remembering the chosen name in m_sDebitorFile.
        /// </summary>
        private void loadBusProDebitorFile(ref DS_BusProData2 dsBusProData)
        {
            string sFile = m_sDebitorFile;
			
            if (!File.Exists(txtBusProMandant.Text + @"\" + m_sDebitorFile))
            {
                OpenFileDialog BrowseExportFile = new OpenFileDialog();
                BrowseExportFile.Title= "Debitor Export-Datei öffnen";
                BrowseExportFile.Filter = "Text Dateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*";
                BrowseExportFile.FilterIndex = 0;
                BrowseExportFile.InitialDirectory = txtBusProMandant.Text;
                if (BrowseExportFile.ShowDialog(this) == DialogResult.OK)
                {
                    sFile = BrowseExportFile.FileName;

                    FileInfo fi = new FileInfo(BrowseExportFile.FileName);
                    m_sDebitorFile = fi.Name;
                }
                else
                    sFile = "";
            }
            else
                sFile = txtBusProMandant.Text + @"\" + sFile;
            if (sFile.Length > 0)
            {
                StreamReader sr = new StreamReader(sFile, Encoding.Default);
                string sMyFileContents = sr.ReadToEnd();
                sr.Close();
                Regex srqRegExRecord = new Regex(@"\x7ECUSTREC\x7E(?<1>([^\x7E]|\x7E[^E]|\x7EE[^N]|\x7EEN[^D]|\x7EEND[^R]|\x7EENDR[^E]|\x7EENDRE[^C]|\x7EENDREC[^\x7E])*)\x7EENDREC\x7E", RegexOptions.IgnoreCase|RegexOptions.ExplicitCapture);
                Regex srqRegExFieldSplit = new Regex(@"(?:\x7E\x7E)", RegexOptions.IgnoreCase|RegexOptions.ExplicitCapture);

                // Matches the Regular Expression
                for (Match srqMatch = srqRegExRecord.Match(sMyFileContents);srqMatch.Success; srqMatch = srqMatch.NextMatch())
                {
                    Application.DoEvents();

                    // Split on ~~ (that is only a single ~)
                    string[] substrings = srqRegExFieldSplit.Split(srqMatch.Groups[1].Value);

                    // Records with fewer than 18 fields are skipped. Field 14 is the Notiz value:
                    // as in the OLE DB path, exactly one colon yields username and password. Here
                    // the parts are not trimmed, and each is cut to its first 255 characters.
                    if (substrings.Length >= 18)
                    {
                        DS_BusProData2.debitorRow nDebitorRow = dsBusProData.debitor.NewdebitorRow();
                        nDebitorRow.datensatznummer = convertToInt(substrings[0]);
                        nDebitorRow.erstellungsdatum = convertToDateTime(substrings[1]);
                        nDebitorRow.mutationsdatum = convertToDateTime(substrings[2]);
                        nDebitorRow.kundennummer = substrings[3];
                        nDebitorRow.anrede = substrings[4];
                        nDebitorRow.name = substrings[5];
                        nDebitorRow.zustaendig = substrings[6];
                        nDebitorRow.strasse = substrings[7];
                        nDebitorRow.postfach = substrings[8];
                        nDebitorRow.plz_ort = substrings[9];
                        nDebitorRow.telefon = substrings[10];
                        nDebitorRow.telefax = substrings[11];
                        nDebitorRow.email = substrings[12];
                        nDebitorRow.url = substrings[13];
                        string sNotiz = substrings[14];

                        string[] sDebitorUser = sNotiz.Split(":".ToCharArray());
                        if (sDebitorUser.Length == 2)
                        {
                            nDebitorRow.benutzername = sDebitorUser[0];
                            if (nDebitorRow.benutzername.Length > 255)
                                nDebitorRow.benutzername = nDebitorRow.benutzername.Substring(0,255);
                            nDebitorRow.passwort = sDebitorUser[1];
                            if (nDebitorRow.passwort.Length > 255)
                                nDebitorRow.passwort = nDebitorRow.passwort.Substring(0,255);
                        }
                        else
                        {
                            nDebitorRow.benutzername = "";
                            nDebitorRow.passwort = "";
                        }
                        nDebitorRow.gruppe = substrings[15];
                        nDebitorRow.sprache = substrings[16];
                        nDebitorRow.versandart = substrings[17];

                        #region Zusatzfelder lesen und abspeichern
                        // Fields from index 18 on are stored as the same CustFields XML as for
                        // articles, numbered from f1.
                        if (substrings.Length > 18)
                        {
                            DataTable dtTemp = new DataTable("tabFields");
                            for (int i = 18; i < substrings.Length; i++)
                                dtTemp.Columns.Add("f" + (i-17).ToString(),typeof(string));
                            DataRow drTemp = dtTemp.NewRow();
                            for (int i = 18; i < substrings.Length; i++)
                                drTemp[i-18] = substrings[i];
                            dtTemp.Rows.Add(drTemp);

                            DataSet dsXml = new DataSet("CustFields");
                            dsXml.Tables.Add(dtTemp);
                            StringBuilder sb = new StringBuilder();
                            StringWriter sw = new StringWriter(sb);
                            XmlTextWriter xmlWriter = new XmlTextWriter(sw);
                            dsXml.WriteXml(xmlWriter);
                            xmlWriter.Close();
                            sw.Close();

                            nDebitorRow.weitere_felder = sb.ToString();
                        }
                        #endregion
                        nDebitorRow.sync_state = 0;

                        dsBusProData.debitor.AdddebitorRow(nDebitorRow);
                    }
                }
            }
        }

        /// <summary>
        /// Same reconciliation as synchronizeArtikelData for customers, without any file handling.
        /// The id returned by AddDebitor is not used, and a checksum match means no call at all.
        /// </summary>
        private void synchronizeDebitorData(DS_BusProData2.debitorDataTable dtDebitor)
        {
            this.m_sbPanelInfo.Text = "Empfangen von Spezialpreis-Informationen...";
            DataSet dsSyncInfo = m_Sync.GetDebitorSyncInfo(m_gSessionId);
            DataTable dtSyncInfo = dsSyncInfo.Tables["syncinfo"];
			
            foreach (DS_BusProData2.debitorRow drDebi in dtDebitor.Rows)
            {
                Application.DoEvents();
                
                DataRow[] drSyncInfos = dtSyncInfo.Select("datensatznummer=" + drDebi.datensatznummer.ToString());
                if (drSyncInfos.Length == 0)
				{
					this.m_sbPanelInfo.Text = "Upload von Kunde " + drDebi.kundennummer + "...";
					m_Sync.AddDebitor(m_gSessionId,this.getSsDebitorData(drDebi));
					drDebi.sync_state = 1;
				}
				else if (drSyncInfos.Length == 1)
				{
					ssDebitorData2 ssDebi = this.getSsDebitorData(drDebi);
					this.m_sbPanelInfo.Text = "Aktualisierung von Debitor " + ssDebi.Kundennummer + "...";
					if (((string)drSyncInfos[0]["checksumme"]).CompareTo(ssDebi.Checksumme) != 0)
					{
						m_Sync.UpdateDebitor(m_gSessionId,ssDebi);
					}
				}
				else
					this.showErrorMessage("Der Kunde " + drDebi.kundennummer + " existiert mehrfach auf dem Shop Server!",null);
            }
			
            // Server customers whose record number is not in the local table are collected and
            // deleted in one call.
            ArrayList alDebiIdsToRemove = new ArrayList();
            foreach (DataRow drSync in dtSyncInfo.Rows)
            {
                DS_BusProData2.debitorRow drDebi = dtDebitor.FindBydatensatznummer((int)drSync["datensatznummer"]);
                if (drDebi == null)
                    alDebiIdsToRemove.Add(drSync["id"]);
            }

            if (alDebiIdsToRemove.Count > 0)
            {
                this.m_sbPanelInfo.Text = "Löschen von Kunden...";
                int[] arrDebiIdsToRemove = (int[])alDebiIdsToRemove.ToArray(typeof(int));
                m_Sync.RemoveDebitor(m_gSessionId,arrDebiIdsToRemove);
            }
        }
		
        /// <summary>
        /// Copies the row, including the credentials taken from Notiz, into the transfer object and
        /// computes the checksum compared in synchronizeDebitorData.
        /// </summary>
        private ssDebitorData2 getSsDebitorData(DS_BusProData2.debitorRow drDebi)
        {
            ssDebitorData2 ssDebi = new ssDebitorData2();
            ssDebi.Datensatznummer = drDebi.datensatznummer;
            ssDebi.Erstellungsdatum = drDebi.erstellungsdatum;
            ssDebi.Mutationsdatum = drDebi.mutationsdatum;
            ssDebi.Kundennummer = drDebi.kundennummer;
            ssDebi.Anrede = drDebi.anrede;
            ssDebi.Name = drDebi.name;
            ssDebi.Zustaendig = drDebi.zustaendig;
            ssDebi.Strasse = drDebi.strasse;
            ssDebi.Postfach = drDebi.postfach;
            ssDebi.PlzOrt = drDebi.plz_ort;
            ssDebi.Telefon = drDebi.telefon;
            ssDebi.Telefax = drDebi.telefax;
            ssDebi.Email = drDebi.email;
            ssDebi.Url = drDebi.url;
            ssDebi.Gruppe = drDebi.gruppe;
            ssDebi.Sprache = drDebi.sprache;
            ssDebi.Versandart = drDebi.versandart;
            ssDebi.Benutzername = drDebi.benutzername;
            ssDebi.Passwort = drDebi.passwort;
            if (drDebi.Isweitere_felderNull() == false)
                ssDebi.WeitereFelder = drDebi.weitere_felder;
            else
                ssDebi.WeitereFelder = "";
		
            ssDebi.CalculateChecksum();

            return ssDebi; 
		}
	
		/// <summary>
		/// Requires exactly 36 fields: nine header fields, then nine triples of quantity, price and
		/// percent flag, since 9 + 9 × 3 = 36. A record with any other count is skipped. Unlike the
		/// OLE DB path, the customer and article record numbers are read from the file, not looked
		/// up.
		/// </summary>
		private void loadBusProSpezialpreisFile(ref DS_BusProData2 dsBusProData)
		{
            string sFile = m_sSpezpreisFile;

            if (!File.Exists(txtBusProMandant.Text + @"\" + sFile))
            {
                OpenFileDialog BrowseExportFile = new OpenFileDialog();
                BrowseExportFile.Title= "Spezialpreise Export-Datei öffnen";
                BrowseExportFile.Filter = "Text Dateien (*.txt)|*.txt|Alle Dateien (*.*)|*.*";
                BrowseExportFile.FilterIndex = 0;
                BrowseExportFile.InitialDirectory = txtBusProMandant.Text;
                if (BrowseExportFile.ShowDialog(this) == DialogResult.OK)
                {
                    sFile = BrowseExportFile.FileName;

                    FileInfo fi = new FileInfo(BrowseExportFile.FileName);
                    m_sSpezpreisFile = fi.Name;
                }
                else
                    sFile = "";
            }
            else
                sFile = txtBusProMandant.Text + @"\" + sFile;
            if (sFile.Length > 0)
            {
                StreamReader sr = new StreamReader(sFile, Encoding.Default);
                string sMyFileContents = sr.ReadToEnd();
                sr.Close();
                // Same record technique as for articles, with ~CPRCREC~ as the start marker.
                Regex srqRegExRecord = new Regex(@"\x7ECPRCREC\x7E(?<1>([^\x7E]|\x7E[^E]|\x7EE[^N]|\x7EEN[^D]|\x7EEND[^R]|\x7EENDR[^E]|\x7EENDRE[^C]|\x7EENDREC[^\x7E])*)\x7EENDREC\x7E", RegexOptions.IgnoreCase|RegexOptions.ExplicitCapture);
                Regex srqRegExFieldSplit = new Regex(@"(?:\x7E\x7E)", RegexOptions.IgnoreCase|RegexOptions.ExplicitCapture);

                // Matches the Regular Expression
                for (Match srqMatch = srqRegExRecord.Match(sMyFileContents);srqMatch.Success; srqMatch = srqMatch.NextMatch())
                {
                    Application.DoEvents();

                    // Split on ~~ (that is only a single ~)
                    string[] substrings = srqRegExFieldSplit.Split(srqMatch.Groups[1].Value);
                    if (substrings.Length == 36)
                    {
                        DS_BusProData2.spezialpreisRow nSpezialpreisRow = dsBusProData.spezialpreis.NewspezialpreisRow();
                        nSpezialpreisRow.datensatznummer = convertToInt(substrings[0]);
                        nSpezialpreisRow.datensatznummer_kunde = convertToInt(substrings[1]);
                        nSpezialpreisRow.kundennummer = substrings[2];
                        nSpezialpreisRow.datensatznummer_artikel = convertToInt(substrings[3]);
                        nSpezialpreisRow.artikelnummer = substrings[4];
                        nSpezialpreisRow.kundengruppe = substrings[5];
                        nSpezialpreisRow.artikelgruppe = substrings[6];
                        nSpezialpreisRow.waehrung = substrings[7];
                        nSpezialpreisRow.steuercode = substrings[8];
                        nSpezialpreisRow.menge1 = convertToInt(substrings[9]);
                        nSpezialpreisRow.preis1 = convertToDecimal(substrings[10]);
                        nSpezialpreisRow.prozent1 = convertProzentField(substrings[11]);
                        nSpezialpreisRow.menge2 = convertToInt(substrings[12]);
                        nSpezialpreisRow.preis2 = convertToDecimal(substrings[13]);
                        nSpezialpreisRow.prozent2 = convertProzentField(substrings[14]);
                        nSpezialpreisRow.menge3 = convertToInt(substrings[15]);
                        nSpezialpreisRow.preis3 = convertToDecimal(substrings[16]);
                        nSpezialpreisRow.prozent3 = convertProzentField(substrings[17]);
                        nSpezialpreisRow.menge4 = convertToInt(substrings[18]);
                        nSpezialpreisRow.preis4 = convertToDecimal(substrings[19]);
                        nSpezialpreisRow.prozent4 = convertProzentField(substrings[20]);
                        nSpezialpreisRow.menge5 = convertToInt(substrings[21]);
                        nSpezialpreisRow.preis5 = convertToDecimal(substrings[22]);
                        nSpezialpreisRow.prozent5 = convertProzentField(substrings[23]);
                        nSpezialpreisRow.menge6 = convertToInt(substrings[24]);
                        nSpezialpreisRow.preis6 = convertToDecimal(substrings[25]);
                        nSpezialpreisRow.prozent6 = convertProzentField(substrings[26]);
                        nSpezialpreisRow.menge7 = convertToInt(substrings[27]);
                        nSpezialpreisRow.preis7 = convertToDecimal(substrings[28]);
                        nSpezialpreisRow.prozent7 = convertProzentField(substrings[29]);
                        nSpezialpreisRow.menge8 = convertToInt(substrings[30]);
                        nSpezialpreisRow.preis8 = convertToDecimal(substrings[31]);
                        nSpezialpreisRow.prozent8 = convertProzentField(substrings[32]);
                        nSpezialpreisRow.menge9 = convertToInt(substrings[33]);
                        nSpezialpreisRow.preis9 = convertToDecimal(substrings[34]);
                        nSpezialpreisRow.prozent9 = convertProzentField(substrings[35]);
                        nSpezialpreisRow.sync_state = 0;

                        dsBusProData.spezialpreis.AddspezialpreisRow(nSpezialpreisRow);

                    }
                }
            }
		}

        /// <summary>
        /// Same add, update and delete reconciliation as for customers, keyed by the special
        /// price's own record number.
        /// </summary>
        private void synchronizeSpezialpreisData(DS_BusProData2.spezialpreisDataTable dtSpezialpreis)
        {
			this.m_sbPanelInfo.Text = "Empfangen von Spezialpreis-Informationen...";
            DataSet dsSyncInfo = m_Sync.GetSpezialpreisSyncInfo(m_gSessionId);
            DataTable dtSyncInfo = dsSyncInfo.Tables["syncinfo"];
			
            foreach (DS_BusProData2.spezialpreisRow drSpez in dtSpezialpreis.Rows)
            {
                Application.DoEvents();
                
                DataRow[] drSyncInfos = dtSyncInfo.Select("datensatznummer=" + drSpez.datensatznummer.ToString());
                if (drSyncInfos.Length == 0)
				{
					this.m_sbPanelInfo.Text = "Upload von Spezialpreis " + drSpez.datensatznummer + "...";
					m_Sync.AddSpezialpreis(m_gSessionId,this.getSsSpezialpreisData(drSpez));
					drSpez.sync_state = 1;
				}
				else if (drSyncInfos.Length == 1)
				{
					ssSpezialpreisData ssSpez = this.getSsSpezialpreisData(drSpez);
					this.m_sbPanelInfo.Text = "Aktualisierung von Spezialpreis " + ssSpez.Datensatznummer + "...";
					if (((string)drSyncInfos[0]["checksumme"]).CompareTo(ssSpez.Checksumme) != 0)
					{
						m_Sync.UpdateSpezialpreis(m_gSessionId,ssSpez);
					}
				}
				else
					this.showErrorMessage("Der Spezialpreis " + drSpez.datensatznummer + " existiert mehrfach auf dem Shop Server!",null);
            }

            ArrayList alSpezialIdsToRemove = new ArrayList();
            foreach (DataRow drSync in dtSyncInfo.Rows)
            {
                DS_BusProData2.spezialpreisRow drSpez = dtSpezialpreis.FindBydatensatznummer((int)drSync["datensatznummer"]);
                if (drSpez == null)
                    alSpezialIdsToRemove.Add(drSync["id"]);
            }

            if (alSpezialIdsToRemove.Count > 0)
            {
                this.m_sbPanelInfo.Text = "Löschen von Spezialpreisen...";
                int[] arrSpezIdsToRemove = (int[])alSpezialIdsToRemove.ToArray(typeof(int));
                m_Sync.RemoveSpezialpreis(m_gSessionId,arrSpezIdsToRemove);
            }
        }
		
		/// <summary>
		/// The nine triples are read through the row's string indexer: for i=2 it reads menge2,
		/// preis2 and prozent2. The casts require those columns to hold non-null int, decimal and
		/// bool values.
		/// </summary>
		private ssSpezialpreisData getSsSpezialpreisData(DS_BusProData2.spezialpreisRow drSpez)
		{
			ssSpezialpreisData ssSpez = new ssSpezialpreisData();
			ssSpez.Datensatznummer = drSpez.datensatznummer;
			ssSpez.DatensatznummerKunde = drSpez.datensatznummer_kunde;
			ssSpez.Kundennummer = drSpez.kundennummer;
			ssSpez.DatensatznummerArtikel = drSpez.datensatznummer_artikel;
			ssSpez.Artikelnummer = drSpez.artikelnummer;
			ssSpez.Kundengruppe = drSpez.kundengruppe;
			ssSpez.Artikelgruppe = drSpez.artikelgruppe;
			ssSpez.Waehrung = drSpez.waehrung;
			ssSpez.Steuercode = drSpez.steuercode;
			for (int i = 1; i <= 9; i++)
			{
				ssSpez.SetMenge(i, (int)drSpez["menge" + i.ToString()]);
				ssSpez.SetPreis(i,(decimal)drSpez["preis" + i.ToString()]);
				ssSpez.SetProzent(i,(bool)drSpez["prozent" + i.ToString()]);
			}
			ssSpez.CalculateChecksum();
			return ssSpez;
		}
		#endregion

		#region Auftrags-Synchronisation
		/// <summary>
		/// Fetches orders not yet exported and writes one macro file -A-&lt;id&gt;.mac per order
		/// into the Mandant folder. It then rewrites the master macro -AIMP.mac, which runs each
		/// order macro and then deletes it. Entries from the previous master macro whose order
		/// macro still exists are carried over, so orders not yet run are kept. The master macro is
		/// rewritten even when no orders arrive.
		/// </summary>
		private void downloadAuftraege()
		{
			this.m_sbPanelInfo.Text = "Herunterladen der Bestellungen...";
			DS_BusProAuftrag2 dsAuftraege = m_Sync.GetNeueAuftraege(m_gSessionId);
			
			StringBuilder sbMakro = new StringBuilder();
			StringBuilder sbMakroGesamt = new StringBuilder();
			loadMainMakro(ref sbMakroGesamt);
			if (dsAuftraege.auftrag.Rows.Count > 0)
			{
				this.m_sbPanelInfo.Text = "Verarbeiten der Bestellungen...";
				ArrayList alOrders = new ArrayList();
                                    
				string sMacroFilename = txtBusProMandant.Text + @"\" + const_MakroTemplateFilename;
                // The template is copied in only when missing. If no version radio button is
                // checked, nothing is copied and opening the template below fails.
                if (!File.Exists(sMacroFilename))
                    if (radioBusPro7.Checked == true)
                        File.Copy(Application.StartupPath + @"\makro\version_7\" + const_MakroTemplateFilename, txtBusProMandant.Text + @"\" + const_MakroTemplateFilename);
                    else if (radioBusPro8.Checked == true)
                        File.Copy(Application.StartupPath + @"\makro\version_8\" + const_MakroTemplateFilename, txtBusProMandant.Text + @"\" + const_MakroTemplateFilename);

				StreamReader sr = new StreamReader(sMacroFilename);
				string sMakroTemplate = sr.ReadToEnd();
				sr.Close();

				foreach (DS_BusProAuftrag2.auftragRow drAu in dsAuftraege.auftrag.Rows)
				{
					Application.DoEvents();
					sbMakro = new StringBuilder();
					DS_BusProAuftrag2.positionRow[] drArtikelpositionen = drAu.GetpositionRows();
					// Orders without positions get no master entry and are not flagged as
					// exported, but saveMakroToDisk still writes a macro file for them containing
					// only the mode prefix.
					if (drArtikelpositionen.Length > 0)
					{
						createMakro(drAu,drArtikelpositionen,ref sbMakro,sMakroTemplate);
						// Each master entry has the shape that loadMainMakro's regex parses back
						// (order id, then the path after DEL), so both must change together.
						sbMakroGesamt.Append("<F9>-A-" + drAu.auftrag_id.ToString() + "<CR><CF10>DEL " + txtBusProMandant.Text + @"\-A-" + drAu.auftrag_id.ToString() + ".mac<TAB>J<TAB>J<F2>\r\n");
						alOrders.Add(drAu.auftrag_id);
					}
					saveMakroToDisk(sbMakro.ToString(),drAu);
				}
				int[] iOrderIds = (int[])alOrders.ToArray(typeof(int));
				// Only orders that got a master entry are flagged as exported.
				m_Sync.UpdateAuftragExportFlag(m_gSessionId,iOrderIds);
			}
			// Written after all order macros, so the master never refers to a macro file that was
			// not yet created in this run.
			saveMakroToDisk(sbMakroGesamt.ToString());
			#endregion
		}

		#region Main-Bestell-Makro zum löschen aller Bestell-Makros laden
		/// <summary>
		/// Reads the existing master macro, skipping the 128-byte header that saveMakroToDisk
		/// writes, and re-appends each entry whose macro file still exists. Entries whose files are
		/// already gone drop out. The file is expected to be at least 128 bytes long.
		/// </summary>
		private void loadMainMakro(ref StringBuilder sbMainMakro)
		{
			if (File.Exists(txtBusProMandant.Text + @"\-AIMP.mac"))
			{
				FileStream fs = new FileStream(txtBusProMandant.Text + @"\-AIMP.mac", FileMode.Open,FileAccess.Read);
				byte[] arrMakroData = new byte[Convert.ToInt32(fs.Length)];
				fs.Read(arrMakroData,0,arrMakroData.Length);
				fs.Close();

				string sMakroContent = Encoding.Default.GetString(arrMakroData,128,arrMakroData.Length - 128);
				// The path group takes everything after DEL and its spaces up to the next "<", so
				// paths with spaces are kept whole.
				Regex srqRegExOrderMakro = new Regex(@"<F9>-A-(?<auftragid>[^<]*)<CR><CF10>DEL\s+(?<pfad>[^<]*)<TAB>J<TAB>J<F2>", RegexOptions.IgnoreCase|RegexOptions.Multiline|RegexOptions.ExplicitCapture);
				for (Match srqMatch = srqRegExOrderMakro.Match(sMakroContent);srqMatch.Success; srqMatch = srqMatch.NextMatch())
				{
					string sAuftragId = srqMatch.Groups["auftragid"].Value;
					string sMacroPath = srqMatch.Groups["pfad"].Value;
					
					if (File.Exists(sMacroPath))
						sbMainMakro.Append("<F9>-A-" + sAuftragId + "<CR><CF10>DEL " + sMacroPath + "<TAB>J<TAB>J<F2>\r\n");
				}
			}
		}
		#endregion

		#region Bestell-Makro in Datei abspeichern
		/// <summary>
		/// Writes a 128-byte header followed by the macro text in the default ANSI code page.
		/// Header byte 0 depends on the version radio button, byte 1 is 0xff and bytes 2-3 are
		/// zero. A description starts at byte 4, with the order id and the current time, and the
		/// rest stays zero. FileMode.Create overwrites an earlier file for the same order.
		/// </summary>
		private void saveMakroToDisk(string sMakro,DS_BusProAuftrag2.auftragRow drAuftrag)
		{
			byte[] bMakroHeader = new byte[128];
            if (radioBusPro7.Checked == true)
                bMakroHeader[0] = 0;
            else if (radioBusPro8.Checked == true)
                bMakroHeader[0] = 0x05;
			bMakroHeader[1] = 0xff;
			bMakroHeader[2] = 0;
			bMakroHeader[3] = 0;
			string sMakroDescription = "Online-Bestellung " + drAuftrag.auftrag_id.ToString() + " vom " + DateTime.Now.ToString("dd.MM.yyyy HH:mm");
			// The description must encode to at most 124 bytes to fit after the first four header
			// bytes.
			Encoding.Default.GetBytes(sMakroDescription,0,sMakroDescription.Length,bMakroHeader,4);

			// Every macro body starts with this mode line, both per order and in the master.
			sMakro = "<MODE>I-<MODE>Q+\r\n" + sMakro;
			
			byte[] bMakro = new byte[Encoding.Default.GetByteCount(sMakro)];
			Encoding.Default.GetBytes(sMakro,0,sMakro.Length,bMakro,0);

			FileStream fs = new FileStream(txtBusProMandant.Text + @"\-A-" + drAuftrag.auftrag_id.ToString() + ".mac", FileMode.Create, FileAccess.Write);
			fs.Write(bMakroHeader,0,bMakroHeader.Length);
			fs.Write(bMakro,0,bMakro.Length);
			fs.Close();
		}
	

		/// <summary>
		/// Master macro variant: same header layout with a fixed description, written to -AIMP.mac.
		/// </summary>
		private void saveMakroToDisk(string sMakro)
		{
			byte[] bMakroHeader = new byte[128];
            if (radioBusPro7.Checked == true)
                bMakroHeader[0] = 0;
            else if (radioBusPro8.Checked == true)
                bMakroHeader[0] = 0x05;
			bMakroHeader[1] = 0xff;
			bMakroHeader[2] = 0;
			bMakroHeader[3] = 0;
			string sMakroDescription = "Online-Aufträge importieren";
			Encoding.Default.GetBytes(sMakroDescription,0,sMakroDescription.Length,bMakroHeader,4);

			sMakro = "<MODE>I-<MODE>Q+\r\n" + sMakro;
			
			byte[] bMakro = new byte[Encoding.Default.GetByteCount(sMakro)];
			Encoding.Default.GetBytes(sMakro,0,sMakro.Length,bMakro,0);

			FileStream fs = new FileStream(txtBusProMandant.Text + @"\-AIMP.mac", FileMode.Create, FileAccess.Write);
			fs.Write(bMakroHeader,0,bMakroHeader.Length);
			fs.Write(bMakro,0,bMakro.Length);
			fs.Close();
		}
	
		#endregion

		#region Makro für diesen Auftrag erstellen
		/// <summary>
		/// Splits the template around its {POS}…{/POS} block. The text before it is filled from the
		/// order row, the block body once per position row in array order, and the text after from
		/// the order row again.
		/// </summary>
		private void createMakro(DS_BusProAuftrag2.auftragRow drAuftrag, DS_BusProAuftrag2.positionRow[] arrPositionen, ref StringBuilder sbMakro, string sMakroTemplate)
		{
			#region Abgrenzung von P.O.S-Block in Makro-Vorlage
			// Same not-containing technique as the record regexes: the body ends at the first
			// {/POS}, and only the first block in the template is used.
			Regex srqRegExPosStart = new Regex(@"\x7BPOS\x7D(?<1>([^\x7B]|\x7B[^\x2F]|\x7B\x2F[^P]|\x7B\x2FP[^O]|\x7B\x2FPO[^S]|\x7B\x2FPOS[^\x7D])*)\x7B\x2FPOS\x7D",RegexOptions.IgnoreCase|RegexOptions.ExplicitCapture);
			Match m = srqRegExPosStart.Match(sMakroTemplate);
			#endregion

			if (m != null && m.Groups.Count == 2)
			{
				#region Aufteilung der Makro-Vorlage in Vor-Template, Schleifen-Template und Nach-Template
				string sBeforePos = sMakroTemplate.Substring(0,m.Index);
				string sAfterPos = sMakroTemplate.Substring(m.Index + m.Length,sMakroTemplate.Length - m.Index - m.Length);
				#endregion

				#region Wenn schon ein Debitor angelegt wurde, Debitorenfelder (;n) entfernen
				bool bIsNewCustomer = false;
				// An order without a customer number counts as a new customer; placeholders
				// flagged ;n are filled only then.
				if (drAuftrag.kundennummer.Length == 0) bIsNewCustomer = true;
				#endregion

				#region Header-Daten mit Template zusammenführen
				sbMakro.Append(replaceMakroValues(drAuftrag, sBeforePos, bIsNewCustomer));
				#endregion

				#region Schleife für jede Artikelposition
				foreach(DataRow drSingle in arrPositionen)
					sbMakro.Append(replaceMakroValues(drSingle, m.Groups[1].Value, bIsNewCustomer));
				#endregion

				#region Makro nach Schleifentemplate anhängen (Nachspann)
				sbMakro.Append(replaceMakroValues(drAuftrag, sAfterPos, bIsNewCustomer));
				#endregion
			}
		}

		/// <summary>
		/// Copies the template, replacing each [name,extra;flag] placeholder with a value from the
		/// row; name is a column or custom_&lt;key&gt;. The part after the comma is a prefix for
		/// kundennummer and the replacecr option for custom_ placeholders. Flag n suppresses the
		/// value unless bIsNewCustomer is true, so "[name;n]" emits the name column for a new
		/// customer and nothing for a known one.
		/// </summary>
		private string replaceMakroValues(DataRow dr, string sTemplate, bool bIsNewCustomer)
		{
			#region Mit dem Inhalt der Datentabelle die Makro-Platzhalter ersetzen
			StringBuilder sbMakro = new StringBuilder();
			
			// Match all Placeholders in Macro-Template
			Regex srqRegExPlaceholder = new Regex(@"\x5B(?<1>[^\x5D,;]*),?(?<2>[^\x5D;]*);?(?<3>[^\x5D]*)\x5D",RegexOptions.IgnoreCase|RegexOptions.ExplicitCapture);
			// End of the previous placeholder; the literal text between placeholders is copied
			// from here.
			int lastindex = 0;
			for (Match m = srqRegExPlaceholder.Match(sTemplate);m.Success; m = m.NextMatch())
			{
				bool	bIgnoreOnDebitorFilled = false;

				if (m.Groups.Count > 3
					&& m.Groups[3].Value != null
					&& m.Groups[3].Value.ToLower().CompareTo("n") == 0)
					bIgnoreOnDebitorFilled = true;

				if (m.Index > 0)
				{
					// Add all text until this placeholder
					sbMakro.Append(sTemplate.Substring(lastindex,m.Index - lastindex));
				}

				// An empty customer number becomes the prefix plus "?", so "[kundennummer,K]"
				// gives "K?", or just "?" without a prefix. The ;n flag is not consulted for this
				// name.
				if (m.Groups[1].Value.ToLower().CompareTo("kundennummer") == 0)
				{
					#region Bei Kundennummer spezielle Behandlung, ob die Kundennummer eine ? bekommen soll, falls nicht vorhanden
					if (dr[m.Groups[1].Value].ToString().Length == 0)
					{
						if (m.Groups.Count > 2
							&& m.Groups[2].Value != null
							&& m.Groups[2].Length > 0)
							sbMakro.Append(m.Groups[2].Value + "?");
						else
							sbMakro.Append("?");
					}
					else
						sbMakro.Append(dr[m.Groups[1].Value].ToString());
					#endregion
				}
				else if (m.Groups[1].Value.ToLower().CompareTo("menge") == 0)
				{
					#region Bei Menge Dezimalstellen entfernen, falls ganze Zahlen
					try
					{
						// The format 0.############ drops trailing zeros, so 3.000 becomes "3" and
						// 2.500 becomes "2.5". The current culture supplies the decimal separator,
						// and a value that is not a decimal falls back to its ToString text.
						decimal value = (decimal)dr[m.Groups[1].Value];
						string fvalue = value.ToString("0.############");
						sbMakro.Append(fvalue);
					}
					catch
					{
						sbMakro.Append(dr[m.Groups[1].Value].ToString());
					}
					#endregion
				}
				else if (m.Groups[1].Value.ToLower().CompareTo("versandkosten") == 0)
				{
					#region Bei Versandkosten Dezimalstellen entfernen, falls ganze Zahlen
					try
					{
						decimal value = (decimal)dr[m.Groups[1].Value];
						string fvalue = value.ToString("0.############");
						sbMakro.Append(fvalue);
					}
					catch
					{
						sbMakro.Append(dr[m.Groups[1].Value].ToString());
					}
					#endregion
				}
				else if (m.Groups[1].Value.ToLower().StartsWith("custom_"))
				{
					#region Bei eigener Eigenschaft Eigenschaften-Tabelle ausfüllen
					// Parses the row's custom_properties XML and, only when it yields exactly one
					// table, loads its key/value rows into a hashtable. The text after "custom_"
					// is looked up case-sensitively. Any exception, such as bad XML or a duplicate
					// key, is swallowed and the placeholder stays empty.
					try
					{
						Hashtable htProp = new Hashtable();

						if (dr["custom_properties"] != System.DBNull.Value)
						{
							DataSet dsCustomProperty = new DataSet();
							StringReader sr = new StringReader(dr["custom_properties"].ToString());
							XmlTextReader Textreader = new XmlTextReader(sr);
							Textreader.DtdProcessing = DtdProcessing.Prohibit;
							dsCustomProperty.ReadXml(Textreader);
							Textreader.Close();
							sr.Close();
							// Check if only one Item is defined
							if (dsCustomProperty.Tables.Count == 1)
							{
								foreach(DataRow dr2 in dsCustomProperty.Tables[0].Rows)
									htProp.Add(dr2["key"],dr2["value"]);
							}
							dsCustomProperty.Dispose();
						}
						string sCustomPropKey = m.Groups[1].Value.Substring(7);
						if (htProp.Contains(sCustomPropKey))
						{
							if ((bIgnoreOnDebitorFilled && bIsNewCustomer) || !bIgnoreOnDebitorFilled)
							{
								// With replacecr after the comma, CRLF line breaks in the property
								// value become <CR> tokens in the macro.
								if (m.Groups.Count > 2
									&& m.Groups[2].Value != null
									&& m.Groups[2].Length > 0
									&& m.Groups[2].Value.ToLower() == "replacecr")
									sbMakro.Append(htProp[sCustomPropKey].ToString().Replace("\r\n","<CR>"));
								else
									sbMakro.Append(htProp[sCustomPropKey].ToString());
							}
						}
					}
					catch{}
					#endregion
				}
				else
				{
					// Any other name is read as a column of the row. A name that is not a column
					// throws, and nothing catches it here, so it aborts the order download in the
					// caller's handler.
					if ((bIgnoreOnDebitorFilled && bIsNewCustomer) || !bIgnoreOnDebitorFilled)
						sbMakro.Append(dr[m.Groups[1].Value].ToString());
				}
				lastindex = m.Index + m.Length;
			}
			// Copies the literal text after the last placeholder, or the whole template when it
			// has none.
			if (lastindex < sTemplate.Length)
				sbMakro.Append(sTemplate.Substring(lastindex,sTemplate.Length - lastindex));
			#endregion

			return sbMakro.ToString();
		}
		#endregion
		#endregion

		#region Meldungen
		/// <summary>
		/// With an exception, asks whether to show details and, on Yes, opens frmErrorMessage with
		/// the exception message and stack trace. Without one, it shows a plain OK box.
		/// </summary>
		private void showErrorMessage(string sMessage, Exception ex)
		{
			if (ex != null)
			{
				DialogResult dr = MessageBox.Show(this, sMessage + "\r\n\r\nWeitere Informationen anzeigen?", "BusPro WebShop Synchronisation", MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation);
				if (dr == DialogResult.Yes)
				{
					frmErrorMessage frm = new frmErrorMessage();
					frm.ErrorMessage = ex.Message + Environment.NewLine + ex.StackTrace;
					frm.ShowDialog(this);
				}
			}
			else
				MessageBox.Show(this, sMessage , "BusPro WebShop Synchronisation", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);    
		}

		/// <summary>
		/// Appends only while the debug window exists and is visible; otherwise the message is
		/// dropped.
		/// </summary>
		private void showDebugMessage(string sMessage)
		{
			if (m_frmDebug != null && m_frmDebug.Visible == true)
				m_frmDebug.ErrorMessage += sMessage + Environment.NewLine;
		}
		#endregion

        #region Helper-Methoden
        /// <summary>
        /// Returns 0 for anything int.Parse rejects, such as "" or "1.5". " 42 " parses to 42
        /// because surrounding whitespace is allowed.
        /// </summary>
        private int convertToInt(string sValue)
        {
            int iRetValue = 0;
            try 
            {
                iRetValue = int.Parse(sValue);
            }
            catch {}
            return iRetValue;
        }

        /// <summary>
        /// Parses with the current culture; unparseable text yields the fixed fallback set first,
        /// so a bad date never aborts a record.
        /// </summary>
        private DateTime convertToDateTime(string sValue)
        {
            DateTime dtmRetValue = new DateTime(2000, 1, 1, 0, 0, 0);
            try
            {
                dtmRetValue = DateTime.Parse(sValue);
            }
            catch { }

            return dtmRetValue;
        }

        /// <summary>
        /// A new NumberFormatInfo carries culture-independent separators, so "12.50" parses as
        /// 12.50 on any machine and "1,234.5" as 1234.5. "12,50" becomes 1250, because the comma is
        /// read as a group separator. Failures give 0.
        /// </summary>
        private decimal convertToDecimal(string sValue)
        {
            decimal decRetValue = 0;

            try
            {
                System.Globalization.NumberFormatInfo myFormat = new System.Globalization.NumberFormatInfo();
                myFormat.CurrencyDecimalSeparator = ".";
                decRetValue = decimal.Parse(sValue, myFormat);
            }
            catch { }

            return decRetValue;
        }

        /// <summary>
        /// Only the exact string "%" counts; " %" or "%%" give false.
        /// </summary>
        private bool convertProzentField(string sValue)
        {
            if (sValue.CompareTo("%") == 0)
                return true;
            else
                return false;
        }
        #endregion

		#region Load/Save Settings from last Synchronisation
		/// <summary>
		/// Restores the controls and the remembered export file names from the XML config next to
		/// the executable. A missing or unreadable file lands in the catch, which only checks
		/// version 7 and sets the default file names. If the file parses but has no Configuration
		/// root, nothing is set: the file names stay empty and no version is checked, so the load
		/// methods prompt for every export file.
		/// </summary>
		private void loadSettings()
		{
            XmlDocument xmlConfig = new XmlDocument();
            try
            {
                xmlConfig.Load(Application.StartupPath + @"\" + const_ConfigFile);

                XmlNode nodeConfig = xmlConfig.SelectSingleNode("Configuration");
                if (nodeConfig != null)
                {
                    string sSyncMode = this.getConfigNode(nodeConfig, "SyncMode");
                    // The saved text is matched against the item texts; no match leaves the
                    // current selection.
                    if (sSyncMode.Length > 0)
                    {
                        for (int i=0; i<this.drpSyncMode.Items.Count; i++)
                            if (this.drpSyncMode.Items[i].ToString().CompareTo(sSyncMode)  == 0)
                                drpSyncMode.SelectedIndex = i;
                    }
                    txtBusProMandant.Text = getConfigNode(nodeConfig,"BusProMandant");
                    txtPicturePath.Text = getConfigNode(nodeConfig,"PicturePath");
                    // Without a saved picture path, the pics subfolder of the Mandant folder is
                    // used, as cmdSearchMandant_Click also sets it.
                    if (txtPicturePath.Text.Length == 0)
                        txtPicturePath.Text = txtBusProMandant.Text + @"\pics";
                    txtServer.Text = getConfigNode(nodeConfig,"ShopServer");
                    txtUsername.Text = getConfigNode(nodeConfig,"Username");
                    txtPassword.Text = getConfigNode(nodeConfig,"Password");
                    txtAccessDb.Text = getConfigNode(nodeConfig,"AccessDb");
                    chkArtikel.Checked = getConfigNodeBoolean(nodeConfig,"CheckBoxArtikel");
                    chkKunden.Checked = getConfigNodeBoolean(nodeConfig,"CheckBoxKundenstamm");
                    chkBestellungen.Checked = getConfigNodeBoolean(nodeConfig,"CheckBoxBestellungen");
                    chkSpezialpreise.Checked = getConfigNodeBoolean(nodeConfig,"CheckBoxSpezialpreise");
                    m_sArtikelFile = getConfigNode(nodeConfig,"ArtikelFilename");
                    m_sDebitorFile = getConfigNode(nodeConfig,"DebitorFilename");
                    m_sSpezpreisFile = getConfigNode(nodeConfig,"SpezpreisFilename");

                    // Any value other than "7" or "8", including a missing one, selects version 7.
                    string sBusProVersion = getConfigNode(nodeConfig, "BusProVersion");
                    if (sBusProVersion.CompareTo("7") == 0)
                        radioBusPro7.Checked = true;
                    else if (sBusProVersion.CompareTo("8") == 0)
                        radioBusPro8.Checked = true;
                    else
                        radioBusPro7.Checked = true;

                    // Empty saved names fall back to the standard export names, so the first run
                    // looks for those files in the Mandant folder.
                    if (m_sArtikelFile.Length == 0) m_sArtikelFile = "Artikel.txt";
                    if (m_sDebitorFile.Length == 0) m_sDebitorFile = "Debitor.txt";
                    if (m_sSpezpreisFile.Length == 0) m_sSpezpreisFile = "Spezialpreise.txt";
                }
            }
            catch
            {
                radioBusPro7.Checked = true;
                m_sArtikelFile = "Artikel.txt";
                m_sDebitorFile = "Debitor.txt";
                m_sSpezpreisFile = "Spezialpreise.txt";
            }
		}
		
		/// <summary>
		/// Builds a new document with one Configuration element holding one child per setting and
		/// overwrites the config file. The element names must match those loadSettings reads. Check
		/// boxes are stored through bool.ToString as "True" or "False", which getConfigNodeBoolean
		/// reads back case-insensitively. BusProVersion is left out when neither radio button is
		/// checked.
		/// </summary>
		private void saveSettings()
		{
            XmlDocument xmlConfig = new XmlDocument();
            XmlNode nodeConfig = xmlConfig.CreateNode(XmlNodeType.Element,"Configuration","");
            xmlConfig.AppendChild(nodeConfig);

            this.appendConfigNode(nodeConfig,"SyncMode",this.drpSyncMode.Text);
            this.appendConfigNode(nodeConfig,"BusProMandant",this.txtBusProMandant.Text);
            this.appendConfigNode(nodeConfig,"PicturePath",this.txtPicturePath.Text);
            this.appendConfigNode(nodeConfig,"ShopServer",this.txtServer.Text);
            this.appendConfigNode(nodeConfig,"Username",this.txtUsername.Text);
            this.appendConfigNode(nodeConfig,"Password",this.txtPassword.Text);
            this.appendConfigNode(nodeConfig,"AccessDb",this.txtAccessDb.Text);
            this.appendConfigNode(nodeConfig,"CheckBoxArtikel",this.chkArtikel.Checked.ToString());
            this.appendConfigNode(nodeConfig,"CheckBoxKundenstamm",this.chkKunden.Checked.ToString());
            this.appendConfigNode(nodeConfig,"CheckBoxBestellungen",this.chkBestellungen.Checked.ToString());
            this.appendConfigNode(nodeConfig,"CheckBoxSpezialpreise",this.chkSpezialpreise.Checked.ToString());
            this.appendConfigNode(nodeConfig,"ArtikelFilename",this.m_sArtikelFile);
            this.appendConfigNode(nodeConfig,"DebitorFilename",this.m_sDebitorFile);
            this.appendConfigNode(nodeConfig,"SpezpreisFilename",this.m_sSpezpreisFile);
            if (radioBusPro7.Checked == true)
                this.appendConfigNode(nodeConfig, "BusProVersion", "7");
            else if (radioBusPro8.Checked == true)
                this.appendConfigNode(nodeConfig, "BusProVersion", "8");

            xmlConfig.Save(Application.StartupPath + @"\" + const_ConfigFile);
		}

        /// <summary>
        /// Creates the element through the owner document, as XmlDocument requires, and stores the
        /// value as its text.
        /// </summary>
        private void appendConfigNode(XmlNode nodeConfig, string sNodeName, string sValue)
        {
            XmlNode nodeNew = nodeConfig.OwnerDocument.CreateNode(XmlNodeType.Element,sNodeName,"");
            nodeNew.InnerText = sValue;
            nodeConfig.AppendChild(nodeNew);
        }

        /// <summary>
        /// Returns the text of the first child element with that name, or an empty string when it
        /// is absent, so a missing setting reads as blank rather than null.
        /// </summary>
        private string getConfigNode(XmlNode nodeConfig, string sNodeName)
        {
            XmlNode nodeValue = nodeConfig.SelectSingleNode(sNodeName);
            if (nodeValue != null)
                return nodeValue.InnerText;
            return "";
        }

        /// <summary>
        /// Only the text "true" in any letter case gives true; a missing node or any other text
        /// gives false.
        /// </summary>
        private bool getConfigNodeBoolean(XmlNode nodeConfig, string sNodeName)
        {
            XmlNode nodeValue = nodeConfig.SelectSingleNode(sNodeName);
            if (nodeValue != null && nodeValue.InnerText.ToLower().CompareTo("true") == 0)
                return true;
            return false;
        }
		#endregion

        /// <summary>
        /// In download mode the whole job runs inside Load, before the form is first shown. Closing
        /// the form then ends Application.Run, so the process exits without user input apart from
        /// error dialogs.
        /// </summary>
        private void frmMain_Load(object sender, System.EventArgs e)
        {
            if (this.m_bDownloadMode == true)
            {
                downloadBestellungen();
                this.Close();
            }
        }

        /// <summary>
        /// Must be set before Application.Run, since it is read only in the Load handler.
        /// </summary>
        public bool DownloadMode
        {
            get { return m_bDownloadMode; }
            set { m_bDownloadMode = value; }
        }
	}
}
