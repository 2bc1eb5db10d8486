/*
 * A Direct3D 11 vertex of position and RGBA colour, with its byte stride and an input layout
 * listing both fields in order.
 */
namespace Solnevex.Dravezo
{
  using SlimDX.Direct3D11;
  using SlimDX;
  
  public struct ColourVertex 
  {
    public Vector3 Position;
    public Vector4 Colour;
    
    public static int Size 
    {
      get {
        // 12 bytes for the Vector3 plus 16 for the Vector4; must change if fields change.
        return 28;
      }
    }
    
    public static InputElement[] Elements {
      get {
        return new InputElement[] {new InputElement( "POSITION", 0, SlimDX.DXGI.Format.R32G32B32_Float , 0 ), new InputElement( "COLOR", 0, SlimDX.DXGI.Format.R32G32B32A32_Float, 0 )};
      }
      
    }
  }
}
