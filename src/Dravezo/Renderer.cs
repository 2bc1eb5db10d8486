using System;
using System.IO;
using System.Diagnostics;
using System.Drawing;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Reflection;

using SlimDX;
using SlimDX.Direct3D11;
using SlimDX.DXGI;
using SlimDX.D3DCompiler;
using SlimDX.Windows;

using Buffer = SlimDX.Direct3D11.Buffer;
using MapFlags = SlimDX.Direct3D11.MapFlags;
using Device = SlimDX.Direct3D11.Device;
using System.Windows.Forms;
using Solnevex.Utilities;

namespace Solnevex.Dravezo
{
    /// <summary>
    /// Implements IRenderer over the objects it creates; Dispose releases them in reverse
    /// dependency order, with the device released last.
    /// </summary>
    public class Renderer : IRenderer, IDisposable
    {
        #region Data Structures

        /// <summary>
        /// Describes one loaded texture as stored in spriteTextures; being a struct, a lookup
        /// returns a copy, so changing a field of the returned value does not alter the stored
        /// entry.
        /// </summary>
        public struct SpriteTexture
        {
            /// <summary>
            /// Key under which the texture is stored in spriteTextures, taken from
            /// nextSpriteTextureId when the file is first loaded; RenderSprite, RenderCube and
            /// GetSpriteSize take this value.
            /// </summary>
            public UInt64 Identifier { get; set; }
            /// <summary>
            /// Shader view over the loaded texture, bound to pixel-shader slot 0 when its sprite
            /// batch or cube batch is drawn; null for a file that failed to load.
            /// </summary>
            public SlimDX.Direct3D11.ShaderResourceView Texture { get; set; }
            /// <summary>
            /// Pixel size of the source texture, which the short RenderSprite overload uses as the
            /// on-screen size; zero when loading failed.
            /// </summary>
            public int Width { get; set; }
            public int Height { get; set; }
            /// <summary>
            /// Chooses lightingBuffer (true) or unlitBuffer (false) as the colour constants for
            /// this texture's sprite batch; it is fixed by the first CreateSprite call for the
            /// file.
            /// </summary>
            public bool IsLit { get; set; }
        }

        #endregion

        #region Data Members

        #region Deferred Renderer
        /// <summary>
        /// Render targets of the geometry pass, each a view of geometryTextures at the same index;
        /// SetDeferredRenderTargets binds all three together.
        /// </summary>
        RenderTargetView[] geometryBuffers;
        /// <summary>
        /// Backing textures of the geometry targets; the lighting methods read entries 0, 1 and 2
        /// at pixel-shader slots 0, 1 and 2, and EndScene reads entry 0.
        /// </summary>
        Texture2D[] geometryTextures;

        /// <summary>
        /// Two lighting targets, cleared to transparent black before lights are summed into them;
        /// EndScene reads their textures at pixel-shader slots 1 and 2.
        /// </summary>
        RenderTargetView[] accumulationBuffers;
        Texture2D[] accumulationTextures;
        /// <summary>
        /// Additive blend (One + One on colour and alpha) used while lights accumulate, so two
        /// lights adding 0.3 and 0.4 to a texel leave 0.7.
        /// </summary>
        BlendState accumulationBlendState;

        /// <summary>
        /// Depth-stencil view for the deferred targets, separate from the back buffer's
        /// depthStencilView; it keeps the geometry pass depth for the light passes to test against.
        /// </summary>
        DepthStencilView deferredDepthView;

        /// <summary>
        /// Identifiers into vertexShaders and pixelShaders for Atmosphere.fx, filled by
        /// InitialiseDeferredRenderer; vertex and pixel identifiers come from separate counters.
        /// </summary>
        UInt64 atmosphereVertexShaderId;
        UInt64 atmospherePixelShaderId;

        /// <summary>
        /// Shaders that ClearGeometryBuffer draws as a full-screen quad to reset whatever targets
        /// are bound.
        /// </summary>
        UInt64 clearVertexShaderId;
        UInt64 clearPixelShaderId;

        /// <summary>
        /// Shaders for the geometry pass, made active by SetDeferredRenderTargets.
        /// </summary>
        UInt64 geometryBufferVertexShader;
        UInt64 geometryBufferPixelShader;

        /// <summary>
        /// Shaders for the full-screen directional light pass run by DirectionalLight.
        /// </summary>
        UInt64 directionalLightVertexShader;
        UInt64 directionalLightPixelShader;

        /// <summary>
        /// Shaders for the two sphere passes run by PointLight.
        /// </summary>
        UInt64 pointLightVertexShader;
        UInt64 pointLightPixelShader;

        /// <summary>
        /// Shaders EndScene uses to composite the deferred textures onto the back buffer.
        /// </summary>
        UInt64 postProcessVertexShader;
        UInt64 postProcessPixelShader;
        #endregion

        #region Active Shaders

        /// <summary>
        /// Compiled by CompileShaders from Assets/Shaders/terrain.fx with the TerrainVertex layout,
        /// and released in Dispose.
        /// </summary>
        VertexShader terrainVertexShader;
        PixelShader terrainPixelShader;

        /// <summary>
        /// Shaders from Assets/Shaders/texture.fx, bound directly rather than through SetShaders by
        /// RenderSpriteQueue and RenderUserInterface; both stay null until InitialiseScene runs
        /// CompileShaders.
        /// </summary>
        VertexShader spriteVertexShader;
        PixelShader spritePixelShader;

        PixelShader indoorPixelShader;

        /// <summary>
        /// Layouts built from each vertex type's Elements matched against the compiled shader's
        /// input signature; spriteInputLayout describes TextureVertex data.
        /// </summary>
        InputLayout spriteInputLayout;
        InputLayout terrainInputLayout;

        #region Environment Rendering
        /// <summary>
        /// Six vertices making two triangles of a 16 by 16 square at z = 0, created by
        /// InitialiseScene.
        /// </summary>
        Buffer colourVertexBuffer;

        /// <summary>
        /// Shaders and layout from Assets/Shaders/colour.fx using the ColourVertex elements.
        /// </summary>
        VertexShader colourVertexShader;
        PixelShader colourPixelShader;
        InputLayout colourInputLayout;
        #endregion

        #endregion

        /// <summary>
        /// Compile targets for every shader built in this class; CreateDeviceAndSwapChain lowers
        /// them to the level_9 profiles on feature levels 9_1, 9_2 and 9_3, and any other level
        /// keeps shader model 4.0.
        /// </summary>
        string vertexShaderProfile = "vs_4_0";
        string pixelShaderProfile = "ps_4_0";

        /// <summary>
        /// Constant buffer with the layout of matrixBuffer, bound to vertex-shader slot 0; each
        /// draw path rewrites it with UpdateSubresource before drawing.
        /// </summary>
        Buffer matrixConstantBuffer;
        /// <summary>
        /// Constant buffer sized to lightingBuffer, bound to pixel-shader slot 1 and filled from
        /// lightingBuffer or unlitBuffer before a draw.
        /// </summary>
        Buffer colourConstantBuffer;

        /// <summary>
        /// Next identifier to try for a new shader; the load methods skip identifiers already
        /// present, then move the counter past the one they store.
        /// </summary>
        UInt64 nextVertexShaderId;
        UInt64 nextPixelShaderId;

        /// <summary>
        /// Compiled vertex shaders reachable by identifier or by source path; the path key makes a
        /// second load of the same file return the first identifier, even if a different entry
        /// point or vertex type is passed.
        /// </summary>
        MultiKeyDictionary<UInt64, string, VertexShader> vertexShaders = new MultiKeyDictionary<UInt64, string, VertexShader>();
        /// <summary>
        /// Input layout of each vertex shader under the same identifier, so SetShaders can pair
        /// them.
        /// </summary>
        Dictionary<UInt64, InputLayout> vertexLayouts = new Dictionary<UInt64, InputLayout>();
        /// <summary>
        /// Compiled pixel shaders by identifier or source path, with the same reuse rule as
        /// vertexShaders.
        /// </summary>
        MultiKeyDictionary<UInt64, string, PixelShader> pixelShaders = new MultiKeyDictionary<UInt64, string, PixelShader>();

        /// <summary>
        /// Identifiers of the active shaders; UInt64.MaxValue marks none chosen yet, and code that
        /// saves and restores them then passes that value back to SetShaders, which finds no such
        /// shader and leaves the current ones as they are.
        /// </summary>
        UInt64 vertexShaderId = UInt64.MaxValue;
        UInt64 pixelShaderId = UInt64.MaxValue;

        /// <summary>
        /// Colour that BeginScene clears the back buffer to; read and written as a Vector4 through
        /// ClearColour.
        /// </summary>
        SlimDX.Color4 clearColour = new Color4(0.0f, 0.0f, 0.0f);

        /// <summary>
        /// Created by CreateDeviceAndSwapChain; the constructor throws if that fails, so the other
        /// members can rely on the device and swap chain existing.
        /// </summary>
        Device device;
        SwapChain swapChain;
        /// <summary>
        /// View over swap-chain buffer 0, the target SetDefaultRenderTarget binds and EndScene
        /// presents.
        /// </summary>
        RenderTargetView renderView;
        DepthStencilView depthStencilView;
        Texture2D depthStencil;

        /// <summary>
        /// Loaded from Assets/Textures/player.png by InitialiseScene and released in Dispose.
        /// </summary>
        ShaderResourceView textureResource;
        Texture2D playerTexture;

        /// <summary>
        /// Point filtering, bound at pixel-shader sampler slot 0 by each draw path, with trilinear
        /// filtering at slot 1; both clamp texture coordinates outside [0, 1].
        /// </summary>
        SamplerState pointSampler;
        SamplerState linearSampler;

        /// <summary>
        /// CPU copy of the transformation constants shared by all draw paths; each path overwrites
        /// the fields it needs, and any field it leaves, such as InvertedViewProjection in
        /// RenderQuad, keeps the last value written.
        /// </summary>
        MatrixBuffer matrixBuffer = new MatrixBuffer();

        /// <summary>
        /// Colour constants for lit drawing: the Light and Ambient properties write into it, and
        /// RenderQuad, RenderSphere, RenderSky, RenderCubeQueue and lit sprite batches upload it.
        /// </summary>
        ColourBuffer lightingBuffer = new ColourBuffer()
        {
            Ambient = new Vector4(1.0f, 1.0f, 1.0f, 1.0f)
		};

        /// <summary>
        /// Colour constants for unlit sprites and the interface overlay; no member here changes it,
        /// so its ambient stays (1, 1, 1, 1).
        /// </summary>
        ColourBuffer unlitBuffer = new ColourBuffer()
        {
            Ambient = new Vector4(1.0f, 1.0f, 1.0f, 1.0f)
        };

        /// <summary>
        /// Dynamic 800 by 600 R8G8B8A8 texture that RenderUserInterface refills from the caller's
        /// bitmap, viewed through userInterfaceResource.
        /// </summary>
        Texture2D userInterfaceTexture;
        ShaderResourceView userInterfaceResource;

        #region Instancing Sprites
        /// <summary>
        /// Cubes queued by RenderCube, grouped by sprite texture identifier so that each group is
        /// one instanced draw; BeginScene removes all groups.
        /// </summary>
        Dictionary<UInt64, List<QueuedCube>> cubeList = new Dictionary<UInt64, List<QueuedCube>>();
        #endregion

        #region User Interface Rendering
        /// <summary>
        /// Loaded textures reachable by identifier or by file path; CreateSprite uses the path to
        /// hand back an existing identifier.
        /// </summary>
        MultiKeyDictionary<UInt64, string, Renderer.SpriteTexture> spriteTextures = new MultiKeyDictionary<UInt64, string, SpriteTexture>();

        /// <summary>
        /// Sprites queued by RenderSprite per texture identifier; BeginScene empties the lists but
        /// keeps their keys, which is why RenderSpriteQueue skips empty lists.
        /// </summary>
        Dictionary<UInt64, List<QueuedSprite>> spriteQueue = new Dictionary<UInt64, List<QueuedSprite>>();
        #endregion

        #region Debug Sphere Rendering

        /// <summary>
        /// Window whose client size sets the swap chain, both depth buffers, the deferred textures,
        /// the viewport and the interface quad.
        /// </summary>
        Form window;
        /// <summary>
        /// Unit sphere mesh built once by GenerateSphere and shared by RenderSphere and RenderSky.
        /// </summary>
        Buffer sphereVertices;
        Buffer sphereIndices;

        #endregion

        /// <summary>
        /// Identifier for the next new sprite texture; it starts at zero, so the first file loaded
        /// is the texture RenderSphere binds.
        /// </summary>
        UInt64 nextSpriteTextureId;
        /// <summary>
        /// Dynamic vertex buffer shared by cube, sprite and interface drawing; it is replaced only
        /// when a draw needs more bytes than it holds and is otherwise rewritten with WriteDiscard,
        /// so it grows to the largest batch seen and never shrinks.
        /// </summary>
        Buffer spriteVertexBuffer;

        #endregion

        #region Rendering Methods

        /// <summary>
        /// Sets the default output merger state.
        /// </summary>
        public void SetDefaultRenderTarget()
        {
            // Binds the back buffer with its depth-stencil view; a null blend state restores the
            // device default of no blending.
            device.ImmediateContext.OutputMerger.SetTargets(depthStencilView, renderView);
            device.ImmediateContext.OutputMerger.BlendState = null;
        }

