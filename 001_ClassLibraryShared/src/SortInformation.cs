using System;
using System.Collections.Generic;

namespace ClassLibraryShared
{
    /// <summary>
    /// The sorting state of a channel or trodal group: its threshold, the sort polygons drawn
    /// in the cluster plot, the line segment drawn across the waveforms and the two time cursors.
    /// </summary>
    public class SortInformationGeneric
    {
        public double ThresholdVoltage;
        public List<Polygon> SortPolygonList = new List<Polygon>();
        public WaveInvalidationSegment IntersectionSegment;

        /// <summary>Cursor sample numbers (relative to the threshold crossing), [wire within trode, cursor].</summary>
        [System.Xml.Serialization.XmlIgnore]
        public int[,] TimeCursor = new int[4, 2];

        /// <summary>Index of the polygon being panned or rotated, and its vertices when the drag began.</summary>
        int movingPolygon = -1;
        List<Polygon.Vertex> movingOrigin;

        /// <summary>Closed polygons that hold at least one vertex.</summary>
        public int NumValidSortPolygons
        {
            get
            {
                int n = 0;
                foreach (Polygon p in SortPolygonList)
                    if (p.IsClosed && p.Vertices.Count > 0)
                        n++;
                return n;
            }
        }

        /// <summary>Begins a new open polygon; with addEndVertex a second vertex follows that MoveMostRecentlyAddedVertex drags.</summary>
        public void StartSortPolygon(double x, double y, bool addEndVertex)
        {
            Polygon p = new Polygon();
            p.Vertices.Add(new Polygon.Vertex(x, y));
            if (addEndVertex)
                p.Vertices.Add(new Polygon.Vertex(x, y));
            SortPolygonList.Add(p);
        }

        Polygon OpenPolygon
        {
            get
            {
                if (SortPolygonList.Count == 0 || SortPolygonList[SortPolygonList.Count - 1].IsClosed)
                    return null;
                return SortPolygonList[SortPolygonList.Count - 1];
            }
        }

        public void AddVertexToSortPolygon(double x, double y)
        {
            Polygon p = OpenPolygon;
            if (p != null)
                p.Vertices.Add(new Polygon.Vertex(x, y));
        }

        public void MoveMostRecentlyAddedVertex(double x, double y)
        {
            Polygon p = OpenPolygon;
            if (p != null && p.Vertices.Count > 0)
            {
                p.LastVertex.X = x;
                p.LastVertex.Y = y;
            }
        }

        /// <summary>Closes the open polygon; one with fewer than three vertices encloses nothing and is dropped.</summary>
        public void FinishSortPolygon()
        {
            Polygon p = OpenPolygon;
            if (p == null)
                return;
            if (p.Vertices.Count < 3)
                SortPolygonList.RemoveAt(SortPolygonList.Count - 1);
            else
                p.IsClosed = true;
        }

        public void CancelSortPolygon()
        {
            if (OpenPolygon != null)
                SortPolygonList.RemoveAt(SortPolygonList.Count - 1);
        }

        public void DeleteSortPolygon(int index)
        {
            if (index >= 0 && index < SortPolygonList.Count)
                SortPolygonList.RemoveAt(index);
        }

        public void DeleteAllSortPolygons()
        {
            SortPolygonList.Clear();
        }

        /// <summary>Remembers the polygon's vertices, so that pan and rotate act relative to the start of the drag.</summary>
        public void SetPanningRotatingOrigin(int polygonIndex)
        {
            movingPolygon = polygonIndex;
            movingOrigin = new List<Polygon.Vertex>();
            if (polygonIndex >= 0 && polygonIndex < SortPolygonList.Count)
                foreach (Polygon.Vertex v in SortPolygonList[polygonIndex].Vertices)
                    movingOrigin.Add(new Polygon.Vertex(v.X, v.Y));
        }

        /// <summary>Moves the polygon by the offset from its origin position.</summary>
        public void PanSortPolygon(double dx, double dy)
        {
            if (movingPolygon < 0 || movingPolygon >= SortPolygonList.Count)
                return;
            List<Polygon.Vertex> v = SortPolygonList[movingPolygon].Vertices;
            for (int i = 0; i < v.Count && i < movingOrigin.Count; i++)
            {
                v[i].X = movingOrigin[i].X + dx;
                v[i].Y = movingOrigin[i].Y + dy;
            }
        }

