using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Teldevia.BusPro.WebSync;

namespace WebSync.Tests
{
	/// <summary>
	/// The program's folder for all tests: the shipped macro templates copied there, removed with the config at the end.
	/// </summary>
	[Xunit.CollectionDefinition("Programm")]
	public class ProgramFolder : IDisposable, Xunit.ICollectionFixture<ProgramFolder>
	{
		private readonly string m_sMakro = Path.Combine(MainWindow.ProgramFolder, "makro");

		public ProgramFolder()
		{
			string sShipped = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "makro");
			foreach (string sFile in Directory.GetFiles(sShipped, "*", SearchOption.AllDirectories))
			{
				string sTarget = m_sMakro + sFile.Substring(sShipped.Length);
				Directory.CreateDirectory(Path.GetDirectoryName(sTarget));
				File.Copy(sFile, sTarget, true);
			}
		}

		public void Dispose()
		{
			File.Delete(MainWindow.ConfigFile);
			Directory.Delete(m_sMakro, true);
		}
	}

	/// <summary>
	/// frmMain as the program starts it, beside a WebSync.config; its private members reached by reflection.
	/// Modal windows are answered from a timer while an action runs.
	/// </summary>
	internal class MainWindow : IDisposable
	{
		private const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;

		public readonly frmMain Form;
		public readonly List<string> Messages = new List<string>();
		public readonly List<string> Seen = new List<string>();

		// Under the test host, the program's folder is the host's: the macro templates and the config go there
		public static readonly string ProgramFolder = Application.StartupPath;
		public static readonly string ConfigFile = Path.Combine(ProgramFolder, "WebSync.config");

		/// <param name="arrSettings">name, value, ... as WebSync.config holds them</param>
		public MainWindow(params string[] arrSettings)
		{
			string sXml = "<Configuration>";
			for (int i = 0; i < arrSettings.Length; i += 2)
				sXml += "<" + arrSettings[i] + ">" + System.Security.SecurityElement.Escape(arrSettings[i + 1]) + "</" + arrSettings[i] + ">";
			File.WriteAllText(ConfigFile, sXml + "</Configuration>");
			Form = new frmMain();
		}

		public T Get<T>(string sField)
		{
			return (T)typeof(frmMain).GetField(sField, Private).GetValue(Form);
		}

		public object Call(string sMethod, params object[] arrArgs)
		{
			try { return typeof(frmMain).GetMethod(sMethod, Private).Invoke(Form, arrArgs); }
			catch (TargetInvocationException ex) { throw ex.InnerException; }
		}

		/// <summary>Clicks the button while answer closes each modal window that opens; its text lands in Messages.</summary>
		public void Click(string sButton, Func<Form, DialogResult> answer = null)
		{
			Form.Show();
			Run(() => Call(sButton + "_Click", Form, EventArgs.Empty), answer);
		}

		public void Run(Action action, Func<Form, DialogResult> answer = null)
		{
			Timer timer = new Timer { Interval = 1 };
			HashSet<Form> answered = new HashSet<Form>();
			timer.Tick += (s, e) =>
			{
				foreach (Form window in Application.OpenForms.Cast<Form>().Where(f => f.Visible && f != Form && !answered.Contains(f)).ToList())
				{
					answered.Add(window);
					Seen.Add(window.GetType().Name);
					if (!window.Modal) continue;
					Messages.Add(TextOf(window));
					window.DialogResult = answer != null ? answer(window) : DialogResult.OK;
				}
			};
			timer.Start();
			try { action(); }
			finally { timer.Dispose(); }
		}

		// The error window's text, the text of Mono's message box (its field msgbox_text), else the title
		public static string TextOf(Form dialog)
		{
			if (dialog is frmErrorMessage)
				return ((frmErrorMessage)dialog).ErrorMessage;
			FieldInfo fiText = dialog.GetType().GetField("msgbox_text", Private);
			return fiText != null ? (string)fiText.GetValue(dialog) : dialog.Text;
		}

		// Types the path into the file dialog's name box and presses "Open", as a user does
		public static DialogResult Choose(Form dialog, string sPath)
		{
			ControlsOf<ComboBox>(dialog).Single(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = sPath;
			ControlsOf<Button>(dialog).Single(b => b.Text == "Open").PerformClick();
			return DialogResult.OK;
		}

		public static IEnumerable<T> ControlsOf<T>(Control parent) where T : Control
		{
			foreach (Control control in parent.Controls)
			{
				if (control is T) yield return (T)control;
				foreach (T child in ControlsOf<T>(control)) yield return child;
			}
		}

		public void Dispose()
		{
			Form.Dispose();
		}
	}
}
