// PostProcess: full-screen quad (TerrainVertex). Combines the accumulation targets:
// t0 position, t1 diffuse accumulation, t2 specular accumulation.
Texture2D PositionMap : register(t0);
Texture2D DiffuseMap : register(t1);
Texture2D SpecularMap : register(t2);

struct VIn { float3 Position : POSITION; };
struct VOut { float4 Position : SV_Position; };

VOut VShader(VIn input)
{
    VOut output;
    output.Position = float4(input.Position, 1.0f);
    return output;
}

float4 PShader(VOut input) : SV_Target
{
    int3 pixel = int3((int2)input.Position.xy, 0);
    float covered = PositionMap.Load(pixel).w;
    float3 colour = DiffuseMap.Load(pixel).rgb + SpecularMap.Load(pixel).rgb;
    return float4(colour * covered, 1.0f);
}
