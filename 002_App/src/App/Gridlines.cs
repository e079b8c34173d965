using System;
using System.Drawing;

namespace App
{
	/// <summary>The grid of the spike panels: round spacings (1, 2 or 5 times a power of ten) and the lines.</summary>
	internal static class Gridlines
	{
		public static readonly Pen GridPen = new Pen(Color.FromArgb(40, 40, 40));

		/// <summary>The smallest round spacing that gives at most <paramref name="maxLines"/> lines over <paramref name="range"/>.</summary>
		public static double GetGridSpacing(decimal range, int maxLines)
		{
			double span = Math.Abs((double)range);
			if (span <= 0 || maxLines <= 0)
				return 0;
			double raw = span / maxLines;
			double power = Math.Pow(10, Math.Floor(Math.Log10(raw)));
			foreach (double step in new double[] { 1, 2, 5, 10 })
			{
				if (step * power >= raw)
					return step * power;
			}
			return 10 * power;
		}

		/// <summary>
		/// Vertical lines every <paramref name="spacingX"/> pixels from <paramref name="phaseX"/>, and
		/// horizontal lines every <paramref name="spacingY"/> pixels above and below <paramref name="midY"/>.
		/// </summary>
		public static void DrawGridLines(int height, int left, int width, Graphics g, Pen pen, float spacingX, float spacingY, float phaseX, float midY)
		{
			if (spacingX >= 1)
			{
				float x = phaseX - (float)Math.Floor((phaseX - left) / spacingX) * spacingX;
				for (; x < width; x += spacingX)
					g.DrawLine(pen, x, 0, x, height);
			}
			if (spacingY >= 1)
			{
				for (float dy = spacingY; dy <= midY || midY + dy < height; dy += spacingY)
				{
					g.DrawLine(pen, left, midY - dy, width, midY - dy);
					g.DrawLine(pen, left, midY + dy, width, midY + dy);
				}
			}
		}
	}
}
