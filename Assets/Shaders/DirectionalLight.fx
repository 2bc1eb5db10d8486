// DirectionalLight: full-screen quad (TerrainVertex). Reads position, normal and diffuse
// (t0..t2) and adds into the diffuse and specular accumulation targets.
// LightPosition.xyz holds the normalised direction the light travels.
cbuffer MatrixBuffer : register(b0)
{
    float4x4 World;
    float4x4 ViewProjection;
    float4x4 InvertedViewProjection;
};

cbuffer ColourBuffer : register(b1)
{
    float4 Colour;
    float4 LightPosition;
    float3 LightColour;
    float LightRange;
    float4 Ambient;
};

Texture2D PositionMap : register(t0);
Texture2D NormalMap : register(t1);
Texture2D DiffuseMap : register(t2);

struct VIn { float3 Position : POSITION; };
struct VOut { float4 Position : SV_Position; };
struct POut
{
    float4 Diffuse : SV_Target0;
    float4 Specular : SV_Target1;
};

VOut VShader(VIn input)
{
    VOut output;
    output.Position = float4(input.Position, 1.0f);
    return output;
}

POut PShader(VOut input)
{
    int3 pixel = int3((int2)input.Position.xy, 0);
    float4 position = PositionMap.Load(pixel);
    float3 normal = NormalMap.Load(pixel).xyz;
    float4 diffuse = DiffuseMap.Load(pixel);

    float lambert = saturate(dot(normal, -LightPosition.xyz)) * position.w;

    POut output;
    output.Diffuse = float4(diffuse.rgb * LightColour * lambert, 1.0f);
    output.Specular = float4(LightColour * pow(lambert, 32.0f), 1.0f);
    return output;
}
