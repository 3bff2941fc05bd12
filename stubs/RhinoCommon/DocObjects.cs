// Stand-in for RhinoCommon's document tables and views: objects kept in memory, one Top viewport with no display.
using System.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry) { Geometry = geometry; }
        public Guid Id { get; } = Guid.NewGuid();
        public GeometryBase Geometry { get; }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ObjectTable : IEnumerable<RhinoObject>
    {
        readonly List<RhinoObject> objects = [];
        internal ObjectTable() { }

        /// <summary>Adds a copy of the curve, as Rhino does.</summary>
        public Guid AddCurve(Curve curve) => Add(curve.Copy());
        public Guid AddBrep(Brep brep) => Add(brep);
        Guid Add(GeometryBase geometry)
        {
            var item = new RhinoObject(geometry);
            objects.Add(item);
            return item.Id;
        }
        public bool Delete(Guid objectId, bool quiet) => objects.RemoveAll(o => o.Id == objectId) > 0;
        public RhinoObject? FindId(Guid id) => objects.FirstOrDefault(o => o.Id == id);
        public IEnumerator<RhinoObject> GetEnumerator() => objects.ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class ViewTable
    {
        public RhinoView ActiveView { get; } = new();
        /// <summary>The stand-in has no display, so there is nothing to draw.</summary>
        public void Redraw() { }
    }
}

namespace Rhino.Display
{
    public sealed class RhinoView
    {
        public RhinoViewport ActiveViewport { get; } = new();
    }

    /// <summary>A parallel Top view of 800 by 600 pixels looking at the world XY plane.</summary>
    public sealed class RhinoViewport
    {
        const double aspect = 800.0 / 600.0;
        double width = 100, height = 75;

        public Point3d CameraTarget { get; private set; } = new(0, 0, 0);
        public Plane ConstructionPlane() => Plane.WorldXY;

        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            (left, right, bottom, top, nearDistance, farDistance) = (-width / 2, width / 2, -height / 2, height / 2, 0.1, 1000);
            return true;
        }

        /// <summary>Centres the box and fits it, keeping the viewport's width to height.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            double w = box.Max.X - box.Min.X, h = box.Max.Y - box.Min.Y;
            if (!(w > 0 || h > 0) || !double.IsFinite(w + h)) return false;
            (width, height) = w >= h * aspect ? (w, w / aspect) : (h * aspect, h);
            CameraTarget = box.Center;
            return true;
        }
    }
}
