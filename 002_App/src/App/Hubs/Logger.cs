using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace App
{
	/// <summary>
	/// The program's shared log and its program-wide flags: the diagnostic log form, the splash,
	/// the licence state, the shutdown flag and the native-library flag. Several callers read the
	/// same value under different names; each such name is a property over one field.
	/// </summary>
	internal static partial class Logger
	{
		/// <summary>Guards the box scripts and the log between the tick thread and the UI.</summary>
		public static readonly object SyncRoot = new object();
		/// <summary>Guards one pass of the Med-PC text loop.</summary>
		public static readonly object LoopLock = new object();

		static volatile bool shuttingDown;
		/// <summary>Set once the main window starts closing.</summary>
		public static bool ShuttingDown { get { return shuttingDown; } set { shuttingDown = value; } }
		public static bool IsShuttingDown { get { return shuttingDown; } set { shuttingDown = value; } }
		public static bool Shutdown { get { return shuttingDown; } }
		public static bool IsExiting { get { return shuttingDown; } }
		public static bool PermitClose { get { return shuttingDown; } }

		static volatile bool nativeLibraryAvailable;
		/// <summary>The Med-PC bridge (NS_Library) answered at start-up.</summary>
		public static bool NativeLibraryAvailable { get { return nativeLibraryAvailable; } set { nativeLibraryAvailable = value; } }
		public static bool IsNativeAvailable { get { return nativeLibraryAvailable; } }
		public static bool IsConnected { get { return nativeLibraryAvailable; } }
		public static bool NeuroLibLoaded { get { return nativeLibraryAvailable; } }
		/// <summary>Box names in the Med-PC bridge are cleared when a script stops.</summary>
		public static bool ResetBoxNamesOnStop { get { return nativeLibraryAvailable; } }

		static SplashForm splash;
		/// <summary>The start-up splash; AuxForm is closed once the stations are built.</summary>
		public static SplashForm SplashScreen { get { return splash; } set { splash = value; } }
		public static SplashForm AuxForm { get { return splash; } set { splash = value; } }

		static DiagnosticLogForm logForm;
		/// <summary>The diagnostics window (event log and latency graph).</summary>
		public static DiagnosticLogForm LogForm { get { return logForm; } set { logForm = value; } }
		public static DiagnosticLogForm GraphicsManager { get { return logForm; } set { logForm = value; } }
		/// <summary>The diagnostics window's latency-graph controls, under the names the graph uses.</summary>
		public static readonly LogFormParts Instance = new LogFormParts();

		public class LogFormParts
		{
			public DiagnosticControl diagnosticControl { get { return logForm.DiagnosticControl; } }
			public CheckBox freezeCheckBox { get { return logForm.PauseLogCheckBox; } }
		}

		static LicenseState license;
		/// <summary>The licence state read at start-up (Program.Main), before the main window.</summary>
		public static LicenseState Current2 { get { return license; } set { license = value; } }
		public static LicenseState License { get { return license; } set { license = value; } }
		/// <summary>The licence status window, when one is open.</summary>
		public static Form LicenseStatusForm;

		/// <summary>Behavioral stations (the Med-PC side) are shown.</summary>
		public static bool HasBehavioralHardware;
		/// <summary>The diagnostics "pause" check box holds the log.</summary>
		public static bool IsPaused { get { return logForm != null && logForm.PauseLogCheckBox.Checked; } }
		public static bool IsReplaying;
		public static bool QueryRequested;
		public static bool CPPSpikeDetect;

		/// <summary>The message box of the main window (the log page of the overview).</summary>
		public static LogDisplay Display = new LogDisplay();

		static readonly StringBuilder pending = new StringBuilder();
		static readonly Stopwatch stopwatch = Stopwatch.StartNew();
		static string logFilePath;

		public class LogDisplay
		{
			RichTextBox box;

			/// <summary>The box made by CreateLogBox; a box of its own (not shown) until then.</summary>
			public RichTextBox MessagesTextBox
			{
				get { return box ?? (box = new RichTextBox()); }
				set { box = value; }
			}
		}

		/// <summary>Dialogs opened from the display while a session runs.</summary>
		public static class Dialogs
		{
			public static ConditioningForm ConditioningDialog = new ConditioningForm();
		}

		/// <summary>The conditioning dialog; it shows the threshold of the conditioning trial.</summary>
		public class ConditioningForm : Form
		{
			public void UpdateThreshold()
			{
				Invalidate();
			}
		}

		/// <summary>The text shown in the NI-DAQmx instructions window.</summary>
		public static object GetSoftwareRequestForm()
		{
			return new Label
			{
				Dock = DockStyle.Fill,
				Text = "This DAQ board needs the National Instruments NI-DAQmx driver. Install NI-DAQmx, then restart this program.",
			};
		}

		/// <summary>
		/// Opens today's log file in the data folder; text logged before this is kept and written
		/// with the first flush.
		/// </summary>
		public static void Initialize()
		{
			try
			{
				string folder = Path.Combine(ProgramPreferences.EnsureDataFolder(), "Logs");
				Directory.CreateDirectory(folder);
				logFilePath = Path.Combine(folder, "Log_" + DateTime.Now.ToString("yyyy-MM-dd") + ".txt");
			}
			catch (Exception)
			{
				logFilePath = null;
			}
			Flush();
		}

		public static bool IsBehaviorAvailable()
		{
			return true;
		}

		/// <summary>The text box that shows the log on the main window.</summary>
		public static RichTextBox CreateLogBox()
		{
			Display.MessagesTextBox = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, Font = StationDefaults.DisplayFont };
			return Display.MessagesTextBox;
		}

		public static void Log(string message)
		{
			lock (pending)
			{
				pending.Append(message);
			}
			AppendToBox(logForm != null && !logForm.IsDisposed ? logForm.LogTextBox : null, message);
		}

		static void AppendToBox(TextBoxBase box, string message)
		{
			if (box == null || box.IsDisposed || IsPaused)
				return;
			if (!box.IsHandleCreated)
			{
				// Not shown yet: the text is kept in the box until it is.
				lock (box)
					box.AppendText(message.Replace("\n", Environment.NewLine).Replace("\r\r", "\r"));
				return;
			}
			try
			{
				box.BeginInvoke((Action)(() => box.AppendText(message.Replace("\n", Environment.NewLine).Replace("\r\r", "\r"))));
			}
			catch (InvalidOperationException)
			{
			}
		}

		/// <summary>Writes what was logged since the last flush to the log file.</summary>
		public static void Flush(bool force = true)
		{
			string text;
			lock (pending)
			{
				if (pending.Length == 0 || logFilePath == null)
					return;
				text = pending.ToString();
				pending.Clear();
			}
			try
			{
				File.AppendAllText(logFilePath, text);
			}
			catch (IOException)
			{
			}
		}

		public static void LogError(string message) { Log(message.EndsWith("\n") ? message : message + "\r\n"); }
		public static void Warn(string message) { LogError(message); }
		public static void Write(string message) { LogError(message); }
		public static void Report(string message) { LogError(message); }
		public static void DebugOut(string message) { LogError(message); }
		public static void LogEvent(string message) { LogError(message); }
		public static void LogMessage(string message) { LogError(message); }
		public static void WriteMain(string message) { LogError(message); }
		public static void LogFilePrint(string message) { LogError(message); }
		public static void WriteDebugMessageLine(string message) { LogError(message); }
		public static void WriteToErrorFile(string message) { LogError(message); }
		public static void LogInfoWithTimestamp(string message) { LogError(Timestamp() + ": " + message); }

		/// <summary>Logs the message and shows it in the message box of the main window.</summary>
		public static void ShowStatus(string message)
		{
			LogError(message);
			AppendToBox(Display.MessagesTextBox, message + "\r\n");
		}

		public static void ShowWarning(string message) { ShowStatus(message); }

		/// <summary>Logs the error and shows it in a box that does not stop the caller's thread.</summary>
		public static void ShowError(string message)
		{
			LogError(message);
			ModelessMessageBox(message);
		}

		public static void ReportError(string message) { ShowError(message); }
		public static void UnhandledExceptionHandler(string message) { ShowError(message); }

		public static void ModelessMessageBox(string message)
		{
			if (shuttingDown)
				return;
			GalmevanLibrary.Tools.ModelessMessageBox(message, 0, Application.ProductName);
		}

		/// <summary>Application.ThreadException and AppDomain.UnhandledException come here.</summary>
		public static void UnhandledExceptionHandler(object sender, System.Threading.ThreadExceptionEventArgs e)
		{
			Console.Error.WriteLine("Unhandled error: " + e.Exception);
			UnhandledExceptionHandler("Unhandled error: " + e.Exception.Message);
		}

		public static void UnhandledExceptionHandler(object sender, UnhandledExceptionEventArgs e)
		{
			Console.Error.WriteLine("Unhandled error: " + e.ExceptionObject);
			LogError("Unhandled error: " + e.ExceptionObject);
			Flush();
		}

		public static void StaticConsoleMessage(string message) { ShowStatus(message); }

		public static string Timestamp()
		{
			return DateTime.Now.ToString("HH:mm:ss.fff");
		}

		/// <summary>Time since the program started, h:mm:ss.fff.</summary>
		public static string StopwatchTimeString()
		{
			TimeSpan t = stopwatch.Elapsed;
			return ((int)t.TotalHours) + ":" + t.ToString("mm\\:ss\\.fff");
		}

		/// <summary>Shows the log folder.</summary>
		public static void BrowseLogFiles()
		{
			if (logFilePath == null)
				return;
			using (var dialog = new OpenFileDialog { InitialDirectory = Path.GetDirectoryName(logFilePath), Filter = "Log files (*.txt)|*.txt" })
			{
				if (dialog.ShowDialog() == DialogResult.OK)
					Process.Start(dialog.FileName);
			}
		}

		static readonly string[] prefixes = { "p", "n", "µ", "m", "", "k", "M", "G" };

		/// <summary>
		/// Formats a value with an SI prefix: 0.005 with 1 decimal gives "5.0m". With trim set,
		/// trailing zeros of the decimals are dropped.
		/// </summary>
		public static string FormatDouble(double value, int decimals, bool trim)
		{
			if (double.IsNaN(value) || double.IsInfinity(value))
				return value.ToString();
			int power = 4;
			double scaled = value;
			while (Math.Abs(scaled) >= 1000 && power < prefixes.Length - 1) { scaled /= 1000; power++; }
			while (scaled != 0 && Math.Abs(scaled) < 1 && power > 0) { scaled *= 1000; power--; }
			string text = scaled.ToString("F" + Math.Max(0, decimals));
			if (trim && text.Contains("."))
				text = text.TrimEnd('0').TrimEnd('.');
			return text + prefixes[power];
		}

		public static string FormatNum(double value, int decimals, bool trim) { return FormatDouble(value, decimals, trim); }
		public static string FormatNumber(double value, int decimals, bool trim) { return FormatDouble(value, decimals, trim); }
		public static string FormatValue(double value, int decimals, bool trim) { return FormatDouble(value, decimals, trim); }
		public static string FormatGain(double value, int decimals, bool trim) { return FormatDouble(value, decimals, trim); }
		public static string ToString3(double value, int decimals, bool trim) { return FormatDouble(value, decimals, trim); }
		public static string PrettyString(double value, int decimals, bool trim) { return FormatDouble(value, decimals, trim); }
	}
}
