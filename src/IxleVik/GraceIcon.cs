using UnityEngine;

namespace IxleVik;

/// <summary>A golden mark for the site of grace on the minimap: pale cream at its heart, deep
///     gold around it, with a soft glow outside its rim. Built once.</summary>
public static class GraceIcon
{
    private static Sprite sprite;

    /// <summary>
    /// Unity's null test, so a destroyed sprite is built again on the next read.
    /// </summary>
    public static Sprite Sprite => sprite ? sprite : sprite = Build(96);

    private static Sprite Build(int S)
    {
        var px = new Color[S * S];
        var cx = (S - 1) / 2f;
        // Half-widths of 22 and 34 percent of the size. At 96 px that is 21.12 by 32.64 px, a mark
        // taller than wide.
        var rx = S * 0.22f;
        var ry = S * 0.34f;

        var cream = new Color(1.00f, 0.97f, 0.78f);
        var inner = new Color(1.00f, 0.80f, 0.30f);
        var deep = new Color(0.78f, 0.52f, 0.12f);
        var glow = new Color(1.00f, 0.78f, 0.25f);

        for (var i = 0; i < S; i++)
        for (var j = 0; j < S; j++)
        {
            // Summing the scaled offsets gives a diamond, not an ellipse.
            var dx = Mathf.Abs(j - cx) / rx;
            var dy = Mathf.Abs(i - cx) / ry;
            var d = dx + dy;                       // the mark's distance (1 at its rim)

            // Sign distance: negative inside, 0 at the rim, growing outside, so the cut can run soft.
            var sd = (d - 1f) * Mathf.Min(rx, ry) * 0.75f;

            Color c;
            if (d <= 1f)
            {
                c = d < 0.55f
                    ? Color.Lerp(cream, inner, d / 0.55f)
                    : Color.Lerp(inner, deep, (d - 0.55f) / 0.45f);
                if (d > 0.86f)
                {
                    c = Color.Lerp(c, new Color(1f, 0.93f, 0.65f), 0.55f);
                }

                c.a = Mathf.Clamp01(-sd + 1f);
            }
            else
            {
                c = new Color(glow.r, glow.g, glow.b, 0f);
            }

            // The glow peaks at 0.6 at the rim and fades to 0 at S * 0.16 beyond it, 15.36 px at
            // size 96.
            var halo = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Max(0f, sd) / (S * 0.16f)), 2.2f) * 0.6f;
            if (d > 1f || c.a < 1f)
            {
                // Glow under or around the mark, straight-alpha composited.
                var a = c.a + (halo * (1f - c.a));
                // Where nothing is left, the pixel becomes fully clear instead of dividing by
                // zero.
                c = a > 0f
                    ? new Color(
                        ((c.r * c.a) + (glow.r * halo * (1f - c.a))) / a,
                        ((c.g * c.a) + (glow.g * halo * (1f - c.a))) / a,
                        ((c.b * c.a) + (glow.b * halo * (1f - c.a))) / a, a)
                    : Color.clear;
            }

            px[i * S + j] = c;
        }

        var tex = new Texture2D(S, S, TextureFormat.RGBA32, mipChain: true)
        {
            // Clamp: the mipmaps must fade to nothing at the edge or they bleed back in from the other side.
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Trilinear,
            name = "rs_grace_icon",
        };
        tex.SetPixels(px);
        tex.Apply(updateMipmaps: true, makeNoLongerReadable: false);
        // Centred pivot at 100 pixels per unit.
        return Sprite.Create(tex, new Rect(0, 0, S, S), new Vector2(0.5f, 0.5f), 100f);
    }
}
