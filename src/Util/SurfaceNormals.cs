using System;
using System.Collections.Generic;

namespace RevitLiteShare.Util
{
    /// <summary>
    /// Vertex normals for the GLB. Normals are 3 floats per vertex or none; an all-zero triple
    /// means "no normal" for that vertex.
    /// </summary>
    public static class SurfaceNormals
    {
        private const double Tiny = 1e-20;

        /// <summary>
        /// Null when the part has no normal at all. Otherwise every normal comes back unit length,
        /// and each missing one is the area-weighted normal of the triangles using the vertex.
        /// </summary>
        public static float[] Complete(List<float> vertices, List<int> indices, List<float> normals)
        {
            if (vertices == null || normals == null || normals.Count == 0) return null;
            int count = vertices.Count / 3;
            var result = new float[count * 3];
            var missing = new bool[count];
            bool any = false, gaps = false;
            for (int v = 0; v < count; v++)
            {
                int i = v * 3;
                double x = 0, y = 0, z = 0;
                if (i + 2 < normals.Count) { x = normals[i]; y = normals[i + 1]; z = normals[i + 2]; }
                if (Store(result, i, x, y, z)) any = true;
                else missing[v] = gaps = true;
            }
            if (!any) return null;
            if (!gaps) return result;

            var sum = new double[count * 3];
            if (indices != null)
            {
                for (int t = 0; t + 2 < indices.Count; t += 3)
                {
                    int a = indices[t], b = indices[t + 1], c = indices[t + 2];
                    if ((uint)a >= count || (uint)b >= count || (uint)c >= count) continue;
                    if (!missing[a] && !missing[b] && !missing[c]) continue;
                    double ux = vertices[b * 3] - vertices[a * 3], uy = vertices[b * 3 + 1] - vertices[a * 3 + 1], uz = vertices[b * 3 + 2] - vertices[a * 3 + 2];
                    double wx = vertices[c * 3] - vertices[a * 3], wy = vertices[c * 3 + 1] - vertices[a * 3 + 1], wz = vertices[c * 3 + 2] - vertices[a * 3 + 2];
                    double nx = uy * wz - uz * wy, ny = uz * wx - ux * wz, nz = ux * wy - uy * wx;
                    foreach (int v in new[] { a, b, c })
                    {
                        sum[v * 3] += nx; sum[v * 3 + 1] += ny; sum[v * 3 + 2] += nz;
                    }
                }
            }
            for (int v = 0; v < count; v++)
            {
                // A vertex no usable triangle touches gets +Z, since glTF needs unit normals.
                if (missing[v] && !Store(result, v * 3, sum[v * 3], sum[v * 3 + 1], sum[v * 3 + 2]))
                    result[v * 3 + 2] = 1f;
            }
            return result;
        }

        /// <summary>
        /// The unit normal of a circular cylinder at point p: the part of p - origin at right
        /// angles to the axis, times the sign (+1 outward, -1 inward). Zero on the axis.
        /// </summary>
        public static void Cylinder(double px, double py, double pz, double ox, double oy, double oz,
            double ax, double ay, double az, double sign, out double nx, out double ny, out double nz)
        {
            nx = ny = nz = 0;
            double dx = px - ox, dy = py - oy, dz = pz - oz;
            double aa = ax * ax + ay * ay + az * az;
            if (aa < Tiny) return;
            double t = (dx * ax + dy * ay + dz * az) / aa;
            double rx = dx - t * ax, ry = dy - t * ay, rz = dz - t * az;
            double length = Math.Sqrt(rx * rx + ry * ry + rz * rz);
            if (length < 1e-12) return;
            double s = sign < 0 ? -1.0 : 1.0;
            nx = s * rx / length; ny = s * ry / length; nz = s * rz / length;
        }

        private static bool Store(float[] target, int i, double x, double y, double z)
        {
            double length = Math.Sqrt(x * x + y * y + z * z);
            if (!(length > 1e-10) || double.IsInfinity(length)) return false;
            target[i] = (float)(x / length); target[i + 1] = (float)(y / length); target[i + 2] = (float)(z / length);
            return true;
        }

        /// <summary>Rotates normals by a basis given as its three axis vectors.</summary>
        public sealed class Transform
        {
            private readonly double _xx, _xy, _xz, _yx, _yy, _yz, _zx, _zy, _zz;

            public Transform(double xx, double xy, double xz, double yx, double yy, double yz, double zx, double zy, double zz)
            {
                _xx = xx; _xy = xy; _xz = xz; _yx = yx; _yy = yy; _yz = yz; _zx = zx; _zy = zy; _zz = zz;
            }

            /// <summary>n' = basisX·x + basisY·y + basisZ·z, scaled back to unit length.</summary>
            public void Apply(ref double x, ref double y, ref double z)
            {
                double nx = _xx * x + _yx * y + _zx * z;
                double ny = _xy * x + _yy * y + _zy * z;
                double nz = _xz * x + _yz * y + _zz * z;
                double length = Math.Sqrt(nx * nx + ny * ny + nz * nz);
                if (length < 1e-20) { x = y = z = 0; return; }
                x = nx / length; y = ny / length; z = nz / length;
            }
        }
    }
}
