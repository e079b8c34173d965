using System;
using System.Windows.Forms;

namespace App
{
	static class Program
	{
		/// <summary>
		/// Start-up: preferences, the licence state, the splash, then the main window, whose
		/// constructor detects the hardware and builds the stations.
		/// </summary>
		[STAThread]
		static void Main()
		{
			Application.EnableVisualStyles();
			Application.SetCompatibleTextRenderingDefault(false);
			Application.ThreadException += Logger.UnhandledExceptionHandler;
			AppDomain.CurrentDomain.UnhandledException += Logger.UnhandledExceptionHandler;

			ProgramPreferences.Initialize();
			Logger.Current2 = LicenseState.FromStoredLicense();

			SplashForm splash = new SplashForm();
			Logger.SplashScreen = Logger.AuxForm = splash;
			splash.Show();
			splash.Refresh();

			MainForm form = new MainForm();
			if (form.restartRequired || splash.ApplicationExiting)
			{
				if (!splash.IsDisposed)
					splash.Close();
				return;
			}
			LicenseStatusForm.ShowWhileUnlicensed(form);
			Application.Run(form);
		}
	}
}
