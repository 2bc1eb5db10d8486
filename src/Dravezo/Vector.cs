/*
 * Defines two-, three- and four-component float vectors. Only Vector3 has arithmetic: addition,
 * subtraction, negation and normalising, each returning a new value and leaving its operands
 * unchanged.
 */
using System;

namespace Solnevex.Dravezo
{
    /// <summary>
    /// Plain float fields only: the renderer writes these structs into GPU buffers by size.
    /// </summary>
    [Serializable]
    public struct Vector2
    {
        public float X;
        public float Y;

        public Vector2(float x, float y)
        {
            X = x;
            Y = y;
        }
    }

    [Serializable]
    public struct Vector3
    {
        /// <summary>
        /// In a struct, declaration order is memory order, so a Vector3 takes 12 bytes laid out as
        /// X, Y, Z.
        /// </summary>
        public float X;
        public float Y;
        public float Z;

        public Vector3(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Vector3(Vector3 original)
            : this(original.X, original.Y, original.Z)
        { }

        /// <summary>
        /// The unit vector in the same direction.
        /// </summary>
        public Vector3 Normalise()
        {
            // For (3, 0, 4) the length is 5 and the result is (0.6, 0, 0.8). A zero vector has
            // length 0, so every component becomes NaN.
            float length = (float)Math.Sqrt(X * X + Y * Y + Z * Z);
            return new Vector3(X / length, Y / length, Z / length);
        }

        public static Vector3 operator +(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        }

        public static Vector3 operator -(Vector3 a, Vector3 b)
        {
            return new Vector3(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        }

        public static Vector3 operator -(Vector3 a)
        {
            return new Vector3(-a.X, -a.Y, -a.Z);
        }
    }

    [Serializable]
    public struct Vector4
    {
        public float X;
        public float Y;
        public float Z;
        public float W;

        public Vector4(float x, float y, float z)
            : this(x, y, z, 0)
        { }

        public Vector4(float x, float y, float z, float w)
        {
            X = x;
            Y = y;
            Z = z;
            W = w;
        }
    }
}
