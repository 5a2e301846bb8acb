/*
 * Declares the adjustable effect parameters as a compact tuple table and converts it once, during
 * type initialization, into Group and Param records. A group key together with a parameter key
 * names each value a preset stores, so a parameter key such as intensity or amount can repeat
 * across groups without clashing. Each row gives min, max and default, and every parameter named
 * amount, intensity or strength defaults to 0.
 */
using System.Collections.Generic;

namespace RobloShaders.Models;

/// <summary>One slider: key, label, range, default.</summary>
public sealed record Param(string Key, string Label, float Min, float Max, float Default);

/// <summary>A panel card: one effect with its parameters.</summary>
public sealed record Group(string Key, string Title, string Hint, Param[] Params, bool PlayerSupported = true);

/// <summary>
/// Callers see only Groups, one array built once and shared by all readers, and it keeps the
/// table's order with exposure first and grain last.
/// </summary>
public static class FilterSchema
{
    // Tuples (simple, positional):
    // ("key", "Display label", min, max, default)
    static readonly (string Key, string Title, string Hint, (string K, string L, float Min, float Max, float Def)[] P)[] Desc =
    {
        ("exposure", "Exposure", "Overall brightness in stops",
            new[] { ("ev", "EV", -2f, 2f, 0f) }),

        ("color", "Colour Correction", "Gamma, brightness, contrast, saturation, vibrance",
            new[] { ("gamma", "Gamma", 0.6f, 1.6f, 1f), ("brightness", "Brightness", -0.3f, 0.3f, 0f),
                    ("contrast", "Contrast", 0.6f, 1.8f, 1f), ("saturation", "Saturation", 0f, 2.2f, 1f),
                    ("vibrance", "Vibrance", -0.5f, 1f, 0f) }),

        ("whiteBalance", "White Balance", "Warm / cool and green / magenta",
            new[] { ("temperature", "Temperature", -0.5f, 0.5f, 0f), ("tint", "Tint", -0.5f, 0.5f, 0f) }),

        ("tonal", "Shadows / Highlights", "Lift shadows, tame highlights",
            new[] { ("shadows", "Shadows", -0.5f, 0.5f, 0f), ("highlights", "Highlights", -0.5f, 0.5f, 0f) }),

        ("splitTone", "Split Toning", "Colour cast for shadows and highlights",
            new[] { ("shadowHue", "Shadow hue", 0f, 360f, 230f), ("shadowAmt", "Shadow amount", 0f, 1f, 0f),
                    ("highlightHue", "Highlight hue", 0f, 360f, 30f), ("highlightAmt", "Highlight amount", 0f, 1f, 0f) }),

        ("bloom", "Bloom", "Glow from bright areas",
            new[] { ("intensity", "Intensity", 0f, 2f, 0f), ("threshold", "Threshold", 0.2f, 0.95f, 0.7f), ("radius", "Radius", 0.3f, 3f, 1f) }),

        ("glow", "Soft Glow", "Whole-image diffusion",
            new[] { ("intensity", "Intensity", 0f, 1f, 0f) }),

        ("sharpen", "Sharpen", "Unsharp mask",
            new[] { ("amount", "Amount", 0f, 1f, 0f) }),

        ("rimLight", "Rim Light", "Backlit edge highlight tinted by surrounding light (luminance edges; capture has no depth)",
            new[] { ("strength", "Strength", 0f, 2f, 0f), ("offset", "Edge width (px)", 0.5f, 4f, 1.5f), ("adaptive", "Adaptive tint", 0f, 1f, 0.6f), ("threshold", "Edge threshold", 0.02f, 0.4f, 0.10f) }),

        ("tiltShift", "Tilt-Shift Blur", "Fake depth of field (no depth buffer in capture mode)",
            new[] { ("strength", "Strength", 0f, 1f, 0f), ("focus", "Focus line", 0f, 1f, 0.55f), ("width", "Sharp band", 0.05f, 0.8f, 0.25f) }),

        ("tonemap", "HDR Tonemap", "Filmic highlight roll-off",
            new[] { ("amount", "Amount", 0f, 1f, 0f) }),

        ("fade", "Film Fade", "Lifted blacks",
            new[] { ("amount", "Amount", 0f, 0.3f, 0f) }),

        ("vignette", "Vignette", "Edge darkening",
            new[] { ("amount", "Amount", 0f, 1f, 0f), ("softness", "Softness", 0.1f, 1f, 0.5f) }),

        ("gloss", "Glossy Floor",
            "Screen-space gloss approximation: light streaks + sheen on smooth lower-screen areas. Not physically accurate (no depth buffer).",
            new[] { ("intensity", "Reflection", 0f, 1.5f, 0f), ("glossiness", "Glossiness", 0f, 1f, 0.6f), ("highlight", "Highlight", 0f, 1.5f, 0.4f),
                    ("softness", "Softness", 0f, 1f, 0.4f), ("floorBrightness", "Floor brightness", -0.3f, 0.5f, 0f),
                    ("horizon", "Horizon line", 0.2f, 0.8f, 0.5f), ("streak", "Streak length", 0.3f, 2f, 1f) }),

        ("grain", "Film Grain", "",
            new[] { ("amount", "Amount", 0f, 0.25f, 0f) }),
    };

    /// <summary>
    /// Static field initializers run in text order, so this line must stay below Desc; above it,
    /// Build would read a null table and type initialization would fail.
    /// </summary>
    public static readonly Group[] Groups = Build();

    /// <summary>
    /// Copies each tuple row into a Param in order; for example the bloom row becomes a Group keyed
    /// bloom with intensity 0..2 default 0, threshold 0.2..0.95 default 0.7 and radius 0.3..3
    /// default 1.
    /// </summary>
    static Group[] Build()
    {
        var groups = new List<Group>();
        foreach (var d in Desc)
        {
            // The array is sized to the row's parameter count, so a one-slider group such as glow
            // gets a one-element array.
            var ps = new Param[d.P.Length];
            for (int i = 0; i < d.P.Length; i++)
                ps[i] = new Param(d.P[i].K, d.P[i].L, d.P[i].Min, d.P[i].Max, d.P[i].Def);
            // PlayerSupported is never passed, so every built group takes its default of true.
            groups.Add(new Group(d.Key, d.Title, d.Hint, ps));
        }
        return groups.ToArray();
    }
}
