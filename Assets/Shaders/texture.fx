// texture: sprites and the interface overlay (TextureVertex), tinted by Ambient
// (white for unlit sprites and the overlay).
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
    float2 TexCoord : TEXCOORD0;
};

struct VOut
{
    float4 Position : SV_Position;
    float2 TexCoord : TEXCOORD0;
};

VOut VShader(VIn input)
{
    VOut output;
    output.Position = mul(mul(float4(input.Position, 1.0f), World), ViewProjection);
    output.TexCoord = input.TexCoord;
    return output;
}

float4 PShader(VOut input) : SV_Target
{
    float4 colour = Diffuse.Sample(PointSampler, input.TexCoord);
    return float4(colour.rgb * Ambient.rgb, colour.a);
}
