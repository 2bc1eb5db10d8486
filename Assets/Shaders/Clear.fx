// Clear: full-screen quad (TerrainVertex) that zeroes the three geometry targets.
struct VIn { float3 Position : POSITION; };
struct VOut { float4 Position : SV_Position; };
struct POut
{
    float4 Position : SV_Target0;
    float4 Normal : SV_Target1;
    float4 Diffuse : SV_Target2;
};

VOut VShader(VIn input)
{
    VOut output;
    output.Position = float4(input.Position, 1.0f);
    return output;
}

POut PShader(VOut input)
{
    POut output;
    output.Position = float4(0.0f, 0.0f, 0.0f, 0.0f);
    output.Normal = float4(0.0f, 0.0f, 0.0f, 0.0f);
    output.Diffuse = float4(0.0f, 0.0f, 0.0f, 0.0f);
    return output;
}
