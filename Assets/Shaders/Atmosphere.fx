// Atmosphere: sky sphere (TerrainVertex), shaded from horizon to zenith and dimmed by Ambient.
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

struct VIn { float3 Position : POSITION; };
struct VOut
{
    float4 Position : SV_Position;
    float Height : TEXCOORD0;
};

VOut VShader(VIn input)
{
    VOut output;
    output.Position = mul(mul(float4(input.Position, 1.0f), World), ViewProjection);
    output.Height = input.Position.y;
    return output;
}

float4 PShader(VOut input) : SV_Target
{
    float3 horizon = float3(0.7f, 0.8f, 0.9f);
    float3 zenith = float3(0.2f, 0.4f, 0.8f);
    float3 sky = lerp(horizon, zenith, saturate(input.Height));
    return float4(sky * Ambient.rgb, 1.0f);
}
