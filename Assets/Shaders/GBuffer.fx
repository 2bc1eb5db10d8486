// GBuffer: instanced cubes (TerrainVertex + INSTANCEPOSITION in slot 1) written to the
// position, normal and diffuse targets.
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

Texture2D Diffuse : register(t0);
SamplerState PointSampler : register(s0);

struct VIn
{
    float3 Position : POSITION;
    float3 Normal : NORMAL;
    float2 TexCoord : TEXCOORD0;
    float3 Instance : INSTANCEPOSITION;
};

struct VOut
{
    float4 Position : SV_Position;
    float3 WorldPosition : TEXCOORD0;
    float3 Normal : TEXCOORD1;
    float2 TexCoord : TEXCOORD2;
};

struct POut
{
    float4 Position : SV_Target0;
    float4 Normal : SV_Target1;
    float4 Diffuse : SV_Target2;
};

VOut VShader(VIn input)
{
    VOut output;
    float4 world = mul(float4(input.Position + input.Instance, 1.0f), World);
    output.Position = mul(world, ViewProjection);
    output.WorldPosition = world.xyz;
    output.Normal = mul(input.Normal, (float3x3)World);
    output.TexCoord = input.TexCoord;
    return output;
}

POut PShader(VOut input)
{
    POut output;
    output.Position = float4(input.WorldPosition, 1.0f);
    output.Normal = float4(normalize(input.Normal), 0.0f);
    output.Diffuse = Diffuse.Sample(PointSampler, input.TexCoord);
    return output;
}
