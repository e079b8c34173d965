using System;
using MiteVex;

namespace App
{
	/// <summary>
	/// The diagnostic traces the latency graph draws: every diagnostic value (AddBoxSample) goes
	/// into a buffer of all devices and one per device, written round.
	/// </summary>
	internal partial class SpikeRecorder
	{
		const int DiagnosticLength = 2000;

		public double[] sampleBuffer = new double[DiagnosticLength];
		public int sampleWriteIndex;
		/// <summary>Per device (DaqDeviceId.ArrayIndex, 128 per device index), made at its first value.</summary>
		public double[][] boxSampleBuffers = new double[8 * 128][];
		public long[] boxWriteIndex = new long[8 * 128];
		/// <summary>Per trace of the latency graph, a full redraw is due.</summary>
		public bool[] boxIsFiltered = new bool[2];
		public bool dataWritten;

		/// <summary>Write a diagnostic value into the latency graph's traces.</summary>
		void WriteDiagnosticSample(DaqDeviceId device, double value)
		{
			lock (sampleBuffer)
			{
				int index = device.ArrayIndex;
				if (boxSampleBuffers[index] == null)
					boxSampleBuffers[index] = new double[DiagnosticLength];
				sampleBuffer[sampleWriteIndex] = value;
				sampleWriteIndex = (sampleWriteIndex + 1) % DiagnosticLength;
				boxSampleBuffers[index][boxWriteIndex[index]] = value;
				boxWriteIndex[index] = (boxWriteIndex[index] + 1) % DiagnosticLength;
				dataWritten = true;
			}
		}

		// The displays log how long a paint took under these names (diagnostic type 3).
		public void SetPaintTimes(DaqDeviceId device, double milliseconds, bool accumulate) { AddBoxSample(device, milliseconds, accumulate); }
		public void DrawGhostTrace(DaqDeviceId device, double milliseconds, bool accumulate) { AddBoxSample(device, milliseconds, accumulate); }
		public void LogClockDrift(DaqDeviceId device, double milliseconds, bool accumulate) { AddBoxSample(device, milliseconds, accumulate); }
		public void printDspLatency(DaqDeviceId device, double milliseconds, bool accumulate) { AddBoxSample(device, milliseconds, accumulate); }
		public void RecalculateStandardDeviationOnSortList(DaqDeviceId device, double milliseconds, bool accumulate) { AddBoxSample(device, milliseconds, accumulate); }

		/// <summary>An ISI panel of another box was clicked: that box becomes the selected one.</summary>
		public bool setCurrentSiteIfNotOverlapping(int selectedBox, int clickedBox, int subIndex)
		{
			ChannelHub.SelectedBox = clickedBox;
			return true;
		}
	}
}
