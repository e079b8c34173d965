using System.Drawing;
using ClassLibraryShared;

namespace ChannelPanels
{
	internal partial class CrossCorrPanel
	{
		/// <summary>
		/// Draws the unit-pair grid of this trode group: the cell in row y, column x (x >= y) holds
		/// the cross-correlogram of units y+1 and x+1; the diagonal holds each unit's
		/// auto-correlogram in its colour.
		/// </summary>
		private void DrawMeGraphics(Graphics gPanel, bool isOffScreenBuffer)
		{
			Rectangle borderRectangle = this.ClientRectangle;
			if (this.Context == null || this.Context.activeData == null || this.Context.activeData.DataArray == null || this.Context.activeData.DataArray.TrodeArray == null
				|| this.TrodeIndex >= this.Context.activeData.DataArray.TrodeArray.Length)
			{
				return;
			}
			borderRectangle.Offset(1, 1);
			borderRectangle.Width -= 2;
			borderRectangle.Height -= 2;
			EphysDataArray.TrodalGroup trodalGroup = this.Context.activeData.DataArray.TrodeArray[this.TrodeIndex];
			// The grid size is the highest sort unit; with none, not even the border is drawn.
			int graphRange = trodalGroup.GetHighestSortUnit();
			if (graphRange == 0)
			{
				return;
			}
			if (isOffScreenBuffer)
			{
				// The group's histograms are read from its first wire and indexed by unit number
				// from 1.
				Histogram[,] crossCorr = trodalGroup.WireList[0].ChannelRasterData.crossCorrHistogram;
				bool fill = PreferenceStore.GetBooleanPreference(PreferenceStore.PreferenceBoolean.FillHistograms);
				for (int y = 1; y <= graphRange; y++)
				{
					// Rows split Height - 1: Height 101 and 4 units give row edges 0, 25, 50, 75
					// and 100, so the last frame stays inside.
					int ymin = (y - 1) * (this.Height - 1) / graphRange;
					int ymax = y * (this.Height - 1) / graphRange;
					// Starting x at y draws each unit pair once, in the upper triangle.
					for (int x = y; x <= graphRange; x++)
					{
						int xmin = (x - 1) * this.Width / graphRange;
						int xmax = x * this.Width / graphRange;
						Histogram histogram = crossCorr[y, x];
						this.DrawHistogramBars(ref gPanel, x == y ? x : 0, ref histogram, y - 1, x - 1, graphRange, fill);
						gPanel.DrawRectangle(ChannelPanel.WhitePen, xmin, ymin, xmax - xmin, ymax - ymin);
						gPanel.DrawString(DataStructuresBase.GetUnitName(y) + "-" + DataStructuresBase.GetUnitName(x), ChannelPanel.LabelFont, ChannelPanel.WhiteBrush, xmin + 2, ymin + 2);
					}
				}
			}
			gPanel.DrawRectangle(this.IsCurrent ? ChannelPanel.WhiteThinPen : Pens.Gray, borderRectangle);
		}
	}
}
