using System.Reflection;
using App;

namespace Tests
{
    /// <summary>The main window as Program.Main starts it after a first run: a splash shown, the stored (unlicensed) licence state.</summary>
    static class MainWindow
    {
        public static MainForm Start()
        {
            ProgramPreferences.FirstRun = false;
            Logger.Current2 = LicenseState.FromStoredLicense();
            var splash = new SplashForm();
            Logger.SplashScreen = Logger.AuxForm = splash;
            splash.Show();
            return new MainForm();
        }

        /// <summary>A private field of the main window.</summary>
        public static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }
    }
}
