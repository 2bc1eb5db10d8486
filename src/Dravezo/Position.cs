/*
 * Stores a pair of integer coordinates as a serializable value type; both arguments default to 0,
 * and the copy constructor passes the original's values through the main one.
 */
using System;

namespace Solnevex.Dravezo
{
    [Serializable]
    public struct Position
    {
        private int x;
        private int y;

        public Position(int x = 0, int y = 0)
            : this()
        {
            X = x;
            Y = y;
        }
        public Position(Position original)
            : this(original.X, original.Y)
        { }

        public int X { get { return x; } set { x = value; } }

        public int Y { get { return y; } set { y = value; } }
    }
}
