// Stand-in for Revit's API (RevitAPI.dll): Revit can't be had here. Points, boxes, transforms and
// the geometry objects a title block's get_Geometry can yield; only lines are ever made here.
using System;
using System.Collections;
using System.Collections.Generic;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static readonly XYZ Zero = new(0, 0, 0);
        public static readonly XYZ BasisZ = new(0, 0, 1);

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public bool IsAlmostEqualTo(XYZ source) =>
            Math.Abs(X - source.X) < 1e-9 && Math.Abs(Y - source.Y) < 1e-9 && Math.Abs(Z - source.Z) < 1e-9;
    }

    public class UV
    {
        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV)
        {
            Min = new UV(minU, minV);
            Max = new UV(maxU, maxV);
        }

        public UV Min { get; }
        public UV Max { get; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    /// <summary>A rotation about Z followed by a move to Origin: all a sheet's title block needs.</summary>
    public class Transform
    {
        private double _cos = 1, _sin;

        public XYZ Origin { get; set; } = XYZ.Zero;

        public static Transform CreateRotation(XYZ axis, double angle)
        {
            // Revit rotates about any axis, but this stub throws NotSupportedException for every
            // axis except Z.
            if (!axis.IsAlmostEqualTo(XYZ.BasisZ)) throw new NotSupportedException("The stand-in rotates about Z only.");
            return new Transform { _cos = Math.Cos(angle), _sin = Math.Sin(angle) };
        }

        public XYZ OfPoint(XYZ point) =>
            new(Origin.X + point.X * _cos - point.Y * _sin, Origin.Y + point.X * _sin + point.Y * _cos, Origin.Z + point.Z);
    }

    public class Options
    {
        public View View { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
    }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly IList<GeometryObject> _objects;
        internal GeometryElement(IList<GeometryObject> objects) { _objects = objects; }
        public IEnumerator<GeometryObject> GetEnumerator() => _objects.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _geometry;
        internal GeometryInstance(GeometryElement geometry) { _geometry = geometry; }
        public GeometryElement GetInstanceGeometry() => _geometry;
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
        public abstract IList<XYZ> Tessellate();
    }

    public class Line : Curve
    {
        private readonly XYZ _start, _end;

        internal Line(XYZ start, XYZ end)
        {
            _start = start;
            _end = end;
        }

        /// <summary>
        /// Revit throws when the endpoints are too close together for its tolerance, but this stub
        /// makes the line from any two points, even equal ones.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new(endpoint1, endpoint2);
        /// <summary>
        /// Revit throws for any index other than 0 or 1, but this stub gives the end point for
        /// every index that is not 0.
        /// </summary>
        public override XYZ GetEndPoint(int index) => index == 0 ? _start : _end;
        public override IList<XYZ> Tessellate() => new[] { _start, _end };
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            // The curves are copied as given, with no check that each one starts where the last
            // ended, a check that Revit's CurveLoop.Create makes.
            loop._curves.AddRange(curves);
            return loop;
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PolyLine : GeometryObject
    {
        private readonly IList<XYZ> _points;
        internal PolyLine(IList<XYZ> points) { _points = points; }
        public IList<XYZ> GetCoordinates() => _points;
    }

    public class Mesh : GeometryObject
    {
        internal Mesh(IList<XYZ> vertices) { Vertices = vertices; }
        public IList<XYZ> Vertices { get; }
    }

    public abstract class Face : GeometryObject
    {
        public abstract Mesh Triangulate();
    }

    public class FaceArray : List<Face> { }

    public class Solid : GeometryObject
    {
        public FaceArray Faces { get; } = new();
    }
}
