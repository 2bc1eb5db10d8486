// Stand-in for SlimDX: Matrix, Vector3 and Color4 with real left-handed, row-vector Direct3D math.
using System;
using System.Runtime.InteropServices;

namespace SlimDX
{
    /// <summary>A 3D vector of three floats.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Vector3
    {
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>Returns the vector scaled to length 1; a zero vector is returned unchanged.</summary>
        public static Vector3 Normalize(Vector3 vector)
        {
            float length = (float)Math.Sqrt(Dot(vector, vector));
            if (length == 0.0f)
            {
                return vector;
            }

            return new Vector3(vector.X / length, vector.Y / length, vector.Z / length);
        }

        internal static float Dot(Vector3 a, Vector3 b)
        {
            return (a.X * b.X) + (a.Y * b.Y) + (a.Z * b.Z);
        }

        internal static Vector3 Cross(Vector3 a, Vector3 b)
        {
            return new Vector3((a.Y * b.Z) - (a.Z * b.Y), (a.Z * b.X) - (a.X * b.Z), (a.X * b.Y) - (a.Y * b.X));
        }
    }

    /// <summary>A colour of four floats; the constructors take red, green, blue and then alpha.</summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Color4
    {
        public float Red;
        public float Green;
        public float Blue;
        public float Alpha;

        /// <summary>An opaque colour: alpha is 1.</summary>
        public Color4(float red, float green, float blue)
            : this(red, green, blue, 1.0f)
        {
        }

        public Color4(float red, float green, float blue, float alpha)
        {
            Red = red;
            Green = green;
            Blue = blue;
            Alpha = alpha;
        }
    }

    /// <summary>
    /// A row-major 4x4 matrix of 16 floats (64 bytes). Vectors are rows multiplied on the left,
    /// so A * B applies A first, and the translation sits in M41, M42 and M43.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct Matrix
    {
        public float M11, M12, M13, M14;
        public float M21, M22, M23, M24;
        public float M31, M32, M33, M34;
        public float M41, M42, M43, M44;

        public static Matrix Identity
        {
            get { return new Matrix { M11 = 1.0f, M22 = 1.0f, M33 = 1.0f, M44 = 1.0f }; }
        }

        public static Matrix operator *(Matrix a, Matrix b)
        {
            float[] x = a.ToArray();
            float[] y = b.ToArray();
            float[] r = new float[16];

            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    float sum = 0.0f;
                    for (int k = 0; k < 4; k++)
                    {
                        sum += x[(row * 4) + k] * y[(k * 4) + column];
                    }

                    r[(row * 4) + column] = sum;
                }
            }