        /// <summary>
        /// Sets the output merger state for the deferred renderer.
        /// </summary>
        public void SetDeferredRenderTargets()
        {
            // The three geometry targets share the deferred depth view; blending is off so
            // geometry overwrites the targets instead of adding to them.
            device.ImmediateContext.OutputMerger.SetTargets(deferredDepthView, geometryBuffers);
            device.ImmediateContext.OutputMerger.BlendState = null;

            // The geometry shaders are chosen before the clear so ClearGeometryBuffer saves them
            // and restores them, leaving them active when this method returns.
            SetShaders(geometryBufferVertexShader, geometryBufferPixelShader);

            ClearGeometryBuffer();
        }

        /// <summary>
        /// Binds the two accumulation targets over the deferred depth, clears them and turns on
        /// additive blending, so lights drawn afterwards are summed into both targets.
        /// </summary>
        public void SetAccumulationRenderTargets()
        {
            // Keeping the deferred depth view bound lets the light volumes in PointLight test
            // against the depth and stencil written by the geometry pass.
            device.ImmediateContext.OutputMerger.SetTargets(deferredDepthView, accumulationBuffers);
            ClearAccumulationBuffers();

            // Because IndependentBlendEnable is false in this state, its target 0 settings apply
            // to both bound targets.
            device.ImmediateContext.OutputMerger.BlendState = accumulationBlendState;
        }


        /// <summary>
        /// Clears the geometry buffer and lighting accumulation buffers.
        /// </summary>
        public void ClearGeometryBuffer()
        {
            // The active identifiers are saved because the clear needs shaders of its own.
            UInt64 currentVertexShaderId = vertexShaderId;
            UInt64 currentPixelShaderId = pixelShaderId;

            // If the clear shaders are missing, nothing is cleared, not even depth, and the
            // caller's shaders stay active.
            if (!SetShaders(clearVertexShaderId, clearPixelShaderId))
            {
                return;
            }

            // The clear quad writes to whatever targets are bound. When called from
            // SetDeferredRenderTargets, these are the three geometry buffers.
            RenderQuad();

            // Depth resets to 1.0, the far value, and stencil to 0 ready for the geometry and
            // light passes.
            Device.ImmediateContext.ClearDepthStencilView(deferredDepthView, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, 1.0f, 0);
            // Both accumulation targets are cleared to zero in every channel, the starting value
            // for additive light accumulation.
            device.ImmediateContext.ClearRenderTargetView(accumulationBuffers[0], new Color4(0.0f, 0.0f, 0.0f, 0.0f));
            device.ImmediateContext.ClearRenderTargetView(accumulationBuffers[1], new Color4(0.0f, 0.0f, 0.0f, 0.0f));

            // The shaders saved on entry are restored, so SetDeferredRenderTargets leaves the
            // geometry buffer shaders active. If none were set yet, the identifiers are
            // UInt64.MaxValue and SetShaders returns false.
            SetShaders(currentVertexShaderId, currentPixelShaderId);
        }

        /// <summary>
        /// Performs deferred lighting using a directional light.
        /// </summary>
        /// <param name="position">The position the light shines from</param>
        /// <param name="colour">The light's colour</param>
        public void DirectionalLight(Vector3 position, Vector3 colour)
        {
            // Selects the directional light shaders; they stay active after the call.
            SetShaders(directionalLightVertexShader, directionalLightPixelShader);

            // The shader receives the direction the light travels, the reverse of the normalised
            // position: a light placed at (0, 10, 0) gives (0, -1, 0).
            Vector3 lightDirection = -position.Normalise();
            LightPosition = new Vector4(lightDirection.X, lightDirection.Y, lightDirection.Z);
            // LightPosition and LightColour write into lightingBuffer, which RenderQuad uploads to
            // the colour constant buffer before it draws.
            LightColour = colour;

            // Each geometry texture gets a fresh view for this call, and each view is disposed
            // when its using block closes.
            using (SlimDX.Direct3D11.ShaderResourceView position2D = new ShaderResourceView(Device, geometryTextures[0]))
            {
                Device.ImmediateContext.PixelShader.SetShaderResource(position2D, 0);

                using (SlimDX.Direct3D11.ShaderResourceView normal2D = new ShaderResourceView(Device, geometryTextures[1]))
                {
                    Device.ImmediateContext.PixelShader.SetShaderResource(normal2D, 1);

                    using (SlimDX.Direct3D11.ShaderResourceView diffuse2D = new ShaderResourceView(Device, geometryTextures[2]))
                    {
                        Device.ImmediateContext.PixelShader.SetShaderResource(diffuse2D, 2);

                        // The full-screen quad runs the light shader once per pixel; with the
                        // accumulation targets and their additive blend bound, this light adds to
                        // the ones drawn before it.
                        RenderQuad();
                    }
                }
            }
        }

        /// <summary>
        /// Performs deferred lighting using a point light.
        /// </summary>
        /// <param name="position">The light's position</param>
        /// <param name="colour">The light's colour</param>
        /// <param name="range">The light's range</param>
        public void PointLight(Vector3 position, Vector3 colour, float range)
        {
            // Selects the point light shaders, which RenderSphere binds for both the stencil pass
            // and the lighting pass.
            SetShaders(pointLightVertexShader, pointLightPixelShader);

            // Unlike DirectionalLight, the world position is passed unchanged, and the range is
            // stored for the shader as well.
            LightPosition = new Vector4(position.X, position.Y, position.Z);
            LightColour = colour;
            LightRange = range;

            using (SlimDX.Direct3D11.ShaderResourceView position2D = new ShaderResourceView(Device, geometryTextures[0]))
            {
                Device.ImmediateContext.PixelShader.SetShaderResource(position2D, 0);

                using (SlimDX.Direct3D11.ShaderResourceView normal2D = new ShaderResourceView(Device, geometryTextures[1]))
                {
                    Device.ImmediateContext.PixelShader.SetShaderResource(normal2D, 1);

                    using (SlimDX.Direct3D11.ShaderResourceView diffuse2D = new ShaderResourceView(Device, geometryTextures[2]))
                    {
                        Device.ImmediateContext.PixelShader.SetShaderResource(diffuse2D, 2);

                        // Increment the stencil value for every pixel lit by this light.
                        DepthStencilState previousDepthStencilState = device.ImmediateContext.OutputMerger.DepthStencilState;
                        // The current depth-stencil, rasterizer and blend states are saved here
                        // and put back after both passes.
                        RasterizerState previousRasterizerState = device.ImmediateContext.Rasterizer.State;
                        BlendState previousBlendState = device.ImmediateContext.OutputMerger.BlendState;

                        // Build a rasterizer state that can gracefully handle the geometry placed inside/outside of this light's volume.
                        RasterizerStateDescription rasterizerDescription = new RasterizerStateDescription();
                        // The first pass draws only the sphere's front faces.
                        rasterizerDescription.CullMode = CullMode.Back;
                        rasterizerDescription.FillMode = SlimDX.Direct3D11.FillMode.Solid;
                        device.ImmediateContext.Rasterizer.State = RasterizerState.FromDescription(device, rasterizerDescription);

                        BlendStateDescription stencilBlendDescription = new BlendStateDescription();
                        stencilBlendDescription.AlphaToCoverageEnable = false;
                        stencilBlendDescription.IndependentBlendEnable = false;
                        // Colour writes are off for target 0, and because IndependentBlendEnable
                        // is false this holds for every bound target, so the first pass changes
                        // only the stencil.
                        stencilBlendDescription.RenderTargets[0].RenderTargetWriteMask = ColorWriteMaskFlags.None;
                        device.ImmediateContext.OutputMerger.BlendState = BlendState.FromDescription(device, stencilBlendDescription);

                        // Build a depth-stencil state that handles passing/failing stencil writes.
                        DepthStencilStateDescription stencilDepthDescription = new DepthStencilStateDescription();
                        // Depth is tested against the geometry pass depth but never written.
                        stencilDepthDescription.IsDepthEnabled = true;
                        stencilDepthDescription.DepthWriteMask = DepthWriteMask.Zero;
                        stencilDepthDescription.DepthComparison = Comparison.LessEqual;
                        stencilDepthDescription.IsStencilEnabled = true;
                        stencilDepthDescription.StencilWriteMask = 0xFF;
                        stencilDepthDescription.StencilReadMask = 0xFF;
                        // Front faces: where the sphere's front surface lies behind stored
                        // geometry the depth test fails and the stencil is incremented, saturating
                        // at 255; other outcomes keep it. Back faces are culled in this pass.
                        stencilDepthDescription.FrontFace = new DepthStencilOperationDescription() { Comparison = Comparison.LessEqual, DepthFailOperation = StencilOperation.IncrementSaturate, FailOperation = StencilOperation.Keep, PassOperation = StencilOperation.Keep };
                        // Back faces, drawn in the second pass, pass the stencil test only where
                        // the stored value equals the reference, and every outcome writes zero,
                        // which resets the stencil for the next light.
                        stencilDepthDescription.BackFace = new DepthStencilOperationDescription() { Comparison = Comparison.Equal, DepthFailOperation = StencilOperation.Zero, FailOperation = StencilOperation.Zero, PassOperation = StencilOperation.Zero };
                        device.ImmediateContext.OutputMerger.DepthStencilState = DepthStencilState.FromDescription(device, stencilDepthDescription);

                        // Draws the light volume into the stencil only, with the sphere scaled as
                        // described in RenderSphere.
                        RenderSphere(position.X, position.Y, position.Z, range);

                        // Drop the stencil mapping state.
                        device.ImmediateContext.Rasterizer.State.Dispose();
                        device.ImmediateContext.OutputMerger.BlendState.Dispose();
                        device.ImmediateContext.OutputMerger.DepthStencilState.Dispose();

                        // Build a rasterizer state that can gracefully handle the geometry placed inside/outside of this light's volume.
                        rasterizerDescription.CullMode = CullMode.Front;
                        // The second pass draws only back faces, so the volume still covers a
                        // pixel when the camera is inside the sphere.
                        rasterizerDescription.FillMode = SlimDX.Direct3D11.FillMode.Solid;
                        device.ImmediateContext.Rasterizer.State = RasterizerState.FromDescription(device, rasterizerDescription);

                        // Build a state that allows result accumulation.
                        stencilBlendDescription.RenderTargets[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
                        // Additive blending, One + One on colour and alpha, sums this light into
                        // every bound target.
                        stencilBlendDescription.RenderTargets[0].BlendEnable = true;
                        stencilBlendDescription.RenderTargets[0].BlendOperation = BlendOperation.Add;
                        stencilBlendDescription.RenderTargets[0].SourceBlend = BlendOption.One;
                        stencilBlendDescription.RenderTargets[0].DestinationBlend = BlendOption.One;
                        stencilBlendDescription.RenderTargets[0].BlendOperationAlpha = BlendOperation.Add;
                        stencilBlendDescription.RenderTargets[0].SourceBlendAlpha = BlendOption.One;
                        stencilBlendDescription.RenderTargets[0].DestinationBlendAlpha = BlendOption.One;
                        device.ImmediateContext.OutputMerger.BlendState = BlendState.FromDescription(device, stencilBlendDescription);

                        // Build a depth-stencil state that handles passing/failing stencil writes.
                        stencilDepthDescription.DepthComparison = Comparison.GreaterEqual;
                        // Only the depth comparison changes: back faces now pass where they are at
                        // or behind the stored depth, that is where scene geometry lies in front
                        // of the far side of the volume. The stencil settings carry over from the
                        // first pass.
                        device.ImmediateContext.OutputMerger.DepthStencilState = DepthStencilState.FromDescription(device, stencilDepthDescription);

                        // Lighting pass: a pixel is shaded where the back face passes both the
                        // depth test and the stencil test.
                        RenderSphere(position.X, position.Y, position.Z, range);

                        // Drop the stencil mapping state
                        device.ImmediateContext.Rasterizer.State.Dispose();
                        device.ImmediateContext.OutputMerger.BlendState.Dispose();
                        device.ImmediateContext.OutputMerger.DepthStencilState.Dispose();

                        // Restore previous state.
                        device.ImmediateContext.OutputMerger.DepthStencilState = previousDepthStencilState;
                        device.ImmediateContext.Rasterizer.State = previousRasterizerState;
                        device.ImmediateContext.OutputMerger.BlendState = previousBlendState;
                    }
                }
            }
        }

        /// <summary>
        /// Draws the inside of a sphere of the given radius centred on the origin with the
        /// atmosphere shaders, then restores the caller's shaders and states.
        /// </summary>
        public void RenderSky(float radius)
        {
            // Scaling the unit sphere by radius puts every vertex that far from the origin, so
            // radius 500 gives a 500-unit sphere. Matrices are transposed because HLSL reads
            // constant-buffer matrices column-major by default, while SlimDX stores them
            // row-major.
            matrixBuffer.World = Matrix.Transpose(Matrix.Scaling(radius, radius, radius));
            matrixBuffer.ViewProjection = Matrix.Transpose(ViewMatrix * ProjectionMatrix);

            using (SlimDX.DataStream matrixData = new DataStream(Marshal.SizeOf(matrixBuffer), true, true))
            {
                matrixData.Write<MatrixBuffer>(matrixBuffer);
                matrixData.Position = 0;

                device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, matrixData), matrixConstantBuffer, 0);
            }

            // Builds the 16 by 16 sphere on the first call; later calls return at once.
            GenerateSphere(16, 16);

            // The active identifiers are saved so SetShaders can restore them after the sky draw.
            UInt64 oldVertexShaderId = vertexShaderId;
            UInt64 oldPixelShaderId = pixelShaderId;

            SetShaders(atmosphereVertexShaderId, atmospherePixelShaderId);

