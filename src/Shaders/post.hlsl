// Post-process chain of FilterEngine. The constant buffer mirrors its CB struct; what each field
// holds is set in FilterEngine.Render. Every effect does nothing at its neutral value, so a group
// that is off (zeroed by the engine) costs at most a few ALU ops.
cbuffer Params : register(b0)
{
    float2 Texel, Dir;
    float4 A;   // exposure ev, gamma, brightness, contrast
    float4 B;   // saturation, vibrance, temperature, tint
    float4 C;   // shadows, highlights, bloom intensity, glow intensity
    float4 D;   // sharpen, vignette amount, vignette softness, grain
    float4 E;   // fade, tonemap, tilt-shift strength, focus line
    float4 F;   // tilt-shift width, split-tone shadow amount, highlight amount, time 0..1
    float4 G;   // bloom threshold, shadow hue, highlight hue (degrees)
    float4 H;   // gloss intensity, glossiness, highlight, softness
    float4 Q;   // floor brightness, horizon, streak length, sample count
    float4 R;   // rim strength, edge width px, adaptive tint, edge threshold
    float4 Dp;  // depth confidence, floor tolerance, soft range (all zero when depth is off)
};

Texture2D t0 : register(t0);   // pass input (the captured frame in PS_Final)
Texture2D t1 : register(t1);   // blurred bloom
Texture2D t2 : register(t2);   // blurred half-size pyramid
Texture2D t3 : register(t3);   // depth offset from the ground slope, -1..1
SamplerState s0 : register(s0);

struct VOut { float4 pos : SV_Position; float2 uv : TEXCOORD0; };

// Full-screen triangle from the vertex id alone: the engine draws 3 vertices with no buffer.
VOut VS(uint id : SV_VertexID)
{
    VOut o;
    o.uv = float2((id << 1) & 2, id & 2);
    o.pos = float4(o.uv * float2(2, -2) + float2(-1, 1), 0, 1);
    return o;
}

float Luma(float3 c) { return dot(c, float3(0.2126, 0.7152, 0.0722)); }
float3 Hue(float deg) { return saturate(abs(frac(deg / 360.0 + float3(0, 2.0 / 3.0, 1.0 / 3.0)) * 6 - 3) - 1); }
float Hash(float2 p) { return frac(sin(dot(p, float2(12.9898, 78.233))) * 43758.5453); }

// The half-size target's pixel centre falls between four source texels, so one bilinear tap
// averages them.
float4 PS_DownBright(VOut i) : SV_Target
{
    float3 c = t0.Sample(s0, i.uv).rgb;
    return float4(c * saturate((Luma(c) - G.x) / max(1 - G.x, 0.05)), 1);
}

float4 PS_DownPlain(VOut i) : SV_Target { return float4(t0.Sample(s0, i.uv).rgb, 1); }

static const float Wt[5] = { 0.2270270, 0.1945946, 0.1216216, 0.0540541, 0.0162162 };

float4 PS_Blur(VOut i) : SV_Target
{
    float2 st = Dir * Texel;
    float3 c = t0.Sample(s0, i.uv).rgb * Wt[0];
    [unroll] for (int k = 1; k < 5; k++)
        c += (t0.Sample(s0, i.uv + st * k).rgb + t0.Sample(s0, i.uv - st * k).rgb) * Wt[k];
    return float4(c, 1);
}

