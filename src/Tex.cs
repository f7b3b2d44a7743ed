/*
 * Builds the panel's textures in code, each on first read of its property, and caches it in a
 * static field. Every property passes a drawing callback to Build, which makes a Pix canvas of the
 * given size, runs the callback on it and turns it into a Texture2D with the chosen wrap mode.
 * Radial is a helper for textures whose alpha depends only on the distance from the centre. The
 * null checks use Unity's object comparison, so a destroyed texture counts as null and is drawn
 * again on the next read.
 */
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// The panel's textures, drawn once each with Pix. They are light art with alpha so that the
    /// tint Ui draws them with gives their colour; Stone and Vignette carry their own.
    /// </summary>
    public static class Tex
    {
        static Texture2D glow, disc, roundFrame, diamondFrame, stone, vignette, divider, runes, pip, corner;

        /// <summary>
        /// Alpha is (1 - r)², where r is the normalized distance from the centre: 1 at the centre,
        /// 0.25 halfway out, 0 at the edge.
        /// </summary>
        public static Texture2D Glow => glow != null ? glow : glow = Radial(64, r => (1f - r) * (1f - r));
        public static Texture2D Disc => disc != null ? disc : disc = Build(64, p => p.Disc(32, 32, 31, Color.white));
        public static Texture2D RoundFrame => roundFrame != null ? roundFrame : roundFrame = Build(64, p => p.Ring(32, 32, 29.5f, 3f, Color.white));
        public static Texture2D Pip => pip != null ? pip : pip = Build(16, p => p.Disc(8, 8, 6, Color.white));

        public static Texture2D DiamondFrame => diamondFrame != null ? diamondFrame : diamondFrame = Build(64, p =>
        {
            // The white outer diamond is drawn first and the smaller black one over it, so only
            // the band between them stays white.
            p.Diamond(32, 32, 31, 31, Color.white);
            p.Diamond(32, 32, 27, 27, Color.black);
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                {
                    // The inner diamond was painted black to mark it; it becomes see-through.
                    Color c = p.Get(x, y);
                    if (c.r < 0.5f) p.Set(x, y, new Color(1f, 1f, 1f, c.a * c.r));
                }
        });

        public static Texture2D Stone => stone != null ? stone : stone = Build(128, p =>
        {
            // Seed 7 gives the same noise on every build. The brightness n lies in 0.09 to 0.115,
            // with green and blue scaled down slightly for a warm grey. Repeat wrap lets the
            // texture tile.
            var rnd = new System.Random(7);
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                {
                    float n = 0.09f + (float)rnd.NextDouble() * 0.025f;
                    p.Set(x, y, new Color(n, n * 0.97f, n * 0.92f, 0.97f));
                }
        }, TextureWrapMode.Repeat);

        public static Texture2D Vignette => vignette != null ? vignette : vignette = Build(128, p =>
        {
            for (int y = 0; y < p.H; y++)
                for (int x = 0; x < p.W; x++)
                {
                    // dx and dy map pixel centres to -1..1. e uses the larger of the two, so the
                    // shading grows toward the square's edges. It stays 0 until 0.4 and reaches
                    // 0.74 at an edge pixel, giving an alpha there of about 0.74² × 0.8 ≈ 0.44.
                    float dx = (x + 0.5f) / p.W * 2f - 1f, dy = (y + 0.5f) / p.H * 2f - 1f;
                    float e = Mathf.Clamp01(Mathf.Max(Mathf.Abs(dx), Mathf.Abs(dy)) * 1.25f - 0.5f);
                    p.Set(x, y, new Color(0f, 0f, 0f, e * e * 0.8f));
                }
        });

        public static Texture2D Divider => divider != null ? divider : divider = Build(256, 16, p =>
        {
            p.Line(8, 8, 248, 8, 1.5f, Color.white);
            p.Diamond(128, 8, 7, 5, Color.white);
            p.Diamond(104, 8, 3, 2.5f, Color.white);
            p.Diamond(152, 8, 3, 2.5f, Color.white);
            p.FadeEdgesX(64);
        });

        public static Texture2D Runes => runes != null ? runes : runes = Build(256, 32, p =>
        {
            // Seed 3 gives the same rune strip every time. There are 16 strokes, 15.5 px apart,
            // from x = 8 to x = 240.5. Each stroke has a diagonal branch 6 px to the left or
            // right, between two random heights from 6 to 19.
            var rnd = new System.Random(3);
            for (int i = 0; i < 16; i++)
            {
                float x = 8 + i * 15.5f;
                p.Line(x, 6, x, 26, 2f, Color.white);
                float a = 6 + rnd.Next(14), b = 6 + rnd.Next(14);
                p.Line(x, a, x + (rnd.Next(2) == 0 ? 6 : -6), b, 2f, Color.white);
            }
            p.FadeEdgesX(48);
        });

        public static Texture2D Corner => corner != null ? corner : corner = Build(64, p =>
        {
            p.Line(4, 4, 4, 56, 3f, Color.white);
            p.Line(4, 4, 56, 4, 3f, Color.white);
            p.Line(12, 12, 12, 36, 1.5f, Color.white);
            p.Line(12, 12, 36, 12, 1.5f, Color.white);
            p.Diamond(4, 4, 6, 6, Color.white);
        });

        /// <summary>
        /// The square form just passes size as both width and height. Clamp is the default wrap, so
        /// only Stone tiles.
        /// </summary>
        static Texture2D Build(int size, System.Action<Pix> draw, TextureWrapMode wrap = TextureWrapMode.Clamp) { return Build(size, size, draw, wrap); }

        static Texture2D Build(int w, int h, System.Action<Pix> draw, TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            var p = new Pix(w, h);
            draw(p);
            return p.ToTexture(wrap);
        }

        static Texture2D Radial(int size, System.Func<float, float> alpha)
        {
            return Build(size, p =>
            {
                float c = size * 0.5f;
                for (int y = 0; y < size; y++)
                    for (int x = 0; x < size; x++)
                    {
                        // r is the distance from the pixel centre to the texture centre, divided
                        // by half the size. It is clamped so the corners outside the inscribed
                        // circle get r = 1, which gives Glow an alpha of 0 there.
                        float r = Mathf.Clamp01(Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(c, c)) / c);
                        p.Set(x, y, new Color(1f, 1f, 1f, alpha(r)));
                    }
            });
        }
    }
}
