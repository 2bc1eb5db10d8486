/*
 * Defines a terrain vertex and its Direct3D 11 input layout: per-vertex data comes from buffer
 * slot 0, and a per-instance position comes from slot 1.
 */
using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;

using Resource = SlimDX.Direct3D11.Resource;
using Device = SlimDX.Direct3D11.Device;

namespace Solnevex.Dravezo
{
  public struct TerrainVertex
  {
    public Vector3 Position;
    public Vector3 Normal;
    public Vector2 TextureCoordinate;

    public static int Size {
      // Eight floats (3+3+2) make a 32-byte stride.
      get { return sizeof (float) * 8; }
    }

    public static InputElement[] Elements
    {
      get {
        var elements = new InputElement[4];
        elements[ 0 ] = new SlimDX.Direct3D11.InputElement( "POSITION", 0, Format.R32G32B32_Float, 0 );
        elements[ 1 ] = new SlimDX.Direct3D11.InputElement( "NORMAL", 0, Format.R32G32B32_Float, sizeof (float) * 3, 0 );
        elements[ 2 ] = new SlimDX.Direct3D11.InputElement( "TEXCOORD", 0, Format.R32G32_Float, sizeof (float) * 6, 0 );
        // Reads slot 1 at offset 0 and advances once per instance instead of once per vertex.
        elements[ 3 ] = new SlimDX.Direct3D11.InputElement( "INSTANCEPOSITION", 0, Format.R32G32B32_Float, 0, 1, InputClassification.PerInstanceData, 1 );
        return elements;
      }
    }
  }
}