            return FromArray(r);
        }

        public static Matrix Transpose(Matrix matrix)
        {
            float[] m = matrix.ToArray();
            float[] r = new float[16];

            for (int row = 0; row < 4; row++)
            {
                for (int column = 0; column < 4; column++)
                {
                    r[(column * 4) + row] = m[(row * 4) + column];
                }
            }

            return FromArray(r);
        }

        /// <summary>
        /// The inverse by cofactors. A singular matrix has no inverse; its result holds infinities
        /// or NaNs, as a division by a zero determinant gives.
        /// </summary>
        public static Matrix Invert(Matrix matrix)
        {
            float[] m = matrix.ToArray();
            float[] inv = new float[16];

            inv[0] = m[5] * m[10] * m[15] - m[5] * m[11] * m[14] - m[9] * m[6] * m[15] + m[9] * m[7] * m[14] + m[13] * m[6] * m[11] - m[13] * m[7] * m[10];
            inv[4] = -m[4] * m[10] * m[15] + m[4] * m[11] * m[14] + m[8] * m[6] * m[15] - m[8] * m[7] * m[14] - m[12] * m[6] * m[11] + m[12] * m[7] * m[10];
            inv[8] = m[4] * m[9] * m[15] - m[4] * m[11] * m[13] - m[8] * m[5] * m[15] + m[8] * m[7] * m[13] + m[12] * m[5] * m[11] - m[12] * m[7] * m[9];
            inv[12] = -m[4] * m[9] * m[14] + m[4] * m[10] * m[13] + m[8] * m[5] * m[14] - m[8] * m[6] * m[13] - m[12] * m[5] * m[10] + m[12] * m[6] * m[9];
            inv[1] = -m[1] * m[10] * m[15] + m[1] * m[11] * m[14] + m[9] * m[2] * m[15] - m[9] * m[3] * m[14] - m[13] * m[2] * m[11] + m[13] * m[3] * m[10];
            inv[5] = m[0] * m[10] * m[15] - m[0] * m[11] * m[14] - m[8] * m[2] * m[15] + m[8] * m[3] * m[14] + m[12] * m[2] * m[11] - m[12] * m[3] * m[10];
            inv[9] = -m[0] * m[9] * m[15] + m[0] * m[11] * m[13] + m[8] * m[1] * m[15] - m[8] * m[3] * m[13] - m[12] * m[1] * m[11] + m[12] * m[3] * m[9];
            inv[13] = m[0] * m[9] * m[14] - m[0] * m[10] * m[13] - m[8] * m[1] * m[14] + m[8] * m[2] * m[13] + m[12] * m[1] * m[10] - m[12] * m[2] * m[9];
            inv[2] = m[1] * m[6] * m[15] - m[1] * m[7] * m[14] - m[5] * m[2] * m[15] + m[5] * m[3] * m[14] + m[13] * m[2] * m[7] - m[13] * m[3] * m[6];
            inv[6] = -m[0] * m[6] * m[15] + m[0] * m[7] * m[14] + m[4] * m[2] * m[15] - m[4] * m[3] * m[14] - m[12] * m[2] * m[7] + m[12] * m[3] * m[6];
            inv[10] = m[0] * m[5] * m[15] - m[0] * m[7] * m[13] - m[4] * m[1] * m[15] + m[4] * m[3] * m[13] + m[12] * m[1] * m[7] - m[12] * m[3] * m[5];
            inv[14] = -m[0] * m[5] * m[14] + m[0] * m[6] * m[13] + m[4] * m[1] * m[14] - m[4] * m[2] * m[13] - m[12] * m[1] * m[6] + m[12] * m[2] * m[5];
            inv[3] = -m[1] * m[6] * m[11] + m[1] * m[7] * m[10] + m[5] * m[2] * m[11] - m[5] * m[3] * m[10] - m[9] * m[2] * m[7] + m[9] * m[3] * m[6];
            inv[7] = m[0] * m[6] * m[11] - m[0] * m[7] * m[10] - m[4] * m[2] * m[11] + m[4] * m[3] * m[10] + m[8] * m[2] * m[7] - m[8] * m[3] * m[6];
            inv[11] = -m[0] * m[5] * m[11] + m[0] * m[7] * m[9] + m[4] * m[1] * m[11] - m[4] * m[3] * m[9] - m[8] * m[1] * m[7] + m[8] * m[3] * m[5];
            inv[15] = m[0] * m[5] * m[10] - m[0] * m[6] * m[9] - m[4] * m[1] * m[10] + m[4] * m[2] * m[9] + m[8] * m[1] * m[6] - m[8] * m[2] * m[5];

            float determinant = (m[0] * inv[0]) + (m[1] * inv[4]) + (m[2] * inv[8]) + (m[3] * inv[12]);
            float scale = 1.0f / determinant;

            for (int i = 0; i < 16; i++)
            {
                inv[i] *= scale;
            }

            return FromArray(inv);
        }

        public static Matrix Scaling(float x, float y, float z)
        {
            return new Matrix { M11 = x, M22 = y, M33 = z, M44 = 1.0f };
        }

        public static Matrix Translation(float x, float y, float z)
        {
            Matrix result = Identity;
            result.M41 = x;
            result.M42 = y;
            result.M43 = z;
            return result;
        }

        /// <summary>A left-handed view matrix looking from eye toward target.</summary>
        public static Matrix LookAtLH(Vector3 eye, Vector3 target, Vector3 up)
        {
            Vector3 zAxis = Vector3.Normalize(new Vector3(target.X - eye.X, target.Y - eye.Y, target.Z - eye.Z));
            Vector3 xAxis = Vector3.Normalize(Vector3.Cross(up, zAxis));
            Vector3 yAxis = Vector3.Cross(zAxis, xAxis);

            return new Matrix
            {
                M11 = xAxis.X, M12 = yAxis.X, M13 = zAxis.X,
                M21 = xAxis.Y, M22 = yAxis.Y, M23 = zAxis.Y,
                M31 = xAxis.Z, M32 = yAxis.Z, M33 = zAxis.Z,
                M41 = -Vector3.Dot(xAxis, eye), M42 = -Vector3.Dot(yAxis, eye), M43 = -Vector3.Dot(zAxis, eye),
                M44 = 1.0f
            };
        }

        /// <summary>A left-handed perspective projection; depth maps znear to 0 and zfar to 1.</summary>
        public static Matrix PerspectiveFovLH(float fov, float aspect, float znear, float zfar)
        {
            float yScale = (float)(1.0 / Math.Tan(fov * 0.5));
            float xScale = yScale / aspect;

            return new Matrix
            {
                M11 = xScale,
                M22 = yScale,
                M33 = zfar / (zfar - znear),
                M34 = 1.0f,
                M43 = -znear * zfar / (zfar - znear)
            };
        }

        /// <summary>A left-handed orthographic projection of the given box onto x, y in -1..1 and z in 0..1.</summary>
        public static Matrix OrthoOffCenterLH(float left, float right, float bottom, float top, float znear, float zfar)
        {
            return new Matrix
            {
                M11 = 2.0f / (right - left),
                M22 = 2.0f / (top - bottom),
                M33 = 1.0f / (zfar - znear),
                M41 = (left + right) / (left - right),
                M42 = (top + bottom) / (bottom - top),
                M43 = znear / (znear - zfar),
                M44 = 1.0f
            };
        }

        float[] ToArray()
        {
            return new[] { M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44 };
        }

        static Matrix FromArray(float[] m)
        {
            return new Matrix
            {
                M11 = m[0], M12 = m[1], M13 = m[2], M14 = m[3],
                M21 = m[4], M22 = m[5], M23 = m[6], M24 = m[7],
                M31 = m[8], M32 = m[9], M33 = m[10], M34 = m[11],
                M41 = m[12], M42 = m[13], M43 = m[14], M44 = m[15]
            };
        }
    }
}
