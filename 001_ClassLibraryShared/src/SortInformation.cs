using System;
using System.Collections.Generic;

namespace ClassLibraryShared
{
    /// <summary>
    /// The sorting state of a channel or trodal group: its threshold, the sort polygons drawn
    /// in the cluster plot and the line segment drawn across the waveforms.
    /// </summary>
    public class SortInformationGeneric
    {
        public double ThresholdVoltage;
        public List<Polygon> SortPolygonList = new List<Polygon>();
        public WaveInvalidationSegment IntersectionSegment;

        /// <summary>A closed or open polygon in the two sort coordinates.</summary>
        public class Polygon
        {
            public class Vertex
            {
                public double X, Y;
                public Vertex(double x, double y) { X = x; Y = y; }
            }

            public List<Vertex> Vertices = new List<Vertex>();
            public bool IsClosed;

            /// <summary>Even-odd ray test; points on an open polygon are never inside.</summary>
            public bool IsInsidePolygon(double x, double y)
            {
                bool inside = false;
                if (!IsClosed || Vertices.Count < 3)
                    return false;
                for (int i = 0, j = Vertices.Count - 1; i < Vertices.Count; j = i++)
                {
                    Vertex a = Vertices[i], b = Vertices[j];
                    if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X)
                        inside = !inside;
                }
                return inside;
            }
        }

        /// <summary>A segment in waveform coordinates (sample, quanta); a wave crossing it is selected.</summary>
        public class WaveInvalidationSegment
        {
            public class EndPoint
            {
                public double SampleNum;
                public double VoltageQuanta;
            }

            public EndPoint[] EndPoints = { new EndPoint(), new EndPoint() };

            /// <summary>True when the wave's polyline crosses the segment.</summary>
            public bool IntersectsWave(short[] wave, int preSpikeSamples)
            {
                if (wave == null)
                    return false;
                double x1 = EndPoints[0].SampleNum, y1 = EndPoints[0].VoltageQuanta, x2 = EndPoints[1].SampleNum, y2 = EndPoints[1].VoltageQuanta;
                for (int i = 0; i + 1 < wave.Length; i++)
                    if (SegmentsCross(x1, y1, x2, y2, i, wave[i], i + 1, wave[i + 1]))
                        return true;
                return false;
            }

            static bool SegmentsCross(double ax, double ay, double bx, double by, double cx, double cy, double dx, double dy)
            {
                double d1 = Cross(cx, cy, dx, dy, ax, ay), d2 = Cross(cx, cy, dx, dy, bx, by);
                double d3 = Cross(ax, ay, bx, by, cx, cy), d4 = Cross(ax, ay, bx, by, dx, dy);
                return ((d1 > 0) != (d2 > 0) || d1 == 0 || d2 == 0) && ((d3 > 0) != (d4 > 0) || d3 == 0 || d4 == 0)
                    && Math.Max(ax, bx) >= Math.Min(cx, dx) && Math.Max(cx, dx) >= Math.Min(ax, bx);
            }

            static double Cross(double ox, double oy, double px, double py, double qx, double qy)
            {
                return (px - ox) * (qy - oy) - (py - oy) * (qx - ox);
            }
        }
    }

    /// <summary>Sorting state of one wire's channel.</summary>
    public class SortInformationChannel : SortInformationGeneric
    {
    }

    /// <summary>Sorting state of a trodal group (one, two or four wires sorted together).</summary>
    public class SortInformationTrodalGroup : SortInformationGeneric
    {
    }
}
