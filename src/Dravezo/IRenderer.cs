/*
 * Declares the contract the game renders through. World, view and projection matrices and an
 * ambient colour are read and written as properties. A frame is bracketed by BeginScene and
 * EndScene. Sprites and shaders are created from file names and come back as 64-bit handles.
 */
namespace Solnevex.Dravezo
{
    using System;
    using SlimDX;

    /// <summary>
    /// What the game asks of its renderer.
    /// </summary>
    public interface IRenderer
    {
        Matrix WorldMatrix { get; set; }
        Matrix ViewMatrix { get; set; }
        Matrix ProjectionMatrix { get; set; }
        Vector4 Ambient { get; set; }

        void BeginScene();
        bool EndScene(byte[] userInterfaceBitmap);
        void Flush();
        void SetDeferredRenderTargets();
        void SetAccumulationRenderTargets();
        void ClearGeometryBuffer();
        void PointLight(Vector3 position, Vector3 colour, float range);
        void RenderCube(float x, float y, float z, UInt64 texture);
        UInt64 CreateSprite(string textureFile, bool isLit);
        UInt64 LoadVertexShader(string fileName, Type vertexType, string entry);
        UInt64 LoadPixelShader(string fileName, string entry);
    }
}