float4 PS_Final(VOut i) : SV_Target
{
    float2 uv = i.uv;
    float3 c = t0.Sample(s0, uv).rgb;
    float3 blur = t2.Sample(s0, uv).rgb;

    // Sharpen: unsharp mask against the four direct neighbours.
    float3 nb = (t0.Sample(s0, uv + float2(Texel.x, 0)).rgb + t0.Sample(s0, uv - float2(Texel.x, 0)).rgb +
                 t0.Sample(s0, uv + float2(0, Texel.y)).rgb + t0.Sample(s0, uv - float2(0, Texel.y)).rgb) * 0.25;
    c += (c - nb) * D.x * 2;

    // Rim light: luminance edges measured R.y pixels apart, above the threshold, tinted by the
    // surrounding light (the blurred pyramid) as much as "adaptive" says.
    float2 ro = R.y * Texel;
    float gx = Luma(t0.Sample(s0, uv + float2(ro.x, 0)).rgb) - Luma(t0.Sample(s0, uv - float2(ro.x, 0)).rgb);
    float gy = Luma(t0.Sample(s0, uv + float2(0, ro.y)).rgb) - Luma(t0.Sample(s0, uv - float2(0, ro.y)).rgb);
    float edge = saturate((length(float2(gx, gy)) - R.w) / max(R.w, 0.02));
    float3 tint = lerp(float3(1, 1, 1), blur / max(max(blur.r, max(blur.g, blur.b)), 0.05), R.z);
    c += edge * R.x * 0.5 * tint;

    // Tilt-shift: the blurred pyramid outside the sharp band around the focus line.
    c = lerp(c, blur, E.z * saturate((abs(uv.y - E.w) - F.x * 0.5) / max(F.x * 0.5, 0.01)));

    // Exposure and colour.
    c *= exp2(A.x);
    c = pow(max(c, 0), 1 / max(A.y, 0.01));
    c = (c + A.z - 0.5) * A.w + 0.5;
    float l = Luma(c);
    c = lerp(l, c, B.x);
    float sat = max(c.r, max(c.g, c.b)) - min(c.r, min(c.g, c.b));
    c = lerp(l, c, 1 + B.y * (1 - saturate(sat)));

    // White balance: temperature warms (red up, blue down), tint leans magenta (green down).
    c *= float3(1 + B.z * 0.4, 1 - B.w * 0.4, 1 - B.z * 0.4 + B.w * 0.1);

    // Shadows / highlights and split toning share the same tonal weights.
    l = saturate(Luma(c));
    float sw = 1 - smoothstep(0, 0.5, l), hw = smoothstep(0.5, 1, l);
    c += (C.x * sw + C.y * hw) * 0.5;
    c += (Hue(G.y) - 0.5) * F.y * sw * 0.4 + (Hue(G.z) - 0.5) * F.z * hw * 0.4;

    // Bloom adds the blurred bright pass; soft glow screens the blurred image over the frame.
    c += t1.Sample(s0, uv).rgb * C.z;
    c = lerp(c, 1 - (1 - saturate(c)) * (1 - blur), C.w);

    // Glossy floor: below the horizon, the scene mirrored about it, smeared into vertical streaks
    // that shorten as glossiness rises; softness widens the fade-in under the horizon.
    if (H.x > 0 && uv.y > Q.y)
    {
        float below = uv.y - Q.y;
        float2 m = float2(uv.x, Q.y - below);
        float len = Q.z * below * (1 - H.y * 0.85);
        float n = max(Q.w, 1);
        float3 refl = 0;
        for (int k = 0; k < 12; k++)
        {
            if (k >= n) break;
            refl += t2.SampleLevel(s0, m - float2(0, len * (k + 0.5) / n), 0).rgb;
        }
        refl /= n;
        float mask = smoothstep(0, 0.01 + H.w * 0.3, below) * (1 - saturate(below / max(1 - Q.y, 0.01)) * 0.5);
        // With depth, the floor is where the pixel lies on the fitted ground slope.
        float ground = 1 - smoothstep(Dp.y, max(Dp.z, Dp.y + 0.01), abs(t3.SampleLevel(s0, uv, 0).r));
        mask *= lerp(1, ground, Dp.x);
        c += (refl * H.x * 0.5 + max(refl - 0.5, 0) * H.z + Q.x) * mask;
    }

    // Filmic tonemap (ACES fit), film fade, vignette, grain.
    c = max(c, 0);
    c = lerp(c, saturate(c * (2.51 * c + 0.03) / (c * (2.43 * c + 0.59) + 0.14)), E.y);
    c = E.x + c * (1 - E.x);
    float r = length(uv - 0.5) * 1.4142;
    c *= 1 - D.y * smoothstep(1 - D.z, 1, r);
    c += (Hash(uv * 1000 + F.w * 97) - 0.5) * D.w;
    return float4(saturate(c), 1);
}
