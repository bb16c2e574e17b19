using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace JALVIVIK.Windows.Forms
{
	/// <summary>
	/// Component that lets the user choose a folder; shows the folder dialog of Windows Forms.
	/// </summary>
	public class ShellFolderBrowser : Component
	{
		#region Private Felder
		private string m_sTitle = "";
		private string m_sFolderPath = "";
		#endregion

		#region Eigenschaften
		public string Title
		{
			get { return m_sTitle; }
			set { m_sTitle = value; }
		}

		public string FolderPath
		{
			get { return m_sFolderPath; }
			set { m_sFolderPath = value; }
		}
		#endregion

		#region Dialog
		/// <summary>
		/// Returns true when a folder was chosen; FolderPath then holds it.
		/// </summary>
		public bool ShowDialog(IWin32Window owner)
		{
			using (FolderBrowserDialog dlgFolder = new FolderBrowserDialog())
			{
				dlgFolder.Description = m_sTitle;
				dlgFolder.SelectedPath = m_sFolderPath;
				if (dlgFolder.ShowDialog(owner) != DialogResult.OK)
					return false;
				m_sFolderPath = dlgFolder.SelectedPath;
				return true;
			}
		}
		#endregion
	}
}
