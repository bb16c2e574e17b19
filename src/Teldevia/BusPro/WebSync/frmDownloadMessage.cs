/*
 * Shows a fixed, centered dialog holding one German status label. It has no control box and no
 * buttons, so it is closed from code.
 */
using System;
using System.Windows.Forms;

namespace Teldevia.BusPro.WebSync
{
	/// <summary>
	/// Shown while the orders are downloaded in the download mode (WebSync.exe -download).
	/// </summary>
	public class frmDownloadMessage : System.Windows.Forms.Form
	{
		#region Private Felder
		private System.Windows.Forms.Label lblMessage;
		#endregion

		#region Constructors
		public frmDownloadMessage()
		{
			InitializeComponent();
		}
		#endregion

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.lblMessage = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// lblMessage
			// 
			this.lblMessage.Location = new System.Drawing.Point(8, 12);
			this.lblMessage.Name = "lblMessage";
			this.lblMessage.Size = new System.Drawing.Size(304, 40);
			this.lblMessage.TabIndex = 0;
			this.lblMessage.Text = "Die Bestellungen werden vom BusPro WebShop heruntergeladen...";
			this.lblMessage.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// frmDownloadMessage
			// 
			this.ClientSize = new System.Drawing.Size(320, 64);
			this.ControlBox = false;
			this.Controls.Add(this.lblMessage);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.Name = "frmDownloadMessage";
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "BusPro WebShop Synchronisation";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
