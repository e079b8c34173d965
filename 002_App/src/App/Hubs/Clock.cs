using System;
using System.Diagnostics;
using MiteVex;

namespace App
{
	/// <summary>
	/// The program's clock: one Stopwatch since the stations were built, plus a start time per
	/// station (reset when its session starts). Program time is in milliseconds; a station's time
	/// is in its timestamp ticks (SampleRateForBox, the rate written to its data file).
	/// </summary>
	internal static partial class Clock
	{
		/// <summary>Timestamp ticks per second of a station without an acquisition device (Med-PC's 10 kHz clock).</summary>
		public const double BoxTicksPerSecond = 10000d;

		static readonly Stopwatch watch = Stopwatch.StartNew();
		static readonly Stopwatch runTime = Stopwatch.StartNew();
		static long[] stationStart = new long[0];
		static long[] deviceOffset = new long[0];

		/// <summary>Restarts program time (the stations are being rebuilt).</summary>
		public static void Reset()
		{
			lock (watch)
			{
				watch.Restart();
				stationStart = new long[0];
				deviceOffset = new long[0];
			}
		}

		static long Ticks { get { return watch.ElapsedTicks; } }

		static long StartOf(long[] starts, int index)
		{
			return index >= 0 && index < starts.Length ? starts[index] : 0;
		}

		static void SetStart(ref long[] starts, int index)
		{
			if (index < 0)
				return;
			lock (watch)
			{
				if (index >= starts.Length)
					Array.Resize(ref starts, index + 1);
				starts[index] = Ticks;
			}
		}

		/// <summary>Ticks of the program run, read by the licence's run-time limit.</summary>
		public static long RunTimeTicks { get { return runTime.ElapsedTicks; } }
		public static TimeSpan Elapsed { get { return watch.Elapsed; } }

		/// <summary>Milliseconds since the stations were built.</summary>
		public static double GetTime() { return Ticks * 1000d / Stopwatch.Frequency; }
		public static double GetMilliseconds() { return GetTime(); }
		public static double NowMs() { return GetTime(); }
		public static double GetPreciseTime() { return GetTime(); }
		public static double GetStimPastTime() { return GetTime(); }
		public static double GetSampleTimeMilliseconds() { return GetTime(); }
		public static double Read() { return GetTime(); }
		public static double GetTimerValue() { return GetTime(); }
		public static long GetRawTimer(int device) { return Ticks; }
		public static double GetTimerFrequency(int box) { return Stopwatch.Frequency; }

		/// <summary>Starts a station's clock at zero (its session starts).</summary>
		public static void ResetStation(int box) { SetStart(ref stationStart, box); }

		/// <summary>
		/// Timestamp ticks per second of the station: its device's sample rate, at which the spikes and
		/// LFP of its file count (BoxClockMultiplier, as the Med-PC events are scaled), else 10 kHz.
		/// </summary>
		public static double SampleRateForBox(int box)
		{
			ChannelInfo device = ChannelHub.AppSession == null ? null : ChannelHub.AppSession.GetHandler(box);
			return device == null || device.BoxClockMultiplier <= 0 ? BoxTicksPerSecond : device.BoxClockMultiplier;
		}

		/// <summary>Seconds since the station's clock was reset.</summary>
		public static double GetBoxTimeSeconds(int box)
		{
			return (Ticks - StartOf(stationStart, box)) / (double)Stopwatch.Frequency;
		}

		/// <summary>The station's time in its timestamp ticks.</summary>
		public static double GetTime(int box) { return GetBoxTimeSeconds(box) * SampleRateForBox(box); }
		public static double GetBoxTime(int box) { return GetTime(box); }
		public static double GetTicks(int box) { return GetTime(box); }
		public static double GetStationClock(int box) { return SampleRateForBox(box); }
		public static double GetCurrentSample(int box) { return GetTime(box); }
		public static double TimeToSample(int box, double seconds) { return seconds * SampleRateForBox(box); }

		public static string FormatElapsed(int box, bool withMilliseconds)
		{
			TimeSpan t = TimeSpan.FromSeconds(GetBoxTimeSeconds(box));
			string text = ((int)t.TotalHours).ToString("00") + ":" + t.ToString("mm\\:ss");
			return withMilliseconds ? text + t.ToString("\\.fff") : text;
		}

		public static string FormatBoxElapsed(int box, bool withMilliseconds) { return FormatElapsed(box, withMilliseconds); }

		public static string FormatSamplingFrequency(int box)
		{
			return Logger.FormatDouble(SampleRateForBox(box), 1, true) + "Hz";
		}

		// DAQ devices: each has its own zero, set when its acquisition starts.
		public static DaqDeviceId GetDeviceId(int box) { return new DaqDeviceId(box, 0); }

		public static void ResetOffset(DaqDeviceId device) { SetStart(ref deviceOffset, device == null ? 0 : device.ArrayIndex); }

		/// <summary>Seconds since the device started (program time for null).</summary>
		public static double GetTimeSeconds(DaqDeviceId device)
		{
			long start = device == null ? 0 : StartOf(deviceOffset, device.ArrayIndex);
			return (Ticks - start) / (double)Stopwatch.Frequency;
		}

		public static long GetTimestamp(DaqDeviceId device) { return Ticks - (device == null ? 0 : StartOf(deviceOffset, device.ArrayIndex)); }
		public static long Now() { return Ticks; }

		/// <summary>
		/// A device's time (its samples in seconds) as a timestamp of the station's file: the sample
		/// counted from the one at which the station's session started, as its spikes are.
		/// </summary>
		public static double ToGlobalTimestamp(int box, double deviceSeconds)
		{
			long start = ChannelHub.AppSession == null ? 0 : ChannelHub.AppSession.EphysData.StationStart(box);
			return deviceSeconds * SampleRateForBox(box) - start;
		}

		public static double ToTimestamp(int box, double deviceSeconds) { return ToGlobalTimestamp(box, deviceSeconds); }
	}
}
