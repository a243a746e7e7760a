// Stand-in for Revit's API (RevitAPI.dll): vectors, transforms and geometry with real math.
// Faces carry the mesh the model gave them; Triangulate returns it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Autodesk.Revit.DB
{
    /// <summary>
    /// Vector, transform and geometry types with working math. Transforms compose and invert
    /// through their three basis vectors and origin. Every geometry object can produce a
    /// transformed copy and a point set through internal Transformed and Points overrides, which
    /// GeometryElement and GeometryInstance pass down to their children. Faces hold a prebuilt
    /// mesh, and triangulation, UV bounds and points are all taken from that mesh.
    /// </summary>
    public class XYZ
    {
        public XYZ() { }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisX => new XYZ(1, 0, 0);
        public static XYZ BasisY => new XYZ(0, 1, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public double GetLength() => Math.Sqrt(X * X + Y * Y + Z * Z);
        public XYZ Normalize() { var l = GetLength(); return l < 1e-300 ? Zero : Divide(l); }
        public double DotProduct(XYZ o) => X * o.X + Y * o.Y + Z * o.Z;
        public XYZ CrossProduct(XYZ o) => new XYZ(Y * o.Z - Z * o.Y, Z * o.X - X * o.Z, X * o.Y - Y * o.X);
        public XYZ Add(XYZ o) => new XYZ(X + o.X, Y + o.Y, Z + o.Z);
        public XYZ Subtract(XYZ o) => new XYZ(X - o.X, Y - o.Y, Z - o.Z);
        public XYZ Multiply(double s) => new XYZ(X * s, Y * s, Z * s);
        public XYZ Divide(double s) => new XYZ(X / s, Y / s, Z / s);
        public double DistanceTo(XYZ o) => Subtract(o).GetLength();
        public bool IsAlmostEqualTo(XYZ o) => IsAlmostEqualTo(o, 1e-9);
        public bool IsAlmostEqualTo(XYZ o, double tolerance) => DistanceTo(o) <= tolerance;
        public static XYZ operator +(XYZ a, XYZ b) => a.Add(b);
        public static XYZ operator -(XYZ a, XYZ b) => a.Subtract(b);
        public static XYZ operator *(XYZ a, double s) => a.Multiply(s);
        public static XYZ operator /(XYZ a, double s) => a.Divide(s);
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F9}, {1:F9}, {2:F9})", X, Y, Z);
    }

    public class UV
    {
        public UV() { }
        public UV(double u, double v) { U = u; V = v; }
        public double U { get; }
        public double V { get; }
    }

    public class BoundingBoxUV
    {
        public BoundingBoxUV() { }
        public BoundingBoxUV(double minU, double minV, double maxU, double maxV) { Min = new UV(minU, minV); Max = new UV(maxU, maxV); }
        public UV Min { get; set; } = new UV();
        public UV Max { get; set; } = new UV();
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; } = XYZ.Zero;
        public XYZ Max { get; set; } = XYZ.Zero;
        public Transform Transform { get; set; } = Transform.Identity;
        public bool Enabled { get; set; } = true;
    }

    public class Outline
    {
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }
        public XYZ MinimumPoint { get; set; }
        public XYZ MaximumPoint { get; set; }
    }

    public class Transform
    {
        private Transform() { }
        public Transform(Transform source) { BasisX = source.BasisX; BasisY = source.BasisY; BasisZ = source.BasisZ; Origin = source.Origin; }
        public XYZ BasisX { get; set; } = XYZ.BasisX;
        public XYZ BasisY { get; set; } = XYZ.BasisY;
        public XYZ BasisZ { get; set; } = XYZ.BasisZ;
        public XYZ Origin { get; set; } = XYZ.Zero;
        public static Transform Identity => new Transform();
        public static Transform CreateTranslation(XYZ vector) => new Transform { Origin = vector };
        public static Transform CreateRotation(XYZ axis, double angle)
        {
            var k = axis.Normalize();
            double c = Math.Cos(angle), s = Math.Sin(angle);
            XYZ Rot(XYZ v) => v * c + k.CrossProduct(v) * s + k * (k.DotProduct(v) * (1 - c));
            return new Transform { BasisX = Rot(XYZ.BasisX), BasisY = Rot(XYZ.BasisY), BasisZ = Rot(XYZ.BasisZ) };
        }
        internal double Determinant => BasisX.CrossProduct(BasisY).DotProduct(BasisZ);
        public bool IsIdentity => BasisX.IsAlmostEqualTo(XYZ.BasisX) && BasisY.IsAlmostEqualTo(XYZ.BasisY) &&
                                  BasisZ.IsAlmostEqualTo(XYZ.BasisZ) && Origin.IsAlmostEqualTo(XYZ.Zero);
        public Transform Inverse
        {
            get
            {
                double det = Determinant;
                if (Math.Abs(det) < 1e-300) throw new Autodesk.Revit.Exceptions.InvalidOperationException("The transform is not invertible.");
                XYZ r0 = BasisY.CrossProduct(BasisZ) / det, r1 = BasisZ.CrossProduct(BasisX) / det, r2 = BasisX.CrossProduct(BasisY) / det;
                return new Transform
                {
                    BasisX = new XYZ(r0.X, r1.X, r2.X), BasisY = new XYZ(r0.Y, r1.Y, r2.Y), BasisZ = new XYZ(r0.Z, r1.Z, r2.Z),
                    Origin = new XYZ(-r0.DotProduct(Origin), -r1.DotProduct(Origin), -r2.DotProduct(Origin))
                };
            }
        }
        public XYZ OfVector(XYZ v) => BasisX * v.X + BasisY * v.Y + BasisZ * v.Z;
        public XYZ OfPoint(XYZ p) => Origin + OfVector(p);
        public Transform Multiply(Transform right) => new Transform
        {
            BasisX = OfVector(right.BasisX), BasisY = OfVector(right.BasisY), BasisZ = OfVector(right.BasisZ), Origin = OfPoint(right.Origin)
        };
        public static Transform operator *(Transform left, Transform right) => left.Multiply(right);
    }

    public enum ViewDetailLevel { Undefined, Coarse, Medium, Fine }

    public class Options
    {
        public bool ComputeReferences { get; set; }
        public bool IncludeNonVisibleObjects { get; set; }
        public ViewDetailLevel DetailLevel { get; set; } = ViewDetailLevel.Undefined;
    }

    public abstract class GeometryObject : IDisposable
    {
        public void Dispose() { }
        internal virtual GeometryObject Transformed(Transform t) => this;
        internal virtual IEnumerable<XYZ> Points() => Enumerable.Empty<XYZ>();
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> _items;
        public GeometryElement(params GeometryObject[] items) { _items = new List<GeometryObject>(items); }
        public void Add(GeometryObject item) => _items.Add(item);
        public GeometryElement GetTransformed(Transform transform) =>
            new GeometryElement(_items.Select(i => i.Transformed(transform)).ToArray());
        internal override GeometryObject Transformed(Transform t) => GetTransformed(t);
        internal override IEnumerable<XYZ> Points() => _items.SelectMany(i => i.Points());
        public IEnumerator<GeometryObject> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement _symbol;
        public GeometryInstance(GeometryElement symbolGeometry, Transform transform) { _symbol = symbolGeometry; Transform = transform; }
        public Transform Transform { get; }
        public GeometryElement GetSymbolGeometry() => _symbol;
        public GeometryElement GetInstanceGeometry() => _symbol?.GetTransformed(Transform);
        internal override GeometryObject Transformed(Transform t) => new GeometryInstance(_symbol, t.Multiply(Transform));
        internal override IEnumerable<XYZ> Points() => GetInstanceGeometry()?.Points() ?? Enumerable.Empty<XYZ>();
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> _items = new List<Face>();
        public int Size => _items.Count;
        public void Append(Face face) => _items.Add(face);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class EdgeArray : IEnumerable
    {
        private readonly List<Edge> _items = new List<Edge>();
        public void Append(Edge edge) => _items.Add(edge);
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        public Solid(IEnumerable<Face> faces, IEnumerable<Edge> edges = null)
        {
            foreach (var f in faces) Faces.Append(f);
            if (edges != null) foreach (var e in edges) Edges.Append(e);
        }
        public FaceArray Faces { get; } = new FaceArray();
        public EdgeArray Edges { get; } = new EdgeArray();

        /// <summary>Host helper: an axis-aligned box of six planar faces (two triangles each, normals outward) and twelve line edges.</summary>
        public static Solid Box(XYZ min, XYZ max, ElementId materialId)
        {
            double dx = max.X - min.X, dy = max.Y - min.Y, dz = max.Z - min.Z;
            XYZ x = XYZ.BasisX, y = XYZ.BasisY, z = XYZ.BasisZ;
            PlanarFace F(XYZ o, XYZ u, XYZ v, double a, double b)
            {
                XYZ n = u.CrossProduct(v);
                var mesh = new Mesh(new[] { o, o + u * a, o + u * a + v * b, o + v * b }, new[] { 0, 1, 2, 0, 2, 3 }, new[] { n }) { MaterialElementId = materialId };
                return new PlanarFace(o, u, v, mesh, materialId);
            }
            var faces = new[]
            {
                F(min, y, x, dy, dx), F(new XYZ(min.X, min.Y, max.Z), x, y, dx, dy),
                F(min, x, z, dx, dz), F(new XYZ(min.X, max.Y, min.Z), z, x, dz, dx),
                F(min, z, y, dz, dy), F(new XYZ(max.X, min.Y, min.Z), y, z, dy, dz)
            };
            XYZ C(int i) => new XYZ((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            var edges = new List<Edge>();
            for (int i = 0; i < 8; i++)
                foreach (int bit in new[] { 1, 2, 4 })
                    if ((i & bit) == 0) edges.Add(new Edge(Line.CreateBound(C(i), C(i | bit))));
            return new Solid(faces, edges);
        }

        internal override GeometryObject Transformed(Transform t) =>
            new Solid(Faces.Cast<Face>().Select(f => (Face)f.Transformed(t)).ToList(), Edges.Cast<Edge>().Select(e => (Edge)e.Transformed(t)).ToList());
        internal override IEnumerable<XYZ> Points() => Faces.Cast<Face>().SelectMany(f => f.Points());
    }

    public class IntersectionResult : IDisposable
    {
        public UV UVPoint { get; set; }
        public XYZ XYZPoint { get; set; }
        public double Distance { get; set; }
        public void Dispose() { }
    }

    public abstract class Face : GeometryObject
    {
        private readonly Mesh _mesh;
        protected Face(Mesh mesh, ElementId materialId) { _mesh = mesh; MaterialElementId = materialId ?? ElementId.InvalidElementId; }
        public ElementId MaterialElementId { get; set; }
        /// <summary>
        /// levelOfDetail is ignored, and the same stored mesh is returned on every call, or null if
        /// the face was built without one. Revit instead computes a triangulation whose fineness
        /// follows the level of detail.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => _mesh;
        public abstract XYZ Evaluate(UV @params);
        public abstract XYZ ComputeNormal(UV point);
        internal abstract UV ToUV(XYZ point);
        /// <summary>
        /// This always returns a result, with the nearest point on the unbounded surface, even
        /// where that point lies outside the face. Revit returns null when the projection fails or
        /// lands outside the face.
        /// </summary>
        public IntersectionResult Project(XYZ point)
        {
            var uv = ToUV(point);
            var p = Evaluate(uv);
            return new IntersectionResult { UVPoint = uv, XYZPoint = p, Distance = p.DistanceTo(point) };
        }
        /// <summary>
        /// The UV box here is taken from the mesh vertices mapped through ToUV. A face without a
        /// mesh gives a box of two zero UVs. It is not taken from the face's own parametric bounds.
        /// </summary>
        public BoundingBoxUV GetBoundingBox()
        {
            var uvs = Points().Select(ToUV).ToList();
            if (uvs.Count == 0) return new BoundingBoxUV();
            return new BoundingBoxUV(uvs.Min(p => p.U), uvs.Min(p => p.V), uvs.Max(p => p.U), uvs.Max(p => p.V));
        }
        internal override IEnumerable<XYZ> Points() => _mesh?.Vertices ?? (IEnumerable<XYZ>)Array.Empty<XYZ>();
        protected Mesh TransformedMesh(Transform t) => (Mesh)_mesh?.Transformed(t);
    }

    public class PlanarFace : Face
    {
        /// <param name="xVector">unit vector along U; <paramref name="yVector"/> unit vector along V; the normal is their cross product.</param>
        public PlanarFace(XYZ origin, XYZ xVector, XYZ yVector, Mesh mesh, ElementId materialId) : base(mesh, materialId)
        {
            Origin = origin; XVector = xVector; YVector = yVector; FaceNormal = xVector.CrossProduct(yVector).Normalize();
        }
        public XYZ Origin { get; }
        public XYZ XVector { get; }
        public XYZ YVector { get; }
        public XYZ FaceNormal { get; }
        public override XYZ Evaluate(UV p) => Origin + XVector * p.U + YVector * p.V;
        public override XYZ ComputeNormal(UV point) => FaceNormal;
        internal override UV ToUV(XYZ point) => new UV((point - Origin).DotProduct(XVector), (point - Origin).DotProduct(YVector));
        internal override GeometryObject Transformed(Transform t) =>
            new PlanarFace(t.OfPoint(Origin), t.OfVector(XVector), t.OfVector(YVector), TransformedMesh(t), MaterialElementId);
    }

    public class CylindricalFace : Face
    {
        private readonly XYZ[] _radius;
        /// <param name="axis">unit axis; V runs along it. <paramref name="radius0"/>/<paramref name="radius1"/>: radius vectors at U = 0 and U = π/2.</param>
        public CylindricalFace(XYZ origin, XYZ axis, XYZ radius0, XYZ radius1, Mesh mesh, ElementId materialId) : base(mesh, materialId)
        {
            Origin = origin; Axis = axis; _radius = new[] { radius0, radius1 };
        }
        public XYZ Origin { get; }
        public XYZ Axis { get; }
        public XYZ get_Radius(int index) => _radius[index];
        public override XYZ Evaluate(UV p) => Origin + _radius[0] * Math.Cos(p.U) + _radius[1] * Math.Sin(p.U) + Axis * p.V;
        public override XYZ ComputeNormal(UV p) => (_radius[0] * Math.Cos(p.U) + _radius[1] * Math.Sin(p.U)).Normalize();
        internal override UV ToUV(XYZ point)
        {
            var d = point - Origin;
            var r0 = _radius[0];
            var r1 = _radius[1];
            return new UV(Math.Atan2(d.DotProduct(r1) / r1.DotProduct(r1), d.DotProduct(r0) / r0.DotProduct(r0)), d.DotProduct(Axis));
        }
        internal override GeometryObject Transformed(Transform t) =>
            new CylindricalFace(t.OfPoint(Origin), t.OfVector(Axis), t.OfVector(_radius[0]), t.OfVector(_radius[1]), TransformedMesh(t), MaterialElementId);
    }

    public class Edge : GeometryObject
    {
        private readonly Curve _curve;
        public Edge(Curve curve) { _curve = curve; }
        public Curve AsCurve() => _curve;
        internal override GeometryObject Transformed(Transform t) => new Edge(_curve?.CreateTransformed(t));
    }

    public abstract class Curve : GeometryObject
    {
        public abstract IList<XYZ> Tessellate();
        public abstract Curve CreateTransformed(Transform transform);
        internal override GeometryObject Transformed(Transform t) => CreateTransformed(t);
        internal override IEnumerable<XYZ> Points() => Tessellate();
    }

    public class Line : Curve
    {
        private readonly XYZ _p0, _p1;
        private Line(XYZ p0, XYZ p1) { _p0 = p0; _p1 = p1; }
        /// <summary>
        /// This stub accepts any two endpoints, including equal ones. Revit's CreateBound throws
        /// when the endpoints are too close together to form a line.
        /// </summary>
        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2) => new Line(endpoint1, endpoint2);
        public override IList<XYZ> Tessellate() => new List<XYZ> { _p0, _p1 };
        public override Curve CreateTransformed(Transform transform) => new Line(transform.OfPoint(_p0), transform.OfPoint(_p1));
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> _curves = new List<Curve>();
        public void Append(Curve curve) => _curves.Add(curve);
        public IEnumerator<Curve> GetEnumerator() => _curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum DistributionOfNormals { AtEachPoint, OnePerFace, OnEachFacet }

    public class Mesh : GeometryObject
    {
        private readonly List<XYZ> _vertices;
        private readonly int[] _indices;
        private readonly List<XYZ> _normals;

        /// <param name="triangleIndices">three vertex indices per triangle, counter-clockwise seen from outside.</param>
        /// <param name="normals">one per vertex (AtEachPoint), one for the whole mesh (OnePerFace), or null (one per triangle, computed).</param>
        public Mesh(IList<XYZ> vertices, IList<int> triangleIndices, IList<XYZ> normals = null)
        {
            _vertices = vertices.ToList();
            _indices = triangleIndices.ToArray();
            _normals = normals?.ToList();
        }
        public IList<XYZ> Vertices => _vertices;
        public int NumTriangles => _indices.Length / 3;
        public ElementId MaterialElementId { get; set; } = ElementId.InvalidElementId;
        public MeshTriangle get_Triangle(int index) => new MeshTriangle(this, index);
        internal int IndexAt(int triangle, int corner) => _indices[triangle * 3 + corner];
        public DistributionOfNormals DistributionOfNormals =>
            _normals == null ? DistributionOfNormals.OnEachFacet
            : _normals.Count == _vertices.Count ? DistributionOfNormals.AtEachPoint : DistributionOfNormals.OnePerFace;
        public IList<XYZ> GetNormals()
        {
            if (_normals != null) return _normals.ToList();
            var list = new List<XYZ>();
            for (int i = 0; i < NumTriangles; i++)
            {
                var t = get_Triangle(i);
                list.Add((t.get_Vertex(1) - t.get_Vertex(0)).CrossProduct(t.get_Vertex(2) - t.get_Vertex(0)).Normalize());
            }
            return list;
        }
        /// <summary>A mirroring transform (negative determinant) swaps corners 1 and 2 of each triangle, so it stays outward-facing.</summary>
        internal override GeometryObject Transformed(Transform t) =>
            new Mesh(_vertices.Select(t.OfPoint).ToList(), t.Determinant < 0 ? _indices.Select((_, i) => _indices[i - i % 3 + (3 - i % 3) % 3]).ToArray() : _indices,
                _normals?.Select(n => t.OfVector(n).Normalize()).ToList()) { MaterialElementId = MaterialElementId };
        internal override IEnumerable<XYZ> Points() => _vertices;
    }

    public class MeshTriangle
    {
        private readonly Mesh _mesh;
        private readonly int _index;
        internal MeshTriangle(Mesh mesh, int index) { _mesh = mesh; _index = index; }
        public uint get_Index(int corner) => (uint)_mesh.IndexAt(_index, corner);
        public XYZ get_Vertex(int corner) => _mesh.Vertices[_mesh.IndexAt(_index, corner)];
    }
}
