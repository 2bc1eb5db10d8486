/*
 * Plain value types for rendering data: queued sprite and cube entries that pair a texture handle
 * with placement, a vertex layout with its matching Direct3D 11 input description, and two
 * constant-buffer layouts for colour, lighting and matrices. They hold no logic, so
 * TextureVertex's byte size and elements must be kept in step by hand.
 */
namespace Solnevex.Dravezo
{
    struct QueuedSprite
    {
        ulong sprite;
        /// <summary>
        /// Chaining to this() zero-initialises every auto-property backing field, which a struct
        /// constructor must do before it can assign those properties.
        /// </summary>
        public QueuedSprite(ulong sprite, int x, int y, int z, int w, int h, float tu, float tv, float tw, float th)
            : this()
        {
            this.sprite = sprite;
            X = x;
            Y = y;
            Z = z;
            Width = w;
            Height = h;
            TextureU = tu;
            TextureV = tv;
            TextureW = tw;
            TextureH = th;
        }
        /// <summary>
        /// Read-only, so the texture handle is fixed at construction, while placement and texture
        /// region stay settable.
        /// </summary>
        public ulong Texture { get { return sprite; } }
        public int X { get; set; }
        public int Y { get; set; }
        public int Z { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public float TextureU { get; set; }
        public float TextureV { get; set; }
        public float TextureW { get; set; }
        public float TextureH { get; set; }
    }
    public struct TextureVertex
    {
        public Vector3 Position;
        public Vector2 TextureCoordinate;

        /// <summary>
        /// 20 bytes is Position (3 floats, 12 bytes) plus TextureCoordinate (2 floats, 8 bytes).
        /// Change it whenever a field is added or resized.
        /// </summary>
        public static int Size { get { return 20; } }
        public static SlimDX.Direct3D11.InputElement[] Elements
        {
            get
            {
                // Formats mirror the fields in order: three floats for Position, two for
                // TextureCoordinate, both read from input slot 0.
                return new[]
                {
                    new SlimDX.Direct3D11.InputElement("POSITION", 0, SlimDX.DXGI.Format.R32G32B32_Float, 0),
                    new SlimDX.Direct3D11.InputElement("TEXCOORD", 0, SlimDX.DXGI.Format.R32G32_Float, 0),
                };
            }
        }
    }
    public struct ColourBuffer
    {
        public Vector4 Colour;
        public Vector4 LightPosition;
        /// <summary>
        /// LightColour (12 bytes) plus LightRange (4 bytes) make 16 bytes, the same as each Vector4
        /// field.
        /// </summary>
        public Vector3 LightColour;
        public float LightRange;
        public Vector4 Ambient;
    }
    public struct MatrixBuffer
    {
        public SlimDX.Matrix World;
        public SlimDX.Matrix ViewProjection;
        public SlimDX.Matrix InvertedViewProjection;
    }
    struct QueuedCube
    {
        public Vector3 Position;
        public ulong Texture;
    }
}