            // The atmosphere shaders selected above are bound directly, together with the sphere
            // mesh and its 32-bit indices.
            device.ImmediateContext.VertexShader.Set(VertexShader);
            device.ImmediateContext.PixelShader.Set(PixelShader);

            device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            device.ImmediateContext.InputAssembler.InputLayout = VertexLayout;
            device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(sphereVertices, TerrainVertex.Size, 0));
            device.ImmediateContext.InputAssembler.SetIndexBuffer(sphereIndices, Format.R32_UInt, 0);

            // The colour constants are refreshed from lightingBuffer; the colour buffer is the
            // same one other draws bind at pixel-shader slot 1.
            ColourBuffer colourData = lightingBuffer;

            using (SlimDX.DataStream colourBuffer = new DataStream(Marshal.SizeOf(colourData), true, true))
            {
                colourBuffer.Write<ColourBuffer>(colourData);
                colourBuffer.Position = 0;
                device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, colourBuffer), colourConstantBuffer, 0);
            }

            device.ImmediateContext.VertexShader.SetConstantBuffer(matrixConstantBuffer, 0);
            
            DepthStencilState previousDepthState = device.ImmediateContext.OutputMerger.DepthStencilState;
            RasterizerState previousRasterState = device.ImmediateContext.Rasterizer.State;

            // The depth test uses Less and the stencil is off, so sky pixels appear only where
            // they are nearer than the stored depth.
            DepthStencilStateDescription skyDepthDescription = new DepthStencilStateDescription()
            {
                IsDepthEnabled = true,
                IsStencilEnabled = false,
                DepthComparison = Comparison.Less
            };

            device.ImmediateContext.OutputMerger.DepthStencilState = DepthStencilState.FromDescription(device, skyDepthDescription);

            // Culling front faces keeps the inner surface, which is what a camera inside the
            // sphere sees.
            RasterizerStateDescription skyRasterDescription = new RasterizerStateDescription()
            {
                CullMode = CullMode.Front,
                FillMode = FillMode.Solid
            };

            device.ImmediateContext.Rasterizer.State = RasterizerState.FromDescription(device, skyRasterDescription);

            // The index count is the buffer size divided by four bytes per 32-bit index, which
            // gives 1,260 for the 16 by 16 sphere.
            device.ImmediateContext.DrawIndexed(sphereIndices.Description.SizeInBytes / 4, 0, 0);

            // The shaders are restored before the temporary states are disposed and the saved ones
            // are put back.
            SetShaders(oldVertexShaderId, oldPixelShaderId);

            device.ImmediateContext.Rasterizer.State.Dispose();
            device.ImmediateContext.OutputMerger.DepthStencilState.Dispose();

            device.ImmediateContext.Rasterizer.State = previousRasterState;
            device.ImmediateContext.OutputMerger.DepthStencilState = previousDepthState;
        }

        /// <summary>
        /// Initialises the deferred renderer, constructing collection buffers and associated states.
        /// </summary>
        /// <param name="folder">The folder holding the shader files</param>
        private void InitialiseDeferredRenderer(string folder)
        {
            // Geometry buffer textures.
            Format geometryFormat = Format.R8G8B8A8_UNorm;

            // The 16-bit float format is used for all five deferred textures when the device can
            // render to it; the R8G8B8A8_UNorm fallback clamps written values to [0, 1], so
            // negative or larger values do not survive.
            FormatSupport formatSupport = device.CheckFormatSupport(Format.R16G16B16A16_Float);

            if (formatSupport.HasFlag(FormatSupport.RenderTarget))
            {
                geometryFormat = Format.R16G16B16A16_Float;
            }

            // One description, sized to the window's client area at construction, serves both the
            // geometry and the accumulation textures.
            Texture2DDescription geometryDescription = new Texture2DDescription()
            {
                ArraySize = 1,
                MipLevels = 1,
                SampleDescription = new SampleDescription(1, 0),
                Width = window.ClientSize.Width,
                Height = window.ClientSize.Height,
                Format = geometryFormat,
                BindFlags = BindFlags.RenderTarget | BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
                Usage = ResourceUsage.Default
            };

            // Three geometry targets, each with its own render target view at the same index as
            // its texture.
            geometryBuffers = new RenderTargetView[3];
            geometryTextures = new Texture2D[3];

            for (int i = 0; i < geometryBuffers.Length; i++)
            {
                geometryTextures[i] = new Texture2D(device, geometryDescription);
                geometryBuffers[i] = new RenderTargetView(device, geometryTextures[i]);
            }

            // Two accumulation targets, created from the same description.
            accumulationBuffers = new RenderTargetView[2];
            accumulationTextures = new Texture2D[2];

            for (int i = 0; i < accumulationBuffers.Length; i++)
            {
                accumulationTextures[i] = new Texture2D(device, geometryDescription);
                accumulationBuffers[i] = new RenderTargetView(device, accumulationTextures[i]);
            }

            // With IndependentBlendEnable false, the target 0 settings below apply to both
            // accumulation targets.
            BlendStateDescription accumulationBlendDescription = new BlendStateDescription()
            {
                AlphaToCoverageEnable = false,
                IndependentBlendEnable = false
            };

            accumulationBlendDescription.RenderTargets[0] = new RenderTargetBlendDescription()
            {
                BlendEnable = true,
                RenderTargetWriteMask = ColorWriteMaskFlags.All,
                BlendOperation = BlendOperation.Add,
                SourceBlend = BlendOption.One,
                DestinationBlend = BlendOption.One,
                BlendOperationAlpha = BlendOperation.Add,
                SourceBlendAlpha = BlendOption.One,
                DestinationBlendAlpha = BlendOption.One,
            };

            accumulationBlendState = BlendState.FromDescription(device, accumulationBlendDescription);

            // A separate depth-stencil view for the deferred passes; the helper also rebinds the
            // context's depth-stencil state.
            deferredDepthView = InitialiseDepthBuffer(window.ClientSize.Width, window.ClientSize.Height);

            // Six shader files, each with VShader and PShader entries. In a newly built renderer
            // these are the first loads, so the vertex and pixel identifiers run from 0 to 5 in
            // this order. A missing file or a failed compile throws and ends construction.
            string atmosphereShaderFile = Path.Combine(folder, "Atmosphere.fx");
            atmosphereVertexShaderId = LoadVertexShader(atmosphereShaderFile, typeof(TerrainVertex), "VShader");
            atmospherePixelShaderId = LoadPixelShader(atmosphereShaderFile, "PShader");

            string clearShaderFile = Path.Combine(folder, "Clear.fx");
            clearVertexShaderId = LoadVertexShader(clearShaderFile, typeof(TerrainVertex), "VShader");
            clearPixelShaderId = LoadPixelShader(clearShaderFile, "PShader");

            string geometryShaderFile = Path.Combine(folder, "GBuffer.fx");
            geometryBufferVertexShader = LoadVertexShader(geometryShaderFile, typeof(TerrainVertex), "VShader");
            geometryBufferPixelShader = LoadPixelShader(geometryShaderFile, "PShader");

            string directionalLightShaderFile = Path.Combine(folder, "DirectionalLight.fx");
            directionalLightVertexShader = LoadVertexShader(directionalLightShaderFile, typeof(TerrainVertex), "VShader");
            directionalLightPixelShader = LoadPixelShader(directionalLightShaderFile, "PShader");

            string pointLightShaderFile = Path.Combine(folder, "PointLight.fx");
            pointLightVertexShader = LoadVertexShader(pointLightShaderFile, typeof(TerrainVertex), "VShader");
            pointLightPixelShader = LoadPixelShader(pointLightShaderFile, "PShader");

            string postProcessShaderFile = Path.Combine(folder, "PostProcess.fx");
            postProcessVertexShader = LoadVertexShader(postProcessShaderFile, typeof(TerrainVertex), "VShader");
            postProcessPixelShader = LoadPixelShader(postProcessShaderFile, "PShader");
        }

        /// <summary>
        /// Releases all resources used by the deferred renderer.
        /// </summary>
        private void CleanUpDeferredRenderer()
        {
            // geometryBuffers and geometryTextures were created together with equal lengths, so
            // one index walks both arrays.
            for (int i = 0; i < geometryBuffers.Length; i++)
            {
                geometryBuffers[i].Dispose();
                geometryTextures[i].Dispose();
            }

            for (int i = 0; i < accumulationBuffers.Length; i++)
            {
                accumulationBuffers[i].Dispose();
                accumulationTextures[i].Dispose();
            }

            // The blend state and depth view are set to null after disposal.
            if (accumulationBlendState != null)
            {
                accumulationBlendState.Dispose();
                accumulationBlendState = null;
            }

            if (deferredDepthView != null)
            {
                deferredDepthView.Dispose();
                deferredDepthView = null;
            }
        }

        /// <summary>
        /// Clears the lighting accumulation buffer.
        /// </summary>

        private void ClearAccumulationBuffers()
        {
            // Both targets are cleared to zero in every channel, which is the starting value for
            // additive blending.
            device.ImmediateContext.ClearRenderTargetView(accumulationBuffers[0], new Color4(0.0f, 0.0f, 0.0f, 0.0f));
            device.ImmediateContext.ClearRenderTargetView(accumulationBuffers[1], new Color4(0.0f, 0.0f, 0.0f, 0.0f));
        }

        #endregion

        #region Shader Methods

        /// <summary>
        /// Gets or sets the active vertex shader.
        /// </summary>
        public VertexShader VertexShader { get; set; }

        /// <summary>
        /// Gets or sets the active input layout for the vertex shader.
        /// </summary>
        public InputLayout VertexLayout { get; set; }

        /// <summary>
        /// Gets or sets the active pixel shader.
        /// </summary>
        public PixelShader PixelShader { get; set; }

        /// <summary>
        /// Loads a vertex shader.
        /// </summary>
        /// <param name="fileName">The path to the shader file</param>
        /// <param name="vertexType">The type of the vertex that the shader uses</param>
        /// <param name="entry">The name of the shader's entry method</param>
        /// <returns>The shader's identifier</returns>
        public UInt64 LoadVertexShader(string fileName, Type vertexType, string entry)
        {
            // The file is checked before the cache, so a path whose file no longer exists throws
            // even if it was loaded earlier.
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Shader file not found", fileName);
            }

            // A path already loaded returns its identifier without recompiling; entry and
            // vertexType are ignored in that case.
            if (vertexShaders.ContainsKey(fileName))
            {
                return vertexShaders.GetPrimaryKey(fileName);
            }

            // Identifiers already taken are skipped; in a new renderer the loop never runs and the
            // first shader gets 0.
            while (vertexShaders.ContainsKey(nextVertexShaderId))
            {
                nextVertexShaderId++;
            }

            VertexShader vertexShader = null;
            InputLayout vertexLayout = null;

            // On success the shader and its layout are stored under one identifier, the counter
            // moves past it, and the stored value is returned: a counter at 3 stores 3, becomes 4
            // and returns 3.
            if (CompileVertexShader(fileName, vertexType, entry, out vertexShader, out vertexLayout))
            {
                vertexShaders.Add(nextVertexShaderId, fileName, vertexShader);
                vertexLayouts.Add(nextVertexShaderId, vertexLayout);

                nextVertexShaderId++;

                return nextVertexShaderId - 1;
            }
            else
            {
                // The compile errors have already been shown in a message box; this exception
                // stops the caller.
                throw new ApplicationException("Failed to compile vertex shader: " + fileName);
            }
        }

        /// <summary>
        /// Loads a pixel shader.
        /// </summary>
        /// <param name="fileName">The path to the shader file</param>
        /// <param name="entry">The name of the shader's entry method</param>
        /// <returns>The shader's identifier</returns>
        public UInt64 LoadPixelShader(string fileName, string entry)
        {
            if (!File.Exists(fileName))
            {
                throw new FileNotFoundException("Shader file not found", fileName);
            }

            // A path already loaded returns its identifier; entry is ignored in that case.
            if (pixelShaders.ContainsKey(fileName))
            {
                return pixelShaders.GetPrimaryKey(fileName);
            }

            // Pixel identifiers use their own counter, independent of the vertex shader
            // identifiers.
            while (pixelShaders.ContainsKey(nextPixelShaderId))
            {
                nextPixelShaderId++;
            }

            PixelShader pixelShader = null;

            // Stores the shader and returns the identifier before the increment, as
            // LoadVertexShader does.
            if (CompilePixelShader(fileName, entry, out pixelShader))
            {
                pixelShaders.Add(nextPixelShaderId, fileName, pixelShader);
                nextPixelShaderId++;

                return nextPixelShaderId - 1;
            }
            else
            {
                throw new ApplicationException("Failed to compile pixel shader: " + fileName);
            }
        }

        /// <summary>
        /// Sets the currently active shader programs.
        /// </summary>
        /// <param name="vertexShaderId">The vertex shader to use</param>
        /// <param name="pixelShaderId">The pixel shader to use</param>
        /// <returns>True if the shaders are successfully changed</returns>
        public bool SetShaders(UInt64 vertexShaderId, UInt64 pixelShaderId)
        {
            // Both identifiers must exist; otherwise nothing changes and false is returned, so
            // restoring identifiers that were never set has no effect.
            if (!vertexShaders.ContainsKey(vertexShaderId) || !pixelShaders.ContainsKey(pixelShaderId))
            {
                return false;
            }

            // The layout comes from the same identifier as the vertex shader, which keeps the pair
            // consistent.
            VertexShader = vertexShaders[vertexShaderId];
            VertexLayout = vertexLayouts[vertexShaderId];

            this.vertexShaderId = vertexShaderId;

            PixelShader = pixelShaders[pixelShaderId];

            this.pixelShaderId = pixelShaderId;

            return true;
        }

        /// <summary>
        /// Compiles a vertex shader from a source file.
        /// </summary>
        /// <param name="fileName">The HLSL shader file</param>
        /// <param name="vertexType">The description of the input vertices of the shader</param>
        /// <param name="entry">The vertex shader's enter method</param>
        /// <param name="shader">An output reference to the compiled shader object</param>
        /// <param name="inputLayout">An output reference to the generated input layout for the compiled vertex shader</param>
        /// <returns>True if vertex shader compilation is succesful</returns>
        private bool CompileVertexShader(string fileName, Type vertexType, string entry, out VertexShader shader, out InputLayout inputLayout)
        {
            // EnableStrictness makes the compiler reject deprecated syntax.
            ShaderFlags shaderFlags = ShaderFlags.EnableStrictness;

            string tempErrors = null;
            // Compiles the named entry point with the current vertex profile.
            using (ShaderBytecode vertexCode = ShaderBytecode.CompileFromFile(fileName, entry, vertexShaderProfile, shaderFlags, EffectFlags.None, null, null, out tempErrors))
            {
                // A null result counts as failure: the error text is shown in a message box and
                // both outputs are null.
                if (vertexCode == null)
                {
                    MessageBox.Show(tempErrors);

                    shader = null;
                    inputLayout = null;

                    return false;
                }

                shader = new VertexShader(device, vertexCode);
                // vertexType must expose a static property named Elements that returns
                // InputElement[], read through GetValue(null, null); for a type without it
                // GetProperty returns null and the next call throws NullReferenceException.
                PropertyInfo elementProperty = vertexType.GetProperty("Elements");
                // The layout matches those elements against the input signature taken from the
                // bytecode, so the vertex type and the shader input must agree.
                inputLayout = new InputLayout(device, ShaderSignature.GetInputSignature(vertexCode), (InputElement[])elementProperty.GetValue(null, null));
            }
            
            return true;
        }

        /// <summary>
        /// Compiles a pixel shader from a source file.
        /// </summary>
        /// <param name="fileName">The HLSL shader file</param>
        /// <param name="entry">The pixel shader's entry method</param>
        /// <param name="shader">An output reference to the compiled shader object</param>
        /// <returns>True if succesful</returns>
        private bool CompilePixelShader(string fileName, string entry, out PixelShader shader)
        {
            ShaderFlags shaderFlags = ShaderFlags.EnableStrictness;

            string tempErrors = null;
            // Same compile path as CompileVertexShader with the pixel profile, and no input layout
            // is built.
            using (ShaderBytecode pixelCode = ShaderBytecode.CompileFromFile(fileName, entry, pixelShaderProfile, shaderFlags, EffectFlags.None, null, null, out tempErrors))
            {
                if (pixelCode == null)
                {
                    MessageBox.Show(tempErrors);

                    shader = null;

                    return false;
                }

                shader = new PixelShader(device, pixelCode);
            }

            return true;
        }

        /// <summary>
        /// Releases all currently loaded shaders.
        /// </summary>
        private void CleanupShaders()
        {
            // Disposes every stored vertex shader, layout and pixel shader; the dictionaries still
            // hold the disposed objects afterwards.
            foreach (VertexShader vertexShader in vertexShaders.Values)
            {
                vertexShader.Dispose();
            }

            foreach (InputLayout vertexLayout in vertexLayouts.Values)
            {
                vertexLayout.Dispose();
            }

            foreach (PixelShader pixelShader in pixelShaders.Values)
            {
                pixelShader.Dispose();
            }
        }

        #endregion

        #region Settings and Properties

        /// <summary>
        /// World, view and projection are read by the cube, sprite, sphere, sky and interface
        /// draws; EndScene overwrites all three with the interface setup, so they keep those values
        /// until set again.
        /// </summary>
        public Matrix WorldMatrix { get; set; }

        public Matrix ViewMatrix { get; set; }

        public Matrix ProjectionMatrix { get; set; }

        /// <summary>
        /// Maps X, Y, Z and W to red, green, blue and alpha; a new value takes effect at the next
        /// BeginScene.
        /// </summary>
        public Vector4 ClearColour
        {
            get
            {
                return new Vector4(clearColour.Red, clearColour.Green, clearColour.Blue, clearColour.Alpha);
            }

            set
            {
                clearColour = new Color4(value.X, value.Y, value.Z, value.W);
            }
        }

        /// <summary>
        /// Gets or sets if this device is running in fullscreen mode.
        /// </summary>
        public bool IsFullscreen
        {
            // Fullscreen switching goes through the swap chain; the constructor disables DXGI's
            // own Alt+Enter toggle, so the window's Alt+Enter key does not change it.
            get { return swapChain.IsFullScreen; }
            set { swapChain.IsFullScreen = value; }
        }

        /// <summary>
        /// Gets the Direct3D device.
        /// </summary>
        public SlimDX.Direct3D11.Device Device
        {
            get { return device; }
        }
       
        /// <summary>
        /// LightPosition, LightRange, LightColour and Ambient read and write lightingBuffer, and
        /// take effect at the next draw that uploads it.
        /// </summary>
        public Vector4 LightPosition
        {
            get
            {
                return lightingBuffer.LightPosition;
            }

            set
            {
                lightingBuffer.LightPosition = value;
            }
        }

        public float LightRange
        {
            get
            {
                return lightingBuffer.LightRange;
            }

            set
            {
                lightingBuffer.LightRange = value;
            }
        }

        public Vector3 LightColour
        {
            get
            {
                return lightingBuffer.LightColour;
            }

            set
            {
                lightingBuffer.LightColour = value;
            }
        }

        /// <summary>
        /// Starts at (1, 1, 1, 1); unlit sprites and the interface use unlitBuffer, so this setter
        /// does not affect them.
        /// </summary>
        public Vector4 Ambient
        {
            get
            {
                return lightingBuffer.Ambient;
            }

            set
            {
                lightingBuffer.Ambient = value;
            }
        }

        #endregion

        #region IDisposable

        /// <summary>
        /// Creates and initialises a new renderer.
        /// </summary>
        /// <param name="window">The window handle to use for drawing</param>
        /// <param name="folder">The folder holding the shader files</param>
        public Renderer(Form window, string folder)
        {
            // The window is stored first because every size set up below comes from its client
            // area.
            this.window = window;

            // Disable SlimDX object tracking and exceptions on errors.
            Configuration.DetectDoubleDispose = false;
            // With ThrowOnError false, failing SlimDX calls report through results instead of
            // exceptions, which is why EndScene returns the Present result.
            Configuration.EnableObjectTracking = false;
            Configuration.ThrowOnError = false;

            // Initialise the device and the swap chain.
            if (!CreateDeviceAndSwapChain(window))
            {
                // A failed device creation ends construction with an exception.
                throw new Direct3D11Exception("Unable to initialise Direct3D device");
            }

            using (Factory factory = swapChain.GetParent<Factory>())
            {
                // IgnoreAltEnter stops DXGI from toggling fullscreen on Alt+Enter; IsFullscreen
                // switches it instead.
                factory.SetWindowAssociation(window.Handle, WindowAssociationFlags.IgnoreAltEnter);
            }

            // Get the swap chain buffer.
            using (Texture2D backBuffer = Texture2D.FromSwapChain<Texture2D>(swapChain, 0))
            {
                // The render target view holds its own reference to the back buffer, so the
                // texture wrapper can be disposed here.
                renderView = new RenderTargetView(device, backBuffer);
            }

            // Initialise the depth buffer.
            depthStencilView = InitialiseDepthBuffer(window.ClientSize.Width, window.ClientSize.Height);

            // Set the default render target.
            SetDefaultRenderTarget();

            // Set the initial viewport for the device.
            SlimDX.Direct3D11.Viewport viewport = new SlimDX.Direct3D11.Viewport(0, 0, window.ClientSize.Width, window.ClientSize.Height, 0.0f, 1.0f);
            // The viewport covers the whole client area with depth range 0 to 1, and no other
            // method here changes it.
            device.ImmediateContext.Rasterizer.SetViewports(viewport);

            // Create a sample/fragment filtering methods.
            SamplerDescription samplerDescription = new SamplerDescription()
            {
                Filter = Filter.MinMagMipPoint,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp,
            };

            // Point sampler, later bound at pixel-shader sampler slot 0.
            pointSampler = SlimDX.Direct3D11.SamplerState.FromDescription(device, samplerDescription);

            samplerDescription = new SamplerDescription()
            {
                Filter = Filter.MinMagMipLinear,
                AddressU = TextureAddressMode.Clamp,
                AddressV = TextureAddressMode.Clamp,
                AddressW = TextureAddressMode.Clamp
            };

            // Trilinear sampler for slot 1, using the same clamp addressing.
            linearSampler = SlimDX.Direct3D11.SamplerState.FromDescription(device, samplerDescription);

            // Create constant buffers to hold transformation matrices.
            matrixConstantBuffer = new Buffer(device, new BufferDescription()
            {
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ConstantBuffer,
                SizeInBytes = Marshal.SizeOf(matrixBuffer)
            });

            // Sized from lightingBuffer; unlitBuffer has the same type, so either one fits.
            colourConstantBuffer = new Buffer(device, new BufferDescription()
            {
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.ConstantBuffer,
                SizeInBytes = Marshal.SizeOf(lightingBuffer)
            });

            // Initialise deferred renderer buffers.
            InitialiseDeferredRenderer(folder);

            // Initialise user interface resources.
            InitialiseUserInterface();
        }

        /// <summary>
        /// Releases resources used by this device object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        #region DX11Device Implementation

        /// <summary>
        /// Prepares the device for rendering a new scene.
        /// </summary>
        public void BeginScene()
        {
           // The lists are emptied but their keys are kept, so a texture drawn in one frame leaves
           // an empty list that RenderSpriteQueue skips.
           foreach (List<QueuedSprite> sprites in spriteQueue.Values)
           {
               sprites.Clear();
           }

           // Cube groups are removed entirely.
           cubeList.Clear();

            // Clear the buffers.
            device.ImmediateContext.ClearRenderTargetView(renderView, clearColour);
            // Back-buffer depth resets to the far value 1.0 and stencil to 0.
            device.ImmediateContext.ClearDepthStencilView(depthStencilView, DepthStencilClearFlags.Depth | DepthStencilClearFlags.Stencil, 1.0f, 0);

            // Binds and clears the geometry targets and the deferred depth and activates the
            // geometry shaders; the next call clears them again with the same shaders active.
            SetDeferredRenderTargets();
            ClearGeometryBuffer();

            // The back buffer, not the geometry targets, is bound when BeginScene returns.
            SetDefaultRenderTarget();
        }

        /// <summary>
        /// Ends the scene, presenting the current backbuffer.
        /// </summary>
        /// <returns>True if succesful</returns>
        public bool EndScene(byte[] userInterfaceBitmap)
        {
            // The back buffer is bound first, so the geometry and accumulation textures are no
            // longer targets when they are read as shader resources.
            SetDefaultRenderTarget();

            // The post-process shaders stay active after this call.
            SetShaders(postProcessVertexShader, postProcessPixelShader);

            using (SlimDX.Direct3D11.ShaderResourceView position2D = new ShaderResourceView(device, geometryTextures[0]))
            {
                using (SlimDX.Direct3D11.ShaderResourceView diffuse2D = new ShaderResourceView(device, accumulationTextures[0]))
                {
                    using (SlimDX.Direct3D11.ShaderResourceView specular2D = new ShaderResourceView(device, accumulationTextures[1]))
                    {
                        // Slot layout for the composite: geometry texture 0 at slot 0 and the two
                        // accumulation textures at slots 1 and 2.
                        device.ImmediateContext.PixelShader.SetShaderResource(position2D, 0);
                        device.ImmediateContext.PixelShader.SetShaderResource(diffuse2D, 1);
                        device.ImmediateContext.PixelShader.SetShaderResource(specular2D, 2);

                        // The quad covers the screen and writes each back-buffer pixel once;
                        // RenderQuad turns depth testing off for it.
                        RenderQuad();

                        // The slots are cleared before the views are disposed, so the textures are
                        // not left bound for reading when they become render targets again.
                        device.ImmediateContext.PixelShader.SetShaderResource(null, 0);
                        device.ImmediateContext.PixelShader.SetShaderResource(null, 1);
                        device.ImmediateContext.PixelShader.SetShaderResource(null, 2);
                    }
                }
            }

            // Replaces WorldMatrix, ViewMatrix and ProjectionMatrix with an orthographic pixel
            // mapping; these values stay set after EndScene returns.
            SetUserInterfaceMatrices(window.ClientSize.Width, window.ClientSize.Height);
            // A null bitmap skips the overlay.
            RenderUserInterface(userInterfaceBitmap);

            // Present the scene.
            SlimDX.Result result = swapChain.Present(0, PresentFlags.None);

            // Present uses sync interval 0, so it does not wait for vertical blank; a failure is
            // returned as false instead of thrown because ThrowOnError is false.
            return result.IsSuccess;
        }

        /// <summary>
        /// Renders all sprite and cube queues.
        /// </summary>
        public void Flush()
        {
            // Render any queued cubes (instanced, no mapping so must be done first).
            RenderCubeQueue();

            // Render the currently queued sprites.
            RenderSpriteQueue();

            // Drop any currently set textures from the pixel shader.
            for (int i = 0; i < 16; i++)
            {
                // Unbinds pixel-shader resource slots 0 to 15 so the textures used by the batches
                // are not left attached.
                device.ImmediateContext.PixelShader.SetShaderResource(null, i);
            }
        }

        /// <summary>
        /// Initialises the device for drawing a new scene.
        /// </summary>
        public void InitialiseScene()
        {
            // Two triangles, (0,0)-(0,16)-(16,16) and (16,16)-(16,0)-(0,0), form a 16 by 16
            // square; only Position is set on each vertex.
            using (SlimDX.DataStream vertexData = new DataStream(ColourVertex.Size * 6, true, true))
            {
                vertexData.Write<ColourVertex>(new ColourVertex() { Position = new Vector3(0.0f, 0.0f, 0.0f) });
                vertexData.Write<ColourVertex>(new ColourVertex() { Position = new Vector3(0.0f, 16.0f, 0.0f) });
                vertexData.Write<ColourVertex>(new ColourVertex() { Position = new Vector3(16.0f, 16.0f, 0.0f) });
                vertexData.Write<ColourVertex>(new ColourVertex() { Position = new Vector3(16.0f, 16.0f, 0.0f) });
                vertexData.Write<ColourVertex>(new ColourVertex() { Position = new Vector3(16.0f, 0.0f, 0.0f) });
                vertexData.Write<ColourVertex>(new ColourVertex() { Position = new Vector3(0.0f, 0.0f, 0.0f) });

                vertexData.Position = 0;

                // A default-usage buffer filled once at creation and never rewritten.
                colourVertexBuffer = new Buffer(device, vertexData, (int)vertexData.Length, ResourceUsage.Default, BindFlags.VertexBuffer, CpuAccessFlags.None, ResourceOptionFlags.None, 0);
            }

            // Compiles the terrain, texture and colour shaders from Assets/Shaders, relative to
            // the working directory; the sprite shaders that Flush and EndScene bind exist only
            // after this call.
            CompileShaders();

            // A relative path, resolved against the working directory.
            playerTexture = Texture2D.FromFile(device, "Assets/Textures/player.png");
            textureResource = new ShaderResourceView(device, playerTexture);
        }

        /// <summary>
        /// Draws the whole texture at its native pixel size, taking width and height from the
        /// loaded texture and UVs from 0 to 1; the identifier must already be in spriteTextures.
        /// </summary>
        public void RenderSprite(UInt64 sprite, int x, int y, int z)
        {
            SpriteTexture texture = spriteTextures[sprite];
            RenderSprite(sprite, x, y, z, texture.Width, texture.Height, 0.0f, 0.0f, 1.0f, 1.0f);
        }

        /// <summary>
        /// Queues one sprite, and nothing is drawn until Flush. (x, y) is the corner with the
        /// smaller coordinates, width and height extend from it, and tu, tv, tw, th give the UV
        /// rectangle, with tv at the edge of larger y.
        /// </summary>
        public void RenderSprite(UInt64 sprite, int x, int y, int z, int width, int height, float tu, float tv, float tw, float th)
        {
            // The first use of a texture identifier creates its list, and the list then persists
            // across frames.
            if (!spriteQueue.ContainsKey(sprite))
            {
                spriteQueue.Add(sprite, new List<QueuedSprite>());
            }

            spriteQueue[sprite].Add(new QueuedSprite(sprite, x, y, z, width, height, tu, tv, tw, th));
        }

        /// <summary>
        /// Queues one cube at (x, y, z) for instanced drawing with the given sprite texture
        /// identifier; the mesh drawn is a unit cube centred on that point.
        /// </summary>
        public void RenderCube(float x, float y, float z, UInt64 texture)
        {
            QueuedCube cube = new QueuedCube();
            cube.Position.X = x;
            cube.Position.Y = y;
            cube.Position.Z = z;
            cube.Texture = texture;

            // Cubes are grouped by texture so that each group needs one texture binding and one
            // draw.
            if (!cubeList.ContainsKey(texture))
            {
                cubeList.Add(texture, new List<QueuedCube>());
            }

            cubeList[texture].Add(cube);
        }

        /// <summary>
        /// Renders any queued cubes.
        /// </summary>
        public void RenderCubeQueue()
        {
            // Nothing is drawn until at least one texture is loaded, since each batch looks its
            // texture up.
            if (spriteTextures.Count <= 0)
            {
                return;
            }

            // Cubes use the shaders chosen with SetShaders; if none have been set, nothing is
            // drawn.
            if (VertexShader == null || VertexLayout == null || PixelShader == null)
            {
                return;
            }

            foreach (KeyValuePair<UInt64, List<QueuedCube>> cubeBatch in cubeList)
            {
                // Instance data is one 12-byte Vector3 per cube, so 100 cubes need 1,200 bytes.
                using (DataStream posBuffer = new SlimDX.DataStream(12 * cubeBatch.Value.Count, true, true))
                {
                    for (int i = 0; i < cubeBatch.Value.Count; i++)
                    {
                        QueuedCube cube = cubeBatch.Value[i];
                        posBuffer.Write(cube.Position);
                    }

                    posBuffer.Position = 0;

                    device.ImmediateContext.VertexShader.Set(VertexShader);
                    device.ImmediateContext.PixelShader.Set(PixelShader);

                    // Transforms come from the public matrices, transposed for HLSL's column-major
                    // constant buffers; the inverse of view times projection is stored for shaders
                    // that read InvertedViewProjection.
                    matrixBuffer.World = Matrix.Transpose(WorldMatrix);
                    matrixBuffer.ViewProjection = Matrix.Transpose(ViewMatrix * ProjectionMatrix);
                    matrixBuffer.InvertedViewProjection = Matrix.Transpose(Matrix.Invert(ViewMatrix * ProjectionMatrix));

                    DataStream matrixData = new DataStream(Marshal.SizeOf(matrixBuffer), true, true);
                    matrixData.Write<MatrixBuffer>(matrixBuffer);
                    matrixData.Position = 0;
                    device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, matrixData), matrixConstantBuffer, 0);
                    matrixData.Dispose();

                    ColourBuffer colourData = lightingBuffer;

                    // 36 vertices: two triangles for each of the six faces of a unit cube centred
                    // at the origin, each face with its outward normal.
                    TerrainVertex[] vertices =
                    {
                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 0.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, -0.5f, -0.5f), TextureCoordinate = new Vector2(1.0f, 1.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },

                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, 0.0f, 1.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, 0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(0.0f, 0.0f, 1.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, 0.5f, 0.5f), TextureCoordinate = new Vector2(0.0f, 0.0f), Normal = new Vector3(0.0f, 0.0f, 1.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, 0.5f), TextureCoordinate = new Vector2(0.0f, 0.0f), Normal = new Vector3(0.0f, 0.0f, 1.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(1.0f, 1.0f), Normal = new Vector3(0.0f, 0.0f, 1.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, 0.0f, 1.0f) },

                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(-1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, 0.5f, 0.5f), TextureCoordinate = new Vector2(0.0f, 0.0f), Normal = new Vector3(-1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(-1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(-1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(-1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, -0.5f), TextureCoordinate = new Vector2(1.0f, 1.0f), Normal = new Vector3(-1.0f, 0.0f, 0.0f) },

                        new TerrainVertex() { Position = new Vector3(0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(1.0f, 1.0f), Normal = new Vector3(1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 0.0f), Normal = new Vector3(1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, 0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(1.0f, 1.0f), Normal = new Vector3(1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, -0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(1.0f, 0.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 0.0f), Normal = new Vector3(1.0f, 0.0f, 0.0f) },

                        new TerrainVertex() { Position = new Vector3(-0.5f, 0.5f, 0.5f), TextureCoordinate = new Vector2(0.0f, 0.0f), Normal = new Vector3(0.0f, 1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, 0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(0.0f, 1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, 1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, 0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(0.0f, 1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(1.0f, 1.0f), Normal = new Vector3(0.0f, 1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, 0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, 1.0f, 0.0f) },

                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, -1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 0.0f), Normal = new Vector3(0.0f, -1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(0.0f, -1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, -0.5f, 0.5f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(0.0f, -1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(-0.5f, -0.5f, -0.5f), TextureCoordinate = new Vector2(1.0f, 1.0f), Normal = new Vector3(0.0f, -1.0f, 0.0f) },
                        new TerrainVertex() { Position = new Vector3(0.5f, -0.5f, -0.5f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, -1.0f, 0.0f) }
                    };

                    // Holds all 36 vertices; the shared sprite buffer is replaced only if it is
                    // smaller than this stream, and is otherwise overwritten with WriteDiscard.
                    using (DataStream vertexBuffer = new DataStream(TerrainVertex.Size * 36, true, true))
                    {
                        vertexBuffer.WriteRange(vertices);
                        vertexBuffer.Position = 0;

                        if (spriteVertexBuffer != null)
                        {
                            if (spriteVertexBuffer.Description.SizeInBytes < vertexBuffer.Length)
                            {
                                spriteVertexBuffer.Dispose();
                                spriteVertexBuffer = null;
                            }
                        }

                        if (spriteVertexBuffer == null)
                        {
                            spriteVertexBuffer = new Buffer(device, vertexBuffer, (int)vertexBuffer.Length, ResourceUsage.Dynamic, BindFlags.VertexBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
                        }
                        else
                        {
                            DataBox mappedBuffer = device.ImmediateContext.MapSubresource(spriteVertexBuffer, MapMode.WriteDiscard, MapFlags.None);
                            vertexBuffer.CopyTo(mappedBuffer.Data);
                            device.ImmediateContext.UnmapSubresource(spriteVertexBuffer, 0);
                        }

                        // A per-batch instance buffer created from posBuffer and disposed after
                        // the draw.
                        using (Buffer instanceBuffer = new Buffer(device, posBuffer, 12 * cubeBatch.Value.Count, ResourceUsage.Dynamic, BindFlags.VertexBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0))
                        {
                            device.ImmediateContext.InputAssembler.InputLayout = VertexLayout;
                            device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                            // Slot 0 streams the cube vertices with the TerrainVertex stride, and
                            // slot 1 supplies one 12-byte position per instance.
                            device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(spriteVertexBuffer, TerrainVertex.Size, 0), new VertexBufferBinding(instanceBuffer, 12, 0));

                            using (SlimDX.DataStream colourBuffer = new DataStream(Marshal.SizeOf(colourData), true, true))
                            {
                                colourBuffer.Write<ColourBuffer>(colourData);
                                colourBuffer.Position = 0;

                                device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, colourBuffer), colourConstantBuffer, 0);
                            }

                            device.ImmediateContext.VertexShader.SetConstantBuffer(matrixConstantBuffer, 0);
                            device.ImmediateContext.PixelShader.SetConstantBuffer(colourConstantBuffer, 1);

                            // The batch key is a sprite texture identifier, and its view goes to
                            // slot 0.
                            SpriteTexture texture = spriteTextures[cubeBatch.Key];

                            device.ImmediateContext.PixelShader.SetShaderResource(texture.Texture, 0);
                            device.ImmediateContext.PixelShader.SetSampler(pointSampler, 0);
                            device.ImmediateContext.PixelShader.SetSampler(linearSampler, 1);

                            // One call draws the 36 vertices once for every cube in the batch, so
                            // 100 cubes make 3,600 vertices.
                            device.ImmediateContext.DrawInstanced(36, cubeBatch.Value.Count, 0, 0);

                            // Clears the first three texture slots after the draw.
                            device.ImmediateContext.PixelShader.SetShaderResource(null, 0);
                            device.ImmediateContext.PixelShader.SetShaderResource(null, 1);
                            device.ImmediateContext.PixelShader.SetShaderResource(null, 2);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws a full-screen quad with the shaders SetShaders last chose and uploads
        /// lightingBuffer to the colour buffer; callers pick the shaders and targets before calling
        /// it.
        /// </summary>
        public void RenderQuad()
        {
            // Identity transforms leave the vertices in clip space, so the quad covers the
            // viewport at any window size; InvertedViewProjection keeps whatever value was last
            // written.
            matrixBuffer.World = Matrix.Identity;
            matrixBuffer.ViewProjection = Matrix.Identity;

            // Write out the transformations to the constant buffer
            using (DataStream matrixData = new DataStream(Marshal.SizeOf(matrixBuffer), true, true))
            {
                matrixData.Write<MatrixBuffer>(matrixBuffer);
                matrixData.Position = 0;
                device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, matrixData), matrixConstantBuffer, 0);
            }

            // Corners run from (-1, -1) to (1, 1) at z = 1, with V flipped so the top of the
            // screen gets V = 0.
            TerrainVertex[] vertices =
            {					
					new TerrainVertex() { Position = new Vector3(-1.0f, -1.0f, 1.0f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
					new TerrainVertex() { Position = new Vector3(-1.0f, 1.0f, 1.0f), TextureCoordinate = new Vector2(0.0f, 0.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
					new TerrainVertex() { Position = new Vector3(1.0f, 1.0f, 1.0f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
					new TerrainVertex() { Position = new Vector3(1.0f, 1.0f, 1.0f), TextureCoordinate = new Vector2(1.0f, 0.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
					new TerrainVertex() { Position = new Vector3(1.0f, -1.0f, 1.0f), TextureCoordinate = new Vector2(1.0f, 1.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
					new TerrainVertex() { Position = new Vector3(-1.0f, -1.0f, 1.0f), TextureCoordinate = new Vector2(0.0f, 1.0f), Normal = new Vector3(0.0f, 0.0f, -1.0f) },
                };

            using (DataStream vertexBuffer = new DataStream(TerrainVertex.Size * 6, true, true))
            {
                vertexBuffer.WriteRange(vertices);
                vertexBuffer.Position = 0;

                // A new buffer is created for each call and disposed with the using block.
                using (SlimDX.Direct3D11.Buffer quadBuffer = new SlimDX.Direct3D11.Buffer(device, vertexBuffer, TerrainVertex.Size * 6, ResourceUsage.Dynamic, BindFlags.VertexBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0))
                {
                    device.ImmediateContext.VertexShader.Set(VertexShader);
                    device.ImmediateContext.PixelShader.Set(PixelShader);

                    device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                    device.ImmediateContext.InputAssembler.InputLayout = VertexLayout;

                    device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(quadBuffer, TerrainVertex.Size, 0));

                    ColourBuffer colourData = lightingBuffer;

                    using (DataStream colourBuffer = new DataStream(Marshal.SizeOf(colourData), true, true))
                    {
                        colourBuffer.Write<ColourBuffer>(colourData);
                        colourBuffer.Position = 0;
                        device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, colourBuffer), colourConstantBuffer, 0);
                    }

                    device.ImmediateContext.VertexShader.SetConstantBuffer(matrixConstantBuffer, 0);
                    device.ImmediateContext.PixelShader.SetConstantBuffer(colourConstantBuffer, 1);

                    device.ImmediateContext.PixelShader.SetSampler(pointSampler, 0);
                    device.ImmediateContext.PixelShader.SetSampler(linearSampler, 1);

                    DepthStencilStateDescription depthDescription = new DepthStencilStateDescription()
                    {
                        IsDepthEnabled = false,
                        IsStencilEnabled = false,
                        DepthWriteMask = DepthWriteMask.Zero
                    };

                    // The current depth state is saved and restored after the draw.
                    DepthStencilState depthState = device.ImmediateContext.OutputMerger.DepthStencilState;

                    // Depth and stencil are off, so the quad is drawn regardless of stored depth
                    // and writes no depth or stencil.
                    device.ImmediateContext.OutputMerger.DepthStencilState = DepthStencilState.FromDescription(device, depthDescription);
                    device.ImmediateContext.OutputMerger.DepthStencilState.Dispose();

                    // Six vertices make two triangles.
                    device.ImmediateContext.Draw(6, 0);

                    device.ImmediateContext.OutputMerger.DepthStencilState = depthState;
                }
            }
        }

        #endregion

        #region Interface Implementation

        /// <summary>
        /// Releases resources only when called with true; when called with false it does nothing.
        /// </summary>
        protected virtual void Dispose(bool managed)
        {
            if (managed)
            {
                if (swapChain != null)
                {
                    // The swap chain leaves fullscreen before it is released, because DXGI
                    // requires a swap chain to be windowed when it is released.
                    swapChain.IsFullScreen = false;
                }

                // Deferred targets and shaders go first, then meshes, interface, textures,
                // samplers, buffers and shaders, and the device last, after the objects created
                // from it.
                CleanUpDeferredRenderer();

                CleanupShaders();

                if (sphereVertices != null)
                {
                    sphereVertices.Dispose();
                    sphereVertices = null;
                }

                if (sphereIndices != null)
                {
                    sphereIndices.Dispose();
                    sphereIndices = null;
                }

                if (userInterfaceResource != null)
                {
                    userInterfaceResource.Dispose();
                    userInterfaceResource = null;
                }

                if (userInterfaceTexture != null)
                {
                    userInterfaceTexture.Dispose();
                    userInterfaceTexture = null;
                }

                // Releases each loaded texture's view; failed loads have none.
                foreach (SpriteTexture sprite in spriteTextures.Values)
                {
                    if (sprite.Texture != null)
                    {
                        sprite.Texture.Dispose();
                    }
                }

                spriteTextures.Dispose();

                if (pointSampler != null)
                {
                    pointSampler.Dispose();
                    pointSampler = null;
                }

                if (linearSampler != null)
                {
                    linearSampler.Dispose();
                    linearSampler = null;
                }

                if (textureResource != null)
                {
                    textureResource.Dispose();
                    textureResource = null;
                }

                if (playerTexture != null)
                {
                    playerTexture.Dispose();
                    playerTexture = null;
                }

                if (matrixConstantBuffer != null)
                {
                    matrixConstantBuffer.Dispose();
                    matrixConstantBuffer = null;
                }

                if (terrainVertexShader != null)
                {
                    terrainVertexShader.Dispose();
                    terrainVertexShader = null;
                }

                if (terrainPixelShader != null)
                {
                    terrainPixelShader.Dispose();
                    terrainPixelShader = null;
                }

                if (terrainInputLayout != null)
                {
                    terrainInputLayout.Dispose();
                    terrainInputLayout = null;
                }

                if (spriteVertexBuffer != null)
                {
                    spriteVertexBuffer.Dispose();
                    spriteVertexBuffer = null;
                }

                if (spriteVertexShader != null)
                {
                    spriteVertexShader.Dispose();
                    spriteVertexShader = null;
                }

                if (spritePixelShader != null)
                {
                    spritePixelShader.Dispose();
                    spritePixelShader = null;
                }

                if (spriteInputLayout != null)
                {
                    spriteInputLayout.Dispose();
                    spriteInputLayout = null;
                }

                if (colourVertexBuffer != null)
                {
                    colourVertexBuffer.Dispose();
                    colourVertexBuffer = null;
                }

                if (colourVertexShader != null)
                {
                    colourVertexShader.Dispose();
                    colourVertexShader = null;
                }

                if (colourPixelShader != null)
                {
                    colourPixelShader.Dispose();
                    colourPixelShader = null;
                }

                if (indoorPixelShader != null)
                {
                    indoorPixelShader.Dispose();
                    indoorPixelShader = null;
                }

                if (colourInputLayout != null)
                {
                    colourInputLayout.Dispose();
                    colourInputLayout = null;
                }

                if (colourConstantBuffer != null)
                {
                    colourConstantBuffer.Dispose();
                    colourConstantBuffer = null;
                }

                if (depthStencil != null)
                {
                    depthStencil.Dispose();
                    depthStencil = null;
                }

                if (depthStencilView != null)
                {
                    depthStencilView.Dispose();
                    depthStencilView = null;
                }

                if (renderView != null)
                {
                    renderView.Dispose();
                    renderView = null;
                }

                // The swap chain is released unless it is already disposed.
                if (swapChain != null && !swapChain.Disposed)
                {
                    swapChain.Dispose();
                    swapChain = null;
                }

                if (device != null)
                {
                    // The state bound to the context at this point, from the last
                    // InitialiseDepthBuffer call or a restore by a draw, is disposed before the
                    // device.
                    if (device.ImmediateContext.OutputMerger.DepthStencilState != null)
                    {
                        device.ImmediateContext.OutputMerger.DepthStencilState.Dispose();
                    }

                    // The device goes last, after every object created from it.
                    device.Dispose();
                    device = null;
                }
            }
        }

        /// <summary>
        /// Creates the DX11 device.
        /// </summary>
        /// <param name="window">The window to attach the device and the swapchain to</param>
        /// <returns>True if successful</returns>
        bool CreateDeviceAndSwapChain(Form window)
        {
            // BgraSupport asks for a device that supports BGRA-ordered formats.
            DeviceCreationFlags flags = DeviceCreationFlags.BgraSupport;
            FeatureLevel[] featureLevels = new FeatureLevel[0];

            // Creates a hardware device; the feature level it reaches decides the shader profiles
            // below.
            device = new Device(DriverType.Hardware, flags, featureLevels);

            Format backBufferFormat = Format.R8G8B8A8_UNorm;
            // The back buffer uses 16-bit float when it can be a render target and 8-bit UNorm
            // otherwise, the same choice the deferred textures make.
            FormatSupport formatSupport = device.CheckFormatSupport(Format.R16G16B16A16_Float);

            if (formatSupport.HasFlag(FormatSupport.RenderTarget))
            {
                backBufferFormat = Format.R16G16B16A16_Float;
            }

            // A single buffer, windowed at client size, with a 60 Hz mode and no multisampling;
            // AllowModeSwitch lets a fullscreen switch change the display mode.
            SwapChainDescription swapChainDescription = new SwapChainDescription()
            {
                BufferCount = 1,
                Usage = Usage.RenderTargetOutput,
                OutputHandle = window.Handle,
                IsWindowed = true,
                ModeDescription = new ModeDescription(window.ClientSize.Width, window.ClientSize.Height, new Rational(60, 1), backBufferFormat),
                SampleDescription = new SampleDescription(1, 0),
                Flags = SwapChainFlags.AllowModeSwitch,
                SwapEffect = SwapEffect.Discard
            };

            swapChain = new SwapChain(Device.Factory, device, swapChainDescription);

            // Level 9 devices need level_9 profiles: 9_1 and 9_2 use the 9_1 variants and 9_3 uses
            // its own, while any other level keeps vs_4_0 and ps_4_0.
            switch (device.FeatureLevel)
            {
                case FeatureLevel.Level_9_1:
                case FeatureLevel.Level_9_2:
                    vertexShaderProfile = "vs_4_0_level_9_1";
                    pixelShaderProfile = "ps_4_0_level_9_1";
                    break;

                case FeatureLevel.Level_9_3:
                    vertexShaderProfile = "vs_4_0_level_9_3";
                    pixelShaderProfile = "ps_4_0_level_9_3";
                    break;
            }

            return true;
        }

        /// <summary>
        /// Creates a new depth buffer.
        /// </summary>
        DepthStencilView InitialiseDepthBuffer(int width, int height)
        {
            // 24-bit depth with 8-bit stencil, matching the 0xFF stencil masks used by the light
            // passes.
            Texture2DDescription texDescription = new Texture2DDescription()
            {
                Width = width,
                Height = height,
                ArraySize = 1,
                MipLevels = 1,
                Format = Format.D24_UNorm_S8_UInt,
                SampleDescription = new SampleDescription(1, 0),
                Usage = ResourceUsage.Default,
                BindFlags = BindFlags.DepthStencil,
                CpuAccessFlags = CpuAccessFlags.None,
                OptionFlags = ResourceOptionFlags.None,
            };

            // The texture wrapper is disposed at the end of the block; the returned view holds its
            // own reference to the texture.
            using (Texture2D texture = new Texture2D(Device, texDescription))
            {
                // Default state: a Less depth test with depth writes, and a stencil that counts
                // depth failures, incremented on front faces and decremented on back faces;
                // Increment and Decrement wrap at 255 and 0.
                DepthStencilStateDescription depthDescription = new DepthStencilStateDescription()
                {
                    IsDepthEnabled = true,
                    DepthWriteMask = DepthWriteMask.All,
                    DepthComparison = Comparison.Less,

                    IsStencilEnabled = true,
                    StencilReadMask = 0xFF,
                    StencilWriteMask = 0xFF,

                    FrontFace = new DepthStencilOperationDescription() { FailOperation = StencilOperation.Keep, DepthFailOperation = StencilOperation.Increment, PassOperation = StencilOperation.Keep, Comparison = Comparison.Always },
                    BackFace = new DepthStencilOperationDescription() { FailOperation = StencilOperation.Keep, DepthFailOperation = StencilOperation.Decrement, PassOperation = StencilOperation.Keep, Comparison = Comparison.Always },
                };

                DepthStencilState depthState = DepthStencilState.FromDescription(Device, depthDescription);

                // Binds the new state on the context as a side effect; the object is not kept in a
                // field, and each call replaces the previous binding.
                Device.ImmediateContext.OutputMerger.DepthStencilState = depthState;

                DepthStencilViewDescription depthViewDescription = new DepthStencilViewDescription()
                {
                    Format = Format.D24_UNorm_S8_UInt,
                    Dimension = DepthStencilViewDimension.Texture2D,
                    MipSlice = 0
                };

                // The returned view belongs to the caller, which stores and later disposes it.
                return new DepthStencilView(Device, texture, depthViewDescription);
            }
        }

        /// <summary>
        /// Loads and compiles all shaders.
        /// </summary>
        void CompileShaders()
        {
            #region Terrain Shaders

            // All fixed shaders compile with strictness and the current profiles.
            ShaderFlags shaderFlags = ShaderFlags.EnableStrictness;
  
            string tempErrors = null;
            // The path is relative to the working directory.
            using (ShaderBytecode terrainVShaderCode = ShaderBytecode.CompileFromFile("Assets/Shaders/terrain.fx", "VShader", vertexShaderProfile, shaderFlags, EffectFlags.None, null, null, out tempErrors))
            {
                // Compile errors are shown in a message box.
                if (terrainVShaderCode == null)
                {
                    MessageBox.Show(tempErrors);
                }

                terrainVertexShader = new VertexShader(device, terrainVShaderCode);
                // The layout is built from TerrainVertex.Elements against this shader's input
                // signature.
                terrainInputLayout = new InputLayout(device, ShaderSignature.GetInputSignature(terrainVShaderCode), TerrainVertex.Elements);
            }

            using (ShaderBytecode terrainPShaderCode = ShaderBytecode.CompileFromFile("Assets/Shaders/terrain.fx", "PShader", pixelShaderProfile, shaderFlags, EffectFlags.None, null, null, out tempErrors))
            {
                if (terrainPShaderCode == null)
                {
                    MessageBox.Show(tempErrors);
                }

                terrainPixelShader = new PixelShader(device, terrainPShaderCode);
            }

            #endregion

            #region Sprite Shaders

            using (ShaderBytecode spriteVShaderCode = ShaderBytecode.CompileFromFile("Assets/Shaders/texture.fx", "VShader", vertexShaderProfile, shaderFlags, EffectFlags.None, null, null, out tempErrors))
            {
                if (spriteVShaderCode == null)
                {
                    MessageBox.Show(tempErrors);
                }

                spriteVertexShader = new VertexShader(device, spriteVShaderCode);
                // The TextureVertex layout is used for both sprite batches and the interface quad.
                spriteInputLayout = new InputLayout(device, ShaderSignature.GetInputSignature(spriteVShaderCode), TextureVertex.Elements);
            }

            using (ShaderBytecode spritePShaderCode = ShaderBytecode.CompileFromFile("Assets/Shaders/texture.fx", "PShader", pixelShaderProfile, shaderFlags, EffectFlags.None, null, null, out tempErrors))
            {
                if (spritePShaderCode == null)
                {
                    MessageBox.Show(tempErrors);
                }

                spritePixelShader = new PixelShader(device, spritePShaderCode);
            }

            #endregion

            #region Colour Shaders

            using (ShaderBytecode colourVShaderCode = ShaderBytecode.CompileFromFile("Assets/Shaders/colour.fx", "VShader", vertexShaderProfile, shaderFlags, EffectFlags.None, null, null, out tempErrors))
            {
                if (colourVShaderCode == null)
                {
                    MessageBox.Show(tempErrors);
                }

                colourVertexShader = new VertexShader(device, colourVShaderCode);
                // The ColourVertex layout matches colourVertexBuffer.
                colourInputLayout = new InputLayout(device, ShaderSignature.GetInputSignature(colourVShaderCode), ColourVertex.Elements);
            }

            using (ShaderBytecode colourPShaderCode = ShaderBytecode.CompileFromFile("Assets/Shaders/colour.fx", "PShader", pixelShaderProfile, shaderFlags, EffectFlags.None, null, null, out tempErrors))
            {
                if (colourPShaderCode == null)
                {
                    MessageBox.Show(tempErrors);
                }

                colourPixelShader = new PixelShader(device, colourPShaderCode);
            }

            #endregion
        }

        #endregion

        #region User Interface

        /// <summary>
        /// Sets up pixel coordinates: ProjectionMatrix maps x from 0 to width and y from 0 to
        /// height, with the origin at bottom left, and depth from 1 to 255, while world and view
        /// are identity. In an 800 by 600 window, (400, 300) lands at the centre.
        /// </summary>
        private void SetUserInterfaceMatrices(int width, int height)
        {
            WorldMatrix = Matrix.Identity;
            ViewMatrix = Matrix.Identity;
            ProjectionMatrix = Matrix.OrthoOffCenterLH(0, width, 0, height, 1, 255);
        }

        private void InitialiseUserInterface()
        {
            // A fixed 800 by 600 size, independent of the window; Dynamic usage with CPU write
            // lets it be mapped with WriteDiscard each frame.
            Texture2DDescription textureDescription = new Texture2DDescription()
            {
                Width = 800,
                Height = 600,
                ArraySize = 1,
                SampleDescription = new SampleDescription(1, 0),
                MipLevels = 1,
                Format = Format.R8G8B8A8_UNorm,
                BindFlags = BindFlags.ShaderResource,
                CpuAccessFlags = CpuAccessFlags.Write,
                Usage = ResourceUsage.Dynamic
            };

            userInterfaceTexture = new Texture2D(device, textureDescription);
            userInterfaceResource = new ShaderResourceView(device, userInterfaceTexture);
        }

        /// <summary>
        /// Uploads the caller's bitmap to the interface texture and alpha-blends it over the whole
        /// back buffer.
        /// </summary>
        private void RenderUserInterface(byte[] userInterfaceBitmap)
        {
            if (userInterfaceBitmap == null)
            {
                return;
            }

            // WriteDiscard maps fresh memory for the texture; the bytes are copied in array order
            // from the start of the mapping, four per texel.
            DataBox mappedTexture = device.ImmediateContext.MapSubresource(userInterfaceTexture, 0, 0, MapMode.WriteDiscard, MapFlags.None);
            mappedTexture.Data.Write(userInterfaceBitmap, 0, userInterfaceBitmap.Length);
            device.ImmediateContext.UnmapSubresource(userInterfaceTexture, 0);

            // The sprite shaders are bound directly, so the active identifiers held for SetShaders
            // are untouched.
            device.ImmediateContext.VertexShader.Set(spriteVertexShader);
            device.ImmediateContext.PixelShader.Set(spritePixelShader);

            // Uses the matrices SetUserInterfaceMatrices has just set.
            matrixBuffer.World = Matrix.Transpose(WorldMatrix);
            matrixBuffer.ViewProjection = Matrix.Transpose(ViewMatrix * ProjectionMatrix);
            matrixBuffer.InvertedViewProjection = Matrix.Transpose(Matrix.Invert(ViewMatrix * ProjectionMatrix));

            DataStream matrixData = new DataStream(Marshal.SizeOf(matrixBuffer), true, true);
            matrixData.Write<MatrixBuffer>(matrixBuffer);
            matrixData.Position = 0;
            device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, matrixData), matrixConstantBuffer, 0);
            matrixData.Dispose();

            // unlitBuffer keeps the overlay independent of the Ambient and light settings.
            ColourBuffer colourData = unlitBuffer;
     
            float windowWidth = window.ClientSize.Width;
            float windowHeight = window.ClientSize.Height;

            // A quad spanning the client area in pixel coordinates at z = 1, the projection's near
            // plane; V is flipped so the bitmap's first row appears at the top.
            TextureVertex[] vertices =
            {
                new TextureVertex() { Position = new Vector3(0.0f, 0.0f, 1.0f), TextureCoordinate = new Vector2(0.0f, 1.0f) },
                new TextureVertex() { Position = new Vector3(0.0f, windowHeight, 1.0f), TextureCoordinate = new Vector2(0.0f, 0.0f) },
                new TextureVertex() { Position = new Vector3(windowWidth, windowHeight, 1.0f), TextureCoordinate = new Vector2(1.0f, 0.0f) },
                new TextureVertex() { Position = new Vector3(windowWidth, windowHeight, 1.0f), TextureCoordinate = new Vector2(1.0f, 0.0f) },
                new TextureVertex() { Position = new Vector3(windowWidth, 0.0f, 1.0f), TextureCoordinate = new Vector2(1.0f, 1.0f) },
                new TextureVertex() { Position = new Vector3(0.0f, 0.0f, 1.0f), TextureCoordinate = new Vector2(0.0f, 1.0f) }
            };

            using (DataStream vertexBuffer = new DataStream(TextureVertex.Size * 6, true, true))
            {
                vertexBuffer.WriteRange(vertices);
                vertexBuffer.Position = 0;

                // The shared sprite buffer is reused if it is large enough for these six vertices.
                if (spriteVertexBuffer != null)
                {
                    if (spriteVertexBuffer.Description.SizeInBytes < vertexBuffer.Length)
                    {
                        spriteVertexBuffer.Dispose();
                        spriteVertexBuffer = null;
                    }
                }

                if (spriteVertexBuffer == null)
                {
                    spriteVertexBuffer = new Buffer(device, vertexBuffer, (int)vertexBuffer.Length, ResourceUsage.Dynamic, BindFlags.VertexBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
                }
                else
                {
                    DataBox mappedBuffer = device.ImmediateContext.MapSubresource(spriteVertexBuffer, MapMode.WriteDiscard, MapFlags.None);
                    vertexBuffer.CopyTo(mappedBuffer.Data);
                    device.ImmediateContext.UnmapSubresource(spriteVertexBuffer, 0);
                }

                device.ImmediateContext.InputAssembler.InputLayout = spriteInputLayout;
                device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(spriteVertexBuffer, TextureVertex.Size, 0));

                using (SlimDX.DataStream colourBuffer = new DataStream(Marshal.SizeOf(colourData), true, true))
                {
                    colourBuffer.Write<ColourBuffer>(colourData);
                    colourBuffer.Position = 0;
                    device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, colourBuffer), colourConstantBuffer, 0);
                }

                device.ImmediateContext.VertexShader.SetConstantBuffer(matrixConstantBuffer, 0);
                device.ImmediateContext.PixelShader.SetConstantBuffer(colourConstantBuffer, 1);
                device.ImmediateContext.PixelShader.SetShaderResource(userInterfaceResource, 0);
                device.ImmediateContext.PixelShader.SetSampler(pointSampler, 0);
                device.ImmediateContext.PixelShader.SetSampler(linearSampler, 1);

                // The caller's depth and blend states are saved so they can be restored after the
                // overlay.
                DepthStencilState previousDepthState = device.ImmediateContext.OutputMerger.DepthStencilState;
                BlendState previousBlendState = device.ImmediateContext.OutputMerger.BlendState;

                DepthStencilStateDescription spriteDepthDescription = new DepthStencilStateDescription()
                {
                    IsDepthEnabled = false,
                    IsStencilEnabled = false,
                    DepthWriteMask = DepthWriteMask.Zero
                };

                // Standard alpha blending on colour: result = src × srcAlpha + dst × (1 −
                // srcAlpha), so a texel with alpha 0.25 contributes a quarter. Alpha itself is
                // written as 0, from Zero × src + Zero × dst.
                BlendStateDescription spriteBlendDescription = new BlendStateDescription()
                {
                    AlphaToCoverageEnable = false,
                    IndependentBlendEnable = false
                };

                spriteBlendDescription.RenderTargets[0].BlendEnable = true;
                spriteBlendDescription.RenderTargets[0].RenderTargetWriteMask = ColorWriteMaskFlags.All;
                spriteBlendDescription.RenderTargets[0].BlendOperation = BlendOperation.Add;
                spriteBlendDescription.RenderTargets[0].SourceBlend = BlendOption.SourceAlpha;
                spriteBlendDescription.RenderTargets[0].DestinationBlend = BlendOption.InverseSourceAlpha;
                spriteBlendDescription.RenderTargets[0].BlendOperationAlpha = BlendOperation.Add;
                spriteBlendDescription.RenderTargets[0].SourceBlendAlpha = BlendOption.Zero;
                spriteBlendDescription.RenderTargets[0].DestinationBlendAlpha = BlendOption.Zero;

                // Depth is off so the overlay lands on top regardless of what the depth buffer
                // holds.
                device.ImmediateContext.OutputMerger.DepthStencilState = DepthStencilState.FromDescription(device, spriteDepthDescription);
                device.ImmediateContext.OutputMerger.BlendState = BlendState.FromDescription(device, spriteBlendDescription);

                device.ImmediateContext.Draw(6, 0);

                // The temporary states are released and the caller's are restored.
                device.ImmediateContext.OutputMerger.BlendState.Dispose();
                device.ImmediateContext.OutputMerger.BlendState = previousBlendState;

                device.ImmediateContext.OutputMerger.DepthStencilState.Dispose();
                device.ImmediateContext.OutputMerger.DepthStencilState = previousDepthState;
            }
        }

        #endregion

        #region Sphere Methods

        /// <summary>
        /// Builds a unit sphere once, from rings of width vertices at height − 2 latitudes plus two
        /// poles; later calls return at once, so the arguments after the first call have no effect.
        /// </summary>
        private void GenerateSphere(int width, int height)
        {
            if (sphereVertices != null)
            {
                return;
            }

            // For width = height = 16: 14 rings × 16 vertices + 2 poles = 226 vertices.
            int vertexCount = ((height - 2) * width) + 2;
            Vector3[] vertices = new Vector3[vertexCount];

            // The triangle count is 14 × 15 × 2 = 420 for the 16 by 16 sphere, and three indices
            // per triangle gives 1,260 indices.
            int indexCount = (((height - 2) * (width - 1)) * 2);
            int[] indices = new int[indexCount * 3];

            int vertexIndex = 0;

            // Generate Vertices
            for (int y = 1; y < height - 1; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    // The latitude is y/(height − 1) of π, so y from 1 to 14 skips the poles at 0
                    // and π; the longitude is x/(width − 1) of 2π, so x = 0 and x = 15 coincide
                    // and the seam column is duplicated.
                    double heightStep = (y / (height - 1.0)) * Math.PI;
                    double widthStep = (x / (width - 1.0)) * 2.0 * Math.PI;

                    // Spherical to Cartesian coordinates with Y up; negating Z sets the direction
                    // in which each ring runs around the Y axis.
                    vertices[vertexIndex].X = (float)(Math.Sin(heightStep) * Math.Cos(widthStep));
                    vertices[vertexIndex].Y = (float)(Math.Cos(heightStep));
                    vertices[vertexIndex].Z = (float)(-Math.Sin(heightStep) * Math.Sin(widthStep));

                    vertexIndex++;
                }
            }

            // The top pole is at index (height − 2) × width, which is 224 for the default size.
            vertices[vertexIndex].X = 0;
            vertices[vertexIndex].Y = 1;
            vertices[vertexIndex].Z = 0;

            vertexIndex++;

            // The bottom pole follows, at index 225 for the default size.
            vertices[vertexIndex].X = 0;
            vertices[vertexIndex].Y = -1;
            vertices[vertexIndex].Z = 0;

            vertexIndex = 0;

            // Generate Indices
            for (int y = 0; y < height - 3; y++)
            {
                for (int x = 0; x < width - 1; x++)
                {
                    // Each quad between ring y and ring y + 1 splits into two triangles; rings 0
                    // to height − 4 give 13 bands × 15 quads × 2 = 390 triangles for the default
                    // size.
                    indices[vertexIndex++] = (y * width) + x;
                    indices[vertexIndex++] = ((y + 1) * width) + (x + 1);
                    indices[vertexIndex++] = (y * width) + (x + 1);

                    indices[vertexIndex++] = (y * width) + x;
                    indices[vertexIndex++] = ((y + 1) * width) + x;
                    indices[vertexIndex++] = ((y + 1) * width) + (x + 1);
                }
            }

            // Caps: each of the width − 1 segments fans to the top pole with ring 0 and to the
            // bottom pole with the last ring, which starts at index (height − 3) × width = 208.
            // That gives 15 × 2 = 30 triangles, completing the 420.
            for (int x = 0; x < width - 1; x++)
            {
                indices[vertexIndex++] = ((height - 2) * width);
                indices[vertexIndex++] = x;
                indices[vertexIndex++] = x + 1;

                indices[vertexIndex++] = ((height - 2) * width) + 1;
                indices[vertexIndex++] = ((height - 3) * width) + x + 1;
                indices[vertexIndex++] = ((height - 3) * width) + x;
            }

            using (SlimDX.DataStream vertexData = new DataStream(TerrainVertex.Size * vertices.Length, true, true))
            {
                foreach (Vector3 vertex in vertices)
                {
                    // Each unit-sphere position, normalised, serves as its own normal; texture
                    // coordinates are all zero.
                    vertexData.Write<TerrainVertex>(new TerrainVertex() { Position = vertex, Normal = vertex.Normalise(), TextureCoordinate = new Vector2(0, 0) });
                }

                vertexData.Position = 0;

                // The vertex buffer holds 226 TerrainVertex entries for the default size.
                sphereVertices = new Buffer(device, vertexData, TerrainVertex.Size * vertices.Length, ResourceUsage.Dynamic, BindFlags.VertexBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
            }

            using (SlimDX.DataStream indexData = new DataStream(sizeof(uint) * indices.Length, true, true))
            {
                foreach (int index in indices)
                {
                    // Indices are written as 32-bit unsigned values, matching the R32_UInt index
                    // format used by the draws.
                    indexData.Write((uint)index);
                }

                indexData.Position = 0;

                sphereIndices = new Buffer(device, indexData, sizeof(uint) * indices.Length, ResourceUsage.Dynamic, BindFlags.IndexBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
            }
        }

        /// <summary>
        /// Draws the shared sphere mesh at (x, y, z) with the active shaders and the current
        /// lightingBuffer.
        /// </summary>
        private void RenderSphere(float x, float y, float z, float radius)
        {
            // Scale, then translate: a unit-radius vertex ends 2 × radius from the centre. With
            // radius 5 at (1, 0, 0), the (1, 0, 0) vertex lands at (11, 0, 0).
            matrixBuffer.World = Matrix.Transpose(Matrix.Scaling(radius * 2, radius * 2, radius * 2) * Matrix.Translation(x, y, z));
            matrixBuffer.ViewProjection = Matrix.Transpose(ViewMatrix * ProjectionMatrix);

            using (DataStream matrixData = new DataStream(Marshal.SizeOf(matrixBuffer), true, true))
            {
                matrixData.Write<MatrixBuffer>(matrixBuffer);
                matrixData.Position = 0;

                device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, matrixData), matrixConstantBuffer, 0);
            }

            // Builds the mesh on first use.
            GenerateSphere(16, 16);

            device.ImmediateContext.VertexShader.Set(VertexShader);
            device.ImmediateContext.PixelShader.Set(PixelShader);

            device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
            device.ImmediateContext.InputAssembler.InputLayout = VertexLayout;
            device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(sphereVertices, TerrainVertex.Size, 0));
            device.ImmediateContext.InputAssembler.SetIndexBuffer(sphereIndices, Format.R32_UInt, 0);

            ColourBuffer colourData = lightingBuffer;

            using (SlimDX.DataStream colourBuffer = new DataStream(Marshal.SizeOf(colourData), true, true))
            {
                colourBuffer.Write<ColourBuffer>(colourData);
                colourBuffer.Position = 0;
                device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, colourBuffer), colourConstantBuffer, 0);
            }

            device.ImmediateContext.VertexShader.SetConstantBuffer(matrixConstantBuffer, 0);
            device.ImmediateContext.PixelShader.SetConstantBuffer(colourConstantBuffer, 1);

            device.ImmediateContext.PixelShader.SetSampler(pointSampler, 0);
            device.ImmediateContext.PixelShader.SetSampler(linearSampler, 1);

            // Binds the texture with identifier 0, the first one CreateSprite loaded.
            SpriteTexture sprite = spriteTextures[0UL];
            device.ImmediateContext.PixelShader.SetShaderResource(sprite.Texture, 0);
            device.ImmediateContext.PixelShader.SetSampler(pointSampler, 0);
            device.ImmediateContext.PixelShader.SetSampler(linearSampler, 1);

            // Draws 1,260 indices for the default sphere.
            device.ImmediateContext.DrawIndexed(sphereIndices.Description.SizeInBytes / 4, 0, 0);
        }

        #endregion

        #region Sprite Methods

        /// <summary>
        /// Loads a texture file, uploading it to the gfx card as a texture.
        /// </summary>
        /// <param name="textureFile">The texture file to load</param>
        /// <param name="isLit">True if lighting should apply to the texture, false for sprites and HUD graphics</param>
        /// <returns>The texture's identifier</returns>
        public UInt64 CreateSprite(string textureFile, bool isLit)
        {
            SpriteTexture sprite;

            // A file path already seen returns its identifier without reloading, and isLit then
            // comes from the first load.
            if (!spriteTextures.TryGetValue(textureFile, out sprite))
            {
                // The Texture2D wrapper is disposed at the end of the block; the view created
                // below keeps its own reference to the texture.
                using (SlimDX.Direct3D11.Texture2D texture = SlimDX.Direct3D11.Texture2D.FromFile(device, textureFile))
                {
                    // A null texture counts as a failed load.
                    if (texture != null)
                    {
                        ShaderResourceView textureResource = new ShaderResourceView(device, texture);

                        sprite = new SpriteTexture()
                        {
                            Identifier = nextSpriteTextureId,
                            Texture = textureResource,
                            Width = texture.Description.Width,
                            Height = texture.Description.Height,
                            IsLit = isLit
                        };

                        // The entry is stored under both keys, then the counter moves on: the
                        // first file gets 0 and the next gets 1.
                        spriteTextures.Add(sprite.Identifier, textureFile, sprite);
                        nextSpriteTextureId++;
                    }
                    else
                    {
                        // A failed load is still recorded, with no view and zero size, so later
                        // calls for the same path return this identifier without retrying.
                        Console.WriteLine("WARNING: Unable to load texture file {0}", textureFile);

                        sprite = new SpriteTexture()
                        {
                            Identifier = nextSpriteTextureId,
                            Texture = null,
                            Width = 0,
                            Height = 0,
                            IsLit = isLit
                        };

                        spriteTextures.Add(sprite.Identifier, textureFile, sprite);
                        nextSpriteTextureId++;
                    }
                }
            }

            return sprite.Identifier;
        }

        public Vector2 GetSpriteSize(UInt64 sprite)
        {
            // Returns the size recorded at load time, which is (0, 0) for a failed load.
            SpriteTexture texture = spriteTextures[sprite];
            return new Vector2(texture.Width, texture.Height);
        }

        private void RenderSpriteQueue()
        {
            // All batches share the sprite shaders and a single matrix upload taken from the
            // public matrices.
            device.ImmediateContext.VertexShader.Set(spriteVertexShader);
            device.ImmediateContext.PixelShader.Set(spritePixelShader);

            matrixBuffer.World = Matrix.Transpose(WorldMatrix);
            matrixBuffer.ViewProjection = Matrix.Transpose(ViewMatrix * ProjectionMatrix);
            matrixBuffer.InvertedViewProjection = Matrix.Transpose(Matrix.Invert(ViewMatrix * ProjectionMatrix));

            DataStream matrixData = new DataStream(Marshal.SizeOf(matrixBuffer), true, true);
            matrixData.Write<MatrixBuffer>(matrixBuffer);
            matrixData.Position = 0;
            device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, matrixData), matrixConstantBuffer, 0);
            matrixData.Dispose();

            foreach (KeyValuePair<UInt64, List<QueuedSprite>> spriteBatch in spriteQueue)
            {
                // Empty lists left over from earlier frames are skipped.
                if (spriteBatch.Value.Count > 0)
                {
                    SpriteTexture texture = spriteTextures[spriteBatch.Key];
                    ColourBuffer colour;

                    // IsLit picks the colour constants for the whole batch.
                    if (texture.IsLit)
                    {
                        colour = lightingBuffer;
                    }
                    else
                    {
                        colour = unlitBuffer;
                    }

                    // Six TextureVertex entries per sprite, so 10 sprites need 60.
                    using (DataStream vertexBuffer = new DataStream(TextureVertex.Size * spriteBatch.Value.Count * 6, true, true))
                    {
                        for (int i = 0; i < spriteBatch.Value.Count; i++)
                        {
                            QueuedSprite sprite = spriteBatch.Value[i];

                            // Worked example: x = 10, y = 20, width 32, height 16 and UVs 0, 0, 1,
                            // 1 give corners (10, 20) to (42, 36). (10, 20) samples (0, 1) and
                            // (10, 36) samples (0, 0), so the texture's top row is drawn at the
                            // higher y.
                            vertexBuffer.Write<TextureVertex>(new TextureVertex() { Position = new Vector3(sprite.X, sprite.Y, sprite.Z), TextureCoordinate = new Vector2(sprite.TextureU, sprite.TextureV + sprite.TextureH) });
                            vertexBuffer.Write<TextureVertex>(new TextureVertex() { Position = new Vector3(sprite.X, sprite.Y + sprite.Height, sprite.Z), TextureCoordinate = new Vector2(sprite.TextureU, sprite.TextureV) });
                            vertexBuffer.Write<TextureVertex>(new TextureVertex() { Position = new Vector3(sprite.X + sprite.Width, sprite.Y + sprite.Height, sprite.Z), TextureCoordinate = new Vector2(sprite.TextureU + sprite.TextureW, sprite.TextureV) });
                            vertexBuffer.Write<TextureVertex>(new TextureVertex() { Position = new Vector3(sprite.X + sprite.Width, sprite.Y + sprite.Height, sprite.Z), TextureCoordinate = new Vector2(sprite.TextureU + sprite.TextureW, sprite.TextureV) });
                            vertexBuffer.Write<TextureVertex>(new TextureVertex() { Position = new Vector3(sprite.X + sprite.Width, sprite.Y, sprite.Z), TextureCoordinate = new Vector2(sprite.TextureU + sprite.TextureW, sprite.TextureV + sprite.TextureH) });
                            vertexBuffer.Write<TextureVertex>(new TextureVertex() { Position = new Vector3(sprite.X, sprite.Y, sprite.Z), TextureCoordinate = new Vector2(sprite.TextureU, sprite.TextureV + sprite.TextureH) });
                        }

                        vertexBuffer.Position = 0;

                        // The shared buffer only grows, and is replaced only when this batch needs
                        // more bytes than it holds.
                        if (spriteVertexBuffer != null)
                        {
                            if (spriteVertexBuffer.Description.SizeInBytes < vertexBuffer.Length)
                            {
                                spriteVertexBuffer.Dispose();
                                spriteVertexBuffer = null;
                            }
                        }

                        if (spriteVertexBuffer == null)
                        {
                            spriteVertexBuffer = new Buffer(device, vertexBuffer, (int)vertexBuffer.Length, ResourceUsage.Dynamic, BindFlags.VertexBuffer, CpuAccessFlags.Write, ResourceOptionFlags.None, 0);
                        }
                        else
                        {
                            DataBox mappedBuffer = device.ImmediateContext.MapSubresource(spriteVertexBuffer, MapMode.WriteDiscard, MapFlags.None);
                            vertexBuffer.CopyTo(mappedBuffer.Data);
                            device.ImmediateContext.UnmapSubresource(spriteVertexBuffer, 0);
                        }

                        device.ImmediateContext.InputAssembler.InputLayout = spriteInputLayout;
                        device.ImmediateContext.InputAssembler.PrimitiveTopology = PrimitiveTopology.TriangleList;
                        device.ImmediateContext.InputAssembler.SetVertexBuffers(0, new VertexBufferBinding(spriteVertexBuffer, TextureVertex.Size, 0));

                        // matrixData is reused as the stream for the colour constants.
                        matrixData = new DataStream(Marshal.SizeOf(colour), true, true);
                        matrixData.Write<ColourBuffer>(colour);
                        matrixData.Position = 0;
                        device.ImmediateContext.UpdateSubresource(new DataBox(0, 0, matrixData), colourConstantBuffer, 0);
                        matrixData.Dispose();

                        device.ImmediateContext.VertexShader.SetConstantBuffer(matrixConstantBuffer, 0);
                        device.ImmediateContext.PixelShader.SetConstantBuffer(colourConstantBuffer, 1);

                        // The batch's texture view goes to slot 0.
                        device.ImmediateContext.PixelShader.SetShaderResource(texture.Texture, 0);
                        device.ImmediateContext.PixelShader.SetSampler(pointSampler, 0);
                        device.ImmediateContext.PixelShader.SetSampler(linearSampler, 1);

                        // One draw per texture, of count × 6 vertices.
                        device.ImmediateContext.Draw(spriteBatch.Value.Count * 6, 0);
                    }
                }
            }
        }

        #endregion
    }
}
