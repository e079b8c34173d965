using System;
using System.IO;
using System.Windows.Forms;
using ChannelPanels;
using ClassLibraryShared;
using MiteVex;

namespace SorterExample
{
	/// <summary>
	/// Hosts the offline spike sorter: opens the data file named on the command line, shows its
	/// headers and the analysis and cross-correlogram windows, and offers the library's own calls.
	/// </summary>
	internal class SorterForm : Form
	{
		public readonly ControlSpikeSorter Sorter = new ControlSpikeSorter();
		public readonly RichTextBox Headers = new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true };
		public readonly DockAnalysis Analysis = new DockAnalysis();
		public readonly DockCrossCorr CrossCorr = new DockCrossCorr();
		public DataStructuresBase Data;
		FormPreferences preferences;
		readonly FormSpikeDetectionParameters detection = new FormSpikeDetectionParameters();
		readonly ProgressBar progress = new ProgressBar { Dock = DockStyle.Bottom, Height = 12 };
		// The library's export reads the data blocks of the file again, as only a .plx file holds them.
		readonly ToolStripMenuItem exportLfp = new ToolStripMenuItem("Export LFP to text...") { Enabled = false };

		public SorterForm()
		{
			Text = "Spike sorter";
			Width = 1280;
			Height = 860;
			var undo = new ToolStripMenuItem("Undo", null, (s, e) => { Data.Undo(); Refresh(Data); }) { ShortcutKeys = Keys.Control | Keys.Z, Enabled = false };
			var redo = new ToolStripMenuItem("Redo", null, (s, e) => { Data.Redo(); Refresh(Data); }) { ShortcutKeys = Keys.Control | Keys.Y, Enabled = false };
			var menu = new MenuStrip();
			menu.Items.Add(new ToolStripMenuItem("File", null,
				new ToolStripMenuItem("Save as...", null, (s, e) => SaveAs()),
				exportLfp,
				new ToolStripMenuItem("Preferences...", null, (s, e) => (preferences = preferences ?? new FormPreferences()).Show()),
				new ToolStripMenuItem("Spike detection parameters...", null, (s, e) => detection.Show())));
			menu.Items.Add(new ToolStripMenuItem("Edit", null, undo, redo));
			exportLfp.Click += (s, e) => Data.ExportContinuousDataToTextFileThreaded();

			// What a host hands the library through EventAggregator.
			EventAggregator.UndoMenuItem = undo;
			EventAggregator.RedoMenuItem = redo;
			EventAggregator.progressBar = progress;
			EventAggregator.channelManager = new ChannelManager(null);
			EventAggregator.CheckBoxEvents = new CheckBox[0];
			EventAggregator.SelectedFileRegionTrackBarRange = new TrackbarRange();

			Sorter.Dock = DockStyle.Fill;
			Controls.Add(Sorter);
			// The menu, added last, docks first at the top, the progress bar next at the bottom,
			// and the sorter fills the rest.
			Controls.Add(progress);
			Controls.Add(menu);
			MainMenuStrip = menu;
			Analysis.Text = "Headers";
			// Manual placement lets SetBounds put both windows to the right of the 1280-pixel-wide
			// main window.
			Analysis.StartPosition = CrossCorr.StartPosition = FormStartPosition.Manual;
			Analysis.SetBounds(1290, 40, 620, 420);
			CrossCorr.SetBounds(1290, 480, 620, 420);
			Analysis.Controls.Add(Headers);
			// Brought to the front, the headers box docks last and fills whatever the window's
			// other controls leave.
			Headers.BringToFront();
			CrossCorr.Text = "Cross-correlograms";
		}

		/// <summary>Reads the file with the reader of its extension; the whole file is the selected time range.</summary>
		public bool Open(string fileName)
		{
			// Data keeps the reader even when LoadFile fails.
			Data = CreateReader(fileName, Headers);
			if (Data == null || !Sorter.LoadFile(Data, Headers, fileName, new FileBase.SelectiveLoadParameters()))
				return false;
			EventAggregator.SelectedFileRegionTrackBarRange.SelectedMinIndex = 0;
			EventAggregator.SelectedFileRegionTrackBarRange.SelectedMaxIndex = (long)Data.CurrentReadHeader.LastTimestampTicks;
			Text = "Spike sorter - " + Path.GetFileName(fileName);
			exportLfp.Enabled = Data is DataFilesPlexon;
			return true;
		}

		public static DataStructuresBase CreateReader(string fileName, RichTextBox text)
		{
			// Extensions match in any case; an unknown one shows a message and gives null, so Open
			// returns false.
			switch (Path.GetExtension(fileName).ToLowerInvariant())
			{
				case ".plx": return new DataFilesPlexon(text);
				case ".nex": return new DataFilesNex(text);
				case ".csv": return new DataFilesCSV(text);
				case ".dat": return new DataJAGA_Dat(text);
			}
			MessageBox.Show("Unknown file type " + fileName);
			return null;
		}

		void Refresh(DataStructuresBase data)
		{
			Sorter.RefreshChannelList(data, true);
			EventAggregator.TriggerRefreshVisiblePlots();
		}

		void SaveAs()
		{
			using (var dialog = new SaveFileDialog { Filter = "Plexon file (*.plx)|*.plx|CSV file (*.csv)|*.csv" })
				if (dialog.ShowDialog(this) == DialogResult.OK)
					Data.Resave(dialog.FileName, new FileBase.SelectiveSaveParameters(), PreferenceStore.GetBooleanPreference(PreferenceStore.PreferenceBoolean.ConvertInvalidToUnsorted),
						dialog.FilterIndex == 2 ? DataStructuresBase.FileFormats.CSV : DataStructuresBase.FileFormats.PLX);
		}
	}

	static class Program
	{
		/// <summary>
		/// WinForms needs a single-threaded apartment for its dialogs, such as SaveFileDialog.
		/// </summary>
		[STAThread]
		static int Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.Error.WriteLine("usage: SorterExample.exe FILE.plx|.nex|.csv|.dat");
				// A missing file argument exits with code 1 before any window opens.
				return 1;
			}
			Application.EnableVisualStyles();
			PreferenceStore.Initialize();
			var form = new SorterForm();
			form.Shown += (s, e) =>
			{
				// The reader writes to the headers box while it scans, so its window is shown first.
				form.Analysis.Show(form);
				// Shown with the form as owner, both windows stay above it and minimize with it.
				form.CrossCorr.Show(form);
				form.Open(args[0]);
			};
			Application.Run(form);
			return 0;
		}
	}
}
