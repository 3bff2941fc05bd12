// Stand-in for Rhino's geometry kernel (RhinoCommon's Rhino.Geometry), not a port of it: every curve is a
// polyline (PolylineCurve), interpolation is Catmull-Rom sampled densely, boolean regions handle closed curves
// only, and planar breps are one face bounded by closed loops in the world XY plane.
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public struct Point3d(double x, double y, double z)
    {
        public double X { get; } = x;
        public double Y { get; } = y;
        public double Z { get; } = z;
        public readonly double DistanceTo(Point3d other) => (this - other).Length;
        public static Vector3d operator -(Point3d a, Point3d b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        internal static Point3d Lerp(Point3d a, Point3d b, double f) => new(a.X + (b.X - a.X) * f, a.Y + (b.Y - a.Y) * f, a.Z + (b.Z - a.Z) * f);
    }

    public struct Vector3d(double x, double y, double z)
    {
        public double X { get; } = x;
        public double Y { get; } = y;
        public double Z { get; } = z;
        public readonly double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
        /// <summary>The dot product.</summary>
        public static double operator *(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    }

    public struct Interval(double t0, double t1)
    {
        public double T0 { get; } = t0;
        public double T1 { get; } = t1;
        public readonly bool IncludesParameter(double t) => t >= Math.Min(T0, T1) && t <= Math.Max(T0, T1);
    }

    public struct BoundingBox(IEnumerable<Point3d> points)
    {
        public Point3d Min { get; } = new(points.Min(p => p.X), points.Min(p => p.Y), points.Min(p => p.Z));
        public Point3d Max { get; } = new(points.Max(p => p.X), points.Max(p => p.Y), points.Max(p => p.Z));
        public readonly Point3d Center => Point3d.Lerp(Min, Max, 0.5);
    }

    public struct Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis)
    {
        public static Plane WorldXY => new(new Point3d(0, 0, 0), new Vector3d(1, 0, 0), new Vector3d(0, 1, 0));
        public Point3d Origin { get; } = origin;
        public Vector3d XAxis { get; } = xAxis;
        public Vector3d YAxis { get; } = yAxis;
        public readonly Point3d PointAt(double u, double v) => new(
            Origin.X + u * XAxis.X + v * YAxis.X, Origin.Y + u * XAxis.Y + v * YAxis.Y, Origin.Z + u * XAxis.Z + v * YAxis.Z);
        public readonly bool ClosestParameter(Point3d testPoint, out double s, out double t)
        {
            Vector3d offset = testPoint - Origin;
            s = offset * XAxis;
            t = offset * YAxis;
            return true;
        }
    }

    public abstract class GeometryBase : IDisposable
    {
        public abstract bool IsValid { get; }
        /// <summary>
        /// This stub frees nothing here, whereas RhinoCommon's Dispose releases the geometry's
        /// native memory.
        /// </summary>
        public void Dispose() { }
    }

    /// <summary>A polyline with a parameter at each vertex; the stand-in's one kind of curve.</summary>
    public class Curve : GeometryBase
    {
        internal readonly List<Point3d> points;
        internal readonly List<double> parameters;

        internal Curve(IEnumerable<Point3d> points, IEnumerable<double>? parameters = null)
        {
            this.points = [.. points];
            this.parameters = parameters is null ? [.. Enumerable.Range(0, this.points.Count).Select(i => (double)i)] : [.. parameters];
        }

        public Interval Domain => new(parameters[0], parameters[^1]);
        public bool IsClosed => points.Count >= 4 && points[0].DistanceTo(points[^1]) <= 1e-12;
        public override bool IsValid => points.Count >= 2 && points.All(p => double.IsFinite(p.X + p.Y + p.Z))
            && parameters.Zip(parameters.Skip(1)).All(pair => pair.First < pair.Second);

        /// <summary>The segment holding t: the one starting there, or the last one at the end.</summary>
        int Segment(double t)
        {
            int i = parameters.FindLastIndex(p => p <= t);
            return Math.Clamp(i, 0, points.Count - 2);
        }

        public Point3d PointAt(double t)
        {
            int i = Segment(t);
            double f = Math.Clamp((t - parameters[i]) / (parameters[i + 1] - parameters[i]), 0, 1);
            return Point3d.Lerp(points[i], points[i + 1], f);
        }

        /// <summary>The point as a vector, then the derivatives; a polyline's second and higher are zero.</summary>
        public Vector3d[] DerivativeAt(double t, int derivativeCount)
        {
            var result = new Vector3d[derivativeCount + 1];
            Point3d point = PointAt(t);
            result[0] = new Vector3d(point.X, point.Y, point.Z);
            int i = Segment(t);
            Vector3d step = points[i + 1] - points[i];
            double span = parameters[i + 1] - parameters[i];
            if (derivativeCount >= 1) result[1] = new Vector3d(step.X / span, step.Y / span, step.Z / span);
            return result;
        }

        public Curve? Trim(double t0, double t1)
        {
            if (!(t0 < t1) || !Domain.IncludesParameter(t0) || !Domain.IncludesParameter(t1)) return null;
            var inside = Enumerable.Range(0, points.Count).Where(i => parameters[i] > t0 && parameters[i] < t1).ToList();
            return new PolylineCurve([PointAt(t0), .. inside.Select(i => points[i]), PointAt(t1)], [t0, .. inside.Select(i => parameters[i]), t1]);
        }

        public bool Reverse()
        {
            points.Reverse();
            parameters.Reverse();
            for (int i = 0; i < parameters.Count; i++) parameters[i] = -parameters[i];
            return true;
        }

        /// <summary>The stand-in's curves are polylines already, so this is a copy.</summary>
        public PolylineCurve ToPolyline(double tolerance, double angleTolerance, double minimumLength, double maximumLength) => new(points);

        /// <summary>Chains curves whose ends meet within the tolerance; a chain whose ends meet is closed exactly.</summary>
        public static Curve[] JoinCurves(IEnumerable<Curve> inputCurves, double joinTolerance, bool preserveDirection)
        {
            var left = inputCurves.Select(c => new List<Point3d>(c.points)).ToList();
            var joined = new List<Curve>();
            while (left.Count > 0)
            {
                List<Point3d> chain = left[0];
                left.RemoveAt(0);
                for (bool grown = true; grown;)
                {
                    grown = false;
                    foreach (List<Point3d> next in left)
                    {
                        if (!preserveDirection && next[^1].DistanceTo(chain[^1]) <= joinTolerance) next.Reverse();
                        if (next[0].DistanceTo(chain[^1]) > joinTolerance) continue;
                        chain.AddRange(next.Skip(1));
                        left.Remove(next);
                        grown = true;
                        break;
                    }
                }
                if (chain.Count >= 4 && chain[0].DistanceTo(chain[^1]) <= joinTolerance) chain[^1] = chain[0];
                joined.Add(new PolylineCurve(chain));
            }
            return [.. joined];
        }

        /// <summary>A Catmull-Rom curve through every point, sampled sixteen times a span; the degree is not used.</summary>
        public static Curve? CreateInterpolatedCurve(IEnumerable<Point3d> points, int degree)
        {
            List<Point3d> p = [.. points];
            if (p.Count < 2) return null;
            var samples = new List<Point3d> { p[0] };
            for (int i = 0; i < p.Count - 1; i++)
            {
                Point3d a = p[Math.Max(i - 1, 0)], b = p[i], c = p[i + 1], d = p[Math.Min(i + 2, p.Count - 1)];
                for (int s = 1; s <= 16; s++)
                {
                    double t = s / 16.0, t2 = t * t, t3 = t2 * t;
                    double At(double pa, double pb, double pc, double pd) =>
                        0.5 * (2 * pb + (pc - pa) * t + (2 * pa - 5 * pb + 4 * pc - pd) * t2 + (3 * pb - pa - 3 * pc + pd) * t3);
                    samples.Add(new Point3d(At(a.X, b.X, c.X, d.X), At(a.Y, b.Y, c.Y, d.Y), At(a.Z, b.Z, c.Z, d.Z)));
                }
            }
            return new PolylineCurve(samples);
        }

        /// <summary>
        /// Closed curves only: the region at a point is bounded by the smallest closed curve holding it, with the
        /// closed curves inside that one which don't hold the point as its holes.
        /// </summary>
        public static CurveBooleanRegions CreateBooleanRegions(IEnumerable<Curve> curves, Plane plane, IEnumerable<Point3d> points, bool combineRegions, double tolerance)
        {
            List<Curve> closed = [.. curves.Where(c => c.IsClosed)];
            var regions = new List<int[]>();
            var pointRegions = new List<int>();
            foreach (Point3d point in points)
            {
                int[] holding = [.. Enumerable.Range(0, closed.Count).Where(i => closed[i].Holds(point, plane)).OrderBy(i => closed[i].Area(plane))];
                if (holding.Length == 0) { pointRegions.Add(-1); continue; }
                int outer = holding[0];
                int[] holes = [.. Enumerable.Range(0, closed.Count).Where(i => i != outer && !closed[i].Holds(point, plane) && closed[i].points.All(q => closed[outer].Holds(q, plane)))];
                pointRegions.Add(regions.Count);
                regions.Add([outer, .. holes]);
            }
            return new CurveBooleanRegions(closed, regions, pointRegions);
        }

        /// <summary>Whether the point lies inside the closed polyline, seen in the plane (even-odd rule).</summary>
        internal bool Holds(Point3d point, Plane plane)
        {
            plane.ClosestParameter(point, out double x, out double y);
            bool inside = false;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                plane.ClosestParameter(points[i], out double xi, out double yi);
                plane.ClosestParameter(points[j], out double xj, out double yj);
                if ((yi > y) != (yj > y) && x < (xj - xi) * (y - yi) / (yj - yi) + xi) inside = !inside;
            }
            return inside;
        }

        internal double Area(Plane plane)
        {
            double sum = 0;
            for (int i = 0, j = points.Count - 1; i < points.Count; j = i++)
            {
                plane.ClosestParameter(points[i], out double xi, out double yi);
                plane.ClosestParameter(points[j], out double xj, out double yj);
                sum += xj * yi - xi * yj;
            }
            return Math.Abs(sum / 2);
        }

        internal PolylineCurve Copy() => new(points, parameters);
    }

    public class PolylineCurve : Curve
    {
        public PolylineCurve(IEnumerable<Point3d> points) : base(points) { }
        internal PolylineCurve(IEnumerable<Point3d> points, IEnumerable<double> parameters) : base(points, parameters) { }
        public int PointCount => points.Count;
        public Point3d Point(int index) => points[index];
    }

    /// <summary>The regions found by the stand-in's CreateBooleanRegions: each boundary is one segment over its whole curve.</summary>
    public class CurveBooleanRegions : IDisposable
    {
        readonly List<Curve> planarCurves;
        readonly List<int[]> regions;
        readonly List<int> pointRegions;

        internal CurveBooleanRegions(List<Curve> planarCurves, List<int[]> regions, List<int> pointRegions)
        {
            this.planarCurves = planarCurves;
            this.regions = regions;
            this.pointRegions = pointRegions;
        }

        public int RegionPointIndex(int pointIndex) => pointRegions[pointIndex];
        public Curve[] RegionCurves(int regionIndex) => [.. regions[regionIndex].Select(i => (Curve)planarCurves[i].Copy())];
        public int BoundaryCount(int regionIndex) => regions[regionIndex].Length;
        public int SegmentCount(int regionIndex, int boundaryIndex) => 1;
        public int SegmentDetails(int regionIndex, int boundaryIndex, int segmmentIndex, out Interval subDomain, out bool reversed)
        {
            int curve = regions[regionIndex][boundaryIndex];
            subDomain = planarCurves[curve].Domain;
            reversed = false;
            return curve;
        }
        public Curve PlanarCurve(int index) => planarCurves[index].Copy();
        public void Dispose() { }
    }

    /// <summary>One planar face bounded by closed loops: the largest first, then its holes.</summary>
    public class Brep : GeometryBase
    {
        internal readonly List<Curve> loops;
        Brep(List<Curve> loops) { this.loops = loops; Faces = new BrepFaceList(1); Loops = new BrepLoopList(this); }

        public override bool IsValid => loops.Count > 0 && loops.All(l => l.IsClosed && l.IsValid);
        public BrepFaceList Faces { get; }
        public BrepLoopList Loops { get; }

        /// <summary>One face from closed loops when the rest lie inside the largest, else none (null).</summary>
        public static Brep[]? CreatePlanarBreps(IEnumerable<Curve> inputLoops, double tolerance)
        {
            List<Curve> loops = [.. inputLoops.Select(c => (Curve)c.Copy())];
            if (loops.Count == 0 || loops.Any(l => !l.IsClosed)) return null;
            // This stub always uses the world XY plane, whereas RhinoCommon works in the plane
            // that the curves themselves lie in.
            Plane plane = Plane.WorldXY;
            loops = [.. loops.OrderByDescending(l => l.Area(plane))];
            if (loops.Skip(1).Any(inner => inner.points.Any(p => !loops[0].Holds(p, plane)))) return null;
            return [new Brep(loops)];
        }
    }

    public class BrepLoop
    {
        readonly Curve curve;
        internal BrepLoop(Curve curve) { this.curve = curve; }
        public Curve To3dCurve() => curve.Copy();
    }
}

namespace Rhino.Geometry.Collections
{
    public class BrepFaceList
    {
        internal BrepFaceList(int count) { Count = count; }
        public int Count { get; }
    }

    public class BrepLoopList
    {
        readonly Brep brep;
        internal BrepLoopList(Brep brep) { this.brep = brep; }
        public int Count => brep.loops.Count;
        public BrepLoop this[int index] => new(brep.loops[index]);
    }
}
