// colour: flat coloured geometry (ColourVertex: POSITION0 position, COLOR0 colour).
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

struct VIn
{
    float3 Position : POSITION0;
    float4 Colour : COLOR0;
};

struct VOut
{
    float4 Position : SV_Position;
    float4 Colour : COLOR0;
};

VOut VShader(VIn input)
{
    VOut output;
    output.Position = mul(mul(float4(input.Position, 1.0f), World), ViewProjection);
    output.Colour = input.Colour;
    return output;
}

float4 PShader(VOut input) : SV_Target
{
    return input.Colour;
}