        /// <summary>Turns the polygon about its centroid by the angle (radians) from its origin position.</summary>
        public void RotatePolygon(double angle)
        {
            if (movingPolygon < 0 || movingPolygon >= SortPolygonList.Count || movingOrigin.Count == 0)
                return;
            double cx = 0, cy = 0;
            foreach (Polygon.Vertex o in movingOrigin)
            {
                cx += o.X / movingOrigin.Count;
                cy += o.Y / movingOrigin.Count;
            }
            double cos = Math.Cos(angle), sin = Math.Sin(angle);
            List<Polygon.Vertex> v = SortPolygonList[movingPolygon].Vertices;
            for (int i = 0; i < v.Count && i < movingOrigin.Count; i++)
            {
                double x = movingOrigin[i].X - cx, y = movingOrigin[i].Y - cy;
                v[i].X = cx + x * cos - y * sin;
                v[i].Y = cy + x * sin + y * cos;
            }
        }

        /// <summary>Keeps each time cursor inside the waveform window of the file.</summary>
        public void CheckCursorBounds(DataStructuresBase.FileHeader fh)
        {
            int min = -fh.NumPointsPreThresholdAuxiliary, max = fh.NumPointsWaveAuxiliary - fh.NumPointsPreThresholdAuxiliary - 1;
            for (int w = 0; w < TimeCursor.GetLength(0); w++)
                for (int c = 0; c < TimeCursor.GetLength(1); c++)
                    TimeCursor[w, c] = Math.Max(min, Math.Min(max, TimeCursor[w, c]));
        }

        /// <summary>A closed or open polygon in the two sort coordinates.</summary>
        public class Polygon
        {
            public class Vertex
            {
                public double X, Y;
                public Vertex() { }
                public Vertex(double x, double y) { X = x; Y = y; }
            }

            public List<Vertex> Vertices = new List<Vertex>();
            public bool IsClosed;

            public Vertex LastVertex { get { return Vertices.Count == 0 ? null : Vertices[Vertices.Count - 1]; } }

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

            /// <summary>
            /// True when (x, y) lies within slop of a vertex (its index goes to vertexIndex) or of an
            /// edge (onPerimeter is set and vertexIndex is -1).
            /// </summary>
            public bool IsNearVertex(double x, double y, double slop, ref int vertexIndex, ref bool onPerimeter)
            {
                vertexIndex = -1;
                onPerimeter = false;
                for (int i = 0; i < Vertices.Count; i++)
                    if (Math.Abs(Vertices[i].X - x) <= slop && Math.Abs(Vertices[i].Y - y) <= slop)
                    {
                        vertexIndex = i;
                        return true;
                    }
                int edges = IsClosed ? Vertices.Count : Vertices.Count - 1;
                for (int i = 0; i < edges; i++)
                {
                    Vertex a = Vertices[i], b = Vertices[(i + 1) % Vertices.Count];
                    double dx = b.X - a.X, dy = b.Y - a.Y, len2 = dx * dx + dy * dy;
                    double t = len2 == 0 ? 0 : Math.Max(0, Math.Min(1, ((x - a.X) * dx + (y - a.Y) * dy) / len2));
                    double px = a.X + t * dx - x, py = a.Y + t * dy - y;
                    if (px * px + py * py <= slop * slop)
                    {
                        onPerimeter = true;
                        return true;
                    }
                }
                return false;
            }

            /// <summary>Angle (radians) of the point as seen from the polygon's centroid.</summary>
            public double CalculateAngleFromCentroid(double x, double y)
            {
                double cx = 0, cy = 0;
                foreach (Vertex v in Vertices)
                {
                    cx += v.X / Vertices.Count;
                    cy += v.Y / Vertices.Count;
                }
                return Math.Atan2(y - cy, x - cx);
            }

            public void ChangeVertex(int index, double x, double y)
            {
                if (index >= 0 && index < Vertices.Count)
                {
                    Vertices[index].X = x;
                    Vertices[index].Y = y;
                }
            }
        }

        /// <summary>A segment in waveform coordinates (sample, quanta); a wave crossing it is selected.</summary>
        public class WaveInvalidationSegment
        {
            public class EndPoint
            {
                public int SampleNum;
                public double VoltageQuanta;
            }

            public EndPoint[] EndPoints = { new EndPoint(), new EndPoint() };

            /// <summary>True when the wave's polyline crosses the segment; sample numbers count from the threshold crossing.</summary>
            public bool IntersectsWave(short[] wave, int preSpikeSamples)
            {
                if (wave == null)
                    return false;
                double x1 = EndPoints[0].SampleNum + preSpikeSamples, y1 = EndPoints[0].VoltageQuanta, x2 = EndPoints[1].SampleNum + preSpikeSamples, y2 = EndPoints[1].VoltageQuanta;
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
