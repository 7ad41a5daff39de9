// Stand-in for the Revit API (host program): plain geometry values, with no geometry kernel behind them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public XYZ() { }

        public XYZ(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        // Private setters only so that stored copies (LiteDB) can be read back.
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);

        public static XYZ operator +(XYZ left, XYZ right) => new XYZ(left.X + right.X, left.Y + right.Y, left.Z + right.Z);
        public static XYZ operator -(XYZ left, XYZ right) => new XYZ(left.X - right.X, left.Y - right.Y, left.Z - right.Z);
        public static XYZ operator *(XYZ left, double value) => new XYZ(left.X * value, left.Y * value, left.Z * value);
        public static XYZ operator *(double value, XYZ right) => right * value;
        public static XYZ operator /(XYZ left, double value) => new XYZ(left.X / value, left.Y / value, left.Z / value);

        public double GetLength() => Math.Sqrt(DotProduct(this));
        public XYZ Normalize() => this / GetLength();
        public double DotProduct(XYZ source) => X * source.X + Y * source.Y + Z * source.Z;
        public XYZ CrossProduct(XYZ source) =>
            new XYZ(Y * source.Z - Z * source.Y, Z * source.X - X * source.Z, X * source.Y - Y * source.X);
        public double DistanceTo(XYZ source) => (this - source).GetLength();

        public bool IsAlmostEqualTo(XYZ source) => IsAlmostEqualTo(source, 1.0e-9);
        public bool IsAlmostEqualTo(XYZ source, double tolerance) => DistanceTo(source) <= tolerance;

        public double AngleTo(XYZ source) =>
            Math.Acos(Math.Max(-1.0, Math.Min(1.0, DotProduct(source) / (GetLength() * source.GetLength()))));
    }

    public class UV
    {
        public UV() { }

        public UV(double u, double v)
        {
            U = u;
            V = v;
        }

        public double U { get; private set; }
        public double V { get; private set; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;

        internal BoundingBoxXYZ Copy() =>
            new BoundingBoxXYZ { Min = Min, Max = Max, Transform = Transform.Multiply(Transform.Identity), Enabled = Enabled };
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

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint)
        {
            MinimumPoint = minimumPoint;
            MaximumPoint = maximumPoint;
        }

        public XYZ MinimumPoint { get; }
        public XYZ MaximumPoint { get; }

        // Empty when the minimum lies above the maximum in some coordinate.
        public bool IsEmpty =>
            MinimumPoint.X > MaximumPoint.X || MinimumPoint.Y > MaximumPoint.Y || MinimumPoint.Z > MaximumPoint.Z;
    }

    public class Transform
    {
        private Transform() { }

        public XYZ Origin { get; set; } = XYZ.Zero;
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;

        public static Transform Identity => new Transform();

        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };

        public static Transform CreateRotationAtPoint(XYZ axis, double angle, XYZ origin)
        {
            var k = axis.Normalize();
            XYZ Turn(XYZ v) => v * Math.Cos(angle) + k.CrossProduct(v) * Math.Sin(angle) + k * (k.DotProduct(v) * (1 - Math.Cos(angle)));
            var rotation = new Transform { BasisX = Turn(XYZ.BasisX), BasisY = Turn(XYZ.BasisY), BasisZ = Turn(XYZ.BasisZ) };
            rotation.Origin = origin - rotation.OfVector(origin);
            return rotation;
        }

        public XYZ OfVector(XYZ vector) => BasisX * vector.X + BasisY * vector.Y + BasisZ * vector.Z;
        public XYZ OfPoint(XYZ point) => Origin + OfVector(point);

        public Transform Multiply(Transform right) => new Transform
        {
            Origin = OfPoint(right.Origin),
            BasisX = OfVector(right.BasisX),
            BasisY = OfVector(right.BasisY),
            BasisZ = OfVector(right.BasisZ)
        };
    }

    public abstract class Curve
    {
        internal XYZ Start;
        internal XYZ End;

        /// <summary>
        /// Any index other than 0 gives the end point in this stub, whereas Revit accepts only 0
        /// and 1 here.
        /// </summary>
        public XYZ GetEndPoint(int index) => index == 0 ? Start : End;
    }

    public class Line : Curve
    {
        private Line() { }

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            // Revit's shortest allowed curve is about 1/32 inch.
            if (endpoint1.DistanceTo(endpoint2) < 0.00256)
                throw new Exceptions.ArgumentsInconsistentException("Curve length is too small for Revit's tolerance.");
            return new Line { Start = endpoint1, End = endpoint2 };
        }
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();

        public static CurveLoop Create(IList<Curve> curves)
        {
            var loop = new CurveLoop();
            foreach (var curve in curves)
                loop.Append(curve);
            return loop;
        }

        public void Append(Curve curve)
        {
            if (_curves.Any() && !_curves.Last().GetEndPoint(1).IsAlmostEqualTo(curve.GetEndPoint(0)))
                throw new Exceptions.ArgumentException("The curve does not start where the loop ends.");
            _curves.Add(curve);
        }

        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class Location { }

    public class LocationPoint : Location
    {
        internal LocationPoint(XYZ point)
        {
            Point = point;
        }

        public XYZ Point { get; }
    }
}
