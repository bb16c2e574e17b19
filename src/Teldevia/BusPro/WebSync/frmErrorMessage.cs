/*
 * Shows a fixed dialog with read-only, scrollable, unwrapped text set through ErrorMessage. Its
 * one button is both the accept and the cancel button, so when it is shown modally, Enter, Esc and
 * a click all close it with DialogResult.OK.
 */
using System;
using System.Windows.Forms;

namespace Teldevia.BusPro.WebSync
{
	/// <summary>
	/// Shows an error text (message, stack trace, list of failed files) in a read-only box.
	/// </summary>
	public class frmErrorMessage : System.Windows.Forms.Form
	{
		#region Private Felder
		private System.Windows.Forms.TextBox txtErrorMessage;
		private System.Windows.Forms.Button cmdClose;
		#endregion

		#region Constructors
		public frmErrorMessage()
		{
			InitializeComponent();
		}
		#endregion

		#region Component Designer generated code
		private void InitializeComponent()
		{
			this.txtErrorMessage = new System.Windows.Forms.TextBox();
			this.cmdClose = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// txtErrorMessage
			// 
			this.txtErrorMessage.Location = new System.Drawing.Point(8, 8);
			this.txtErrorMessage.Multiline = true;
			this.txtErrorMessage.Name = "txtErrorMessage";
			this.txtErrorMessage.ReadOnly = true;
			this.txtErrorMessage.ScrollBars = System.Windows.Forms.ScrollBars.Both;
			this.txtErrorMessage.Size = new System.Drawing.Size(480, 240);
			this.txtErrorMessage.TabIndex = 0;
			this.txtErrorMessage.WordWrap = false;
			// 
			// cmdClose
			// 
			this.cmdClose.DialogResult = System.Windows.Forms.DialogResult.OK;
			this.cmdClose.Location = new System.Drawing.Point(392, 256);
			this.cmdClose.Name = "cmdClose";
			this.cmdClose.Size = new System.Drawing.Size(96, 23);
			this.cmdClose.TabIndex = 1;
			this.cmdClose.Text = "Schliessen";
			// 
			// frmErrorMessage
			// 
			this.AcceptButton = this.cmdClose;
			this.CancelButton = this.cmdClose;
			this.ClientSize = new System.Drawing.Size(496, 288);
			this.Controls.Add(this.txtErrorMessage);
			this.Controls.Add(this.cmdClose);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "frmErrorMessage";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.Text = "BusPro WebShop Synchronisation - Fehlermeldung";
			this.ResumeLayout(false);
		}
		#endregion

		#region Eigenschaften
		public string ErrorMessage
		{
			get { return txtErrorMessage.Text; }
			set { txtErrorMessage.Text = value; }
		}
		#endregion
	}
}
