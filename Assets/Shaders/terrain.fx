// terrain: forward-lit instanced textured cubes (TerrainVertex + INSTANCEPOSITION in slot 1).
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
    float3 Normal : TEXCOORD0;
    float2 TexCoord : TEXCOORD1;
};

VOut VShader(VIn input)
{
    VOut output;
    float4 world = mul(float4(input.Position + input.Instance, 1.0f), World);
    output.Position = mul(world, ViewProjection);
    output.Normal = mul(input.Normal, (float3x3)World);
    output.TexCoord = input.TexCoord;
    return output;
}

float4 PShader(VOut input) : SV_Target
{
    float4 colour = Diffuse.Sample(PointSampler, input.TexCoord);
    float lambert = saturate(dot(normalize(input.Normal), normalize(float3(0.3f, 1.0f, -0.5f))));
    return float4(colour.rgb * saturate(Ambient.rgb + lambert * 0.5f), colour.a);
}
