/*
 * Builds 64×64 icon textures in code and hands them out by ability, class or glyph id. Every
 * public entry point ends in Build, which paints a dark disc, an accent ring and a light glyph
 * onto a private Canvas. Build then caches the finished Texture2D under the glyph id plus the
 * accent's RGB hex. Canvas keeps one colour buffer that each shape call blends into in turn, and
 * ToTexture copies that buffer out once at the end.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ValheimReforged
{
    /// <summary>
    /// Vector mini-icons used as glyphs. Each icon sits on a soft class-tinted disc and has a simple
    /// light mark drawn inside it, so the icon also tells you the class, not just the shape.
    ///
    /// Built procedurally at 64 px with signed-distance shapes, so there are no asset files.
    /// </summary>
    public static class Icons
    {
        // ---- per-class disc colour ------------------------------------------------------------
        public static Color Accent(RpgClass c)
        {
            // Warrior, Archer, Mage and Rogue each get a fixed accent; any other class value falls
            // to the muted gold default.
            switch (c)
            {
                case RpgClass.Warrior: return new Color(0.88f, 0.34f, 0.28f);
                case RpgClass.Archer:  return new Color(0.40f, 0.76f, 0.38f);
                case RpgClass.Mage:    return new Color(0.38f, 0.60f, 1.00f);
                case RpgClass.Rogue:   return new Color(0.72f, 0.45f, 0.92f);
                default:               return new Color(0.80f, 0.70f, 0.40f);
            }
        }

        /// <summary>
        /// Uses the ability's own glyph id with its class accent, so one glyph can appear in
        /// several class colours.
        /// </summary>
        public static Texture2D ForAbility(Ability a) { return Get(a.Glyph, a.Class); }
        /// <summary>
        /// Rogue and every class not listed fall to the default branch and get r_step.
        /// </summary>
        public static Texture2D ForClass(RpgClass c)
        {
            switch (c)
            {
                case RpgClass.Warrior: return Get("w_iron", c);
                case RpgClass.Archer:  return Get("a_rain", c);
                case RpgClass.Mage:    return Get("m_arcana", c);
                default:               return Get("r_step", c);
            }
        }

        /// <summary>
        /// Holds every texture built so far and is shared by all entry points; entries are
        /// overwritten but never removed.
        /// </summary>
        static readonly Dictionary<string, Texture2D> cache = new Dictionary<string, Texture2D>();
        static Texture2D Get(string id, RpgClass cls) { return Build(id, Accent(cls)); }

        // Same disc style and glyph set, with any accent colour; shares the cache above.
        public static Texture2D ForGlyph(string glyph, Color accent) { return Build(glyph, accent); }

        static Texture2D Build(string id, Color accent)
        {
            // Only RGB goes into the key, so accents that differ just in alpha share one texture.
            string key = id + "#" + ColorUtility.ToHtmlStringRGB(accent);
            Texture2D cached;
            // The null check uses Unity's overloaded equality, so a texture destroyed elsewhere
            // counts as missing and is rebuilt.
            if (cache.TryGetValue(key, out cached) && cached != null) return cached;

            var cv = new Canvas();
            // The medallion is the accent at 28% brightness and fully opaque; for Warrior's (0.88,
            // 0.34, 0.28) that is roughly (0.25, 0.10, 0.08).
            cv.Disc(32, 32, 31, new Color(accent.r * 0.28f, accent.g * 0.28f, accent.b * 0.28f, 1f)); // dark medallion
            cv.Ring(32, 32, 29.5f, 3f, accent);
            // The mark colour lies three quarters of the way from the accent to white; an id Glyph
            // does not know leaves just the disc and ring.
            Glyph(cv, id, Color.Lerp(accent, Color.white, 0.75f));

            var t = cv.ToTexture();
            cache[key] = t;
            return t;
        }

        /// <summary>
        /// Coordinates are Canvas pixels from 0 to 63, and y counts upward in the final texture
        /// because Unity's SetPixels fills from the bottom row.
        /// </summary>
        static void Glyph(Canvas cv, string id, Color mark)
        {
            switch (id)
            {
                case "w_shock": cv.Ring(32, 32, 13f, 3.5f, mark); cv.Ring(32, 32, 21f, 2.5f, mark); cv.Disc(32, 32, 5f, mark); break;
                case "w_wind": cv.Line(32, 17, 32, 47, 7f, mark); cv.Line(17, 32, 47, 32, 7f, mark); break;
                case "w_iron": cv.Tri(19, 44, 45, 44, 32, 14, mark); cv.Line(19, 46, 45, 46, 9f, mark); break;
                case "a_rain":
                    // Three arrows 12 px apart, each a slanted shaft ending in a triangular head.
                    foreach (float dx in new[] { -12f, 0f, 12f })
                    {
                        cv.Line(32 + dx + 6, 50, 32 + dx - 6, 22, 3f, mark);
                        cv.Tri(32 + dx - 11, 27, 32 + dx - 1f, 27, 32 + dx - 6, 15, mark);
                    }
                    break;
                case "a_leap": cv.Line(12, 32, 48, 32, 5f, mark); cv.Tri(54, 32, 42, 22, 42, 42, mark); cv.Line(12, 32, 6, 24, 4f, mark); cv.Line(12, 32, 6, 40, 4f, mark); cv.Line(20, 32, 14, 24, 4f, mark); cv.Line(20, 32, 14, 40, 4f, mark); break;
                case "a_endur": cv.Tri(32, 48, 17, 20, 47, 20, mark); cv.Line(20, 15, 44, 15, 4f, mark); break;
                case "m_blast": cv.Line(38, 52, 26, 33, 5f, mark); cv.Line(26, 33, 38, 31, 5f, mark); cv.Line(38, 31, 26, 12, 5f, mark); break;
                case "m_well": cv.Disc(32, 25, 11f, mark); cv.Tri(21.5f, 29, 42.5f, 29, 32, 51, mark); break;
                case "m_arcana": cv.Line(32, 11, 32, 53, 3f, mark); cv.Line(11, 32, 53, 32, 3f, mark); cv.Line(17, 17, 47, 47, 3f, mark); cv.Line(17, 47, 47, 17, 3f, mark); cv.Disc(32, 32, 8f, mark); break;
                // Fade only changes alpha, and Plot multiplies coverage by it, so the first two
                // discs let the medallion show through and read as fainter copies.
                case "r_step": cv.Disc(19, 32, 7f, Fade(mark, 0.35f)); cv.Disc(32, 32, 7.5f, Fade(mark, 0.65f)); cv.Disc(45, 32, 8f, mark); break;
                case "r_venom": cv.Disc(24, 30, 10f, mark); cv.Disc(39, 30, 11f, mark); cv.Disc(31, 40, 10f, mark); cv.Disc(31, 23, 8f, mark); break;
                case "star": cv.Line(32, 10, 32, 54, 4f, mark); cv.Line(10, 32, 54, 32, 4f, mark); cv.Line(17, 17, 47, 47, 3f, mark); cv.Line(47, 17, 17, 47, 3f, mark); cv.Disc(32, 32, 6f, mark); break;
                case "pick": cv.Line(32, 10, 32, 54, 5f, mark); cv.Line(12, 42, 32, 50, 5f, mark); cv.Line(52, 42, 32, 50, 5f, mark); break;
                case "axe": cv.Line(22, 12, 40, 52, 5f, mark); cv.Tri(38, 54, 56, 42, 36, 30, mark); break;
                case "leaf": cv.Disc(32, 30, 14f, mark); cv.Tri(32, 52, 18, 32, 46, 32, mark); cv.Line(32, 52, 32, 60, 3f, mark); break;
                case "bowl": cv.Tri(12, 38, 52, 38, 32, 16, mark); cv.Line(26, 46, 26, 56, 3f, mark); cv.Line(38, 46, 38, 56, 3f, mark); break;
                case "fish": cv.Disc(28, 32, 13f, mark); cv.Tri(38, 32, 54, 44, 54, 20, mark); break;
                case "sword": cv.Line(17, 17, 46, 46, 5f, mark); cv.Line(17, 36, 36, 17, 5f, mark); cv.Disc(46, 46, 3f, mark); break;
                case "clock": cv.Ring(32, 32, 17f, 3.5f, mark); cv.Line(32, 32, 32, 44, 3f, mark); cv.Line(32, 32, 41, 32, 3f, mark); break;
                case "snow":
                    // Three 38 px lines through the centre at 0°, 60° and 120° give six evenly
                    // spaced spokes.
                    foreach (float a in new[] { 0f, 60f, 120f })
                    {
                        float r = a * Mathf.Deg2Rad;
                        float dx = Mathf.Cos(r) * 19f, dy = Mathf.Sin(r) * 19f;
                        cv.Line(32 - dx, 32 - dy, 32 + dx, 32 + dy, 3.5f, mark);
                    }
                    break;
                case "fire": cv.Disc(32, 26, 11f, mark); cv.Tri(22, 31, 42, 31, 32, 54, mark); break;
                case "heart": cv.Disc(24, 37, 9f, mark); cv.Disc(40, 37, 9f, mark); cv.Tri(15.5f, 33, 48.5f, 33, 32, 12, mark); break;
                case "crit": cv.Ring(32, 32, 13f, 3f, mark); cv.Disc(32, 32, 3.5f, mark); cv.Line(32, 9, 32, 21, 3f, mark); cv.Line(32, 43, 32, 55, 3f, mark); cv.Line(9, 32, 21, 32, 3f, mark); cv.Line(43, 32, 55, 32, 3f, mark); break;
                case "r_reflex":
                    cv.Line(14, 41, 50, 41, 4f, mark); cv.Line(9, 32, 43, 32, 4f, mark); cv.Line(16, 23, 49, 23, 4f, mark); break;
                // unknown id -> nothing inside the disc
            }
        }

        static Color Fade(Color c, float a) { return new Color(c.r, c.g, c.b, a); }

        /// <summary>
        /// Software rasteriser over a 64×64 RGBA buffer that starts fully transparent. Disc, Ring
        /// and Line turn distance into a 0–1 coverage value for a one-pixel soft edge, while Tri is
        /// hard-edged.
        /// </summary>
        class Canvas
        {
            const int N = 64;
            readonly Color[] px = new Color[N * N];

            void Plot(int x, int y, Color c, float a)
            {
                // Pixels outside the grid are dropped, so shapes may safely extend past the edge.
                if (x < 0 || y < 0 || x >= N || y >= N) return;
                a *= c.a; if (a <= 0) return;
                int i = y * N + x; Color d = px[i];
                // Straight-alpha "over" blending: an opaque colour at coverage 0.5 on an empty
                // pixel gives alpha 0.5 and keeps its colour, because dividing by oa undoes the
                // weighting. oa is never zero here since a is positive.
                float oa = a + d.a * (1 - a), inv = 1f / oa;
                px[i] = new Color((c.r * a + d.r * d.a * (1 - a)) * inv, (c.g * a + d.g * d.a * (1 - a)) * inv, (c.b * a + d.b * d.a * (1 - a)) * inv, oa);
            }

            public void Disc(float cx, float cy, float r, Color c)
            {
                // The bounds are padded by one pixel for the soft edge. Coverage is r minus the
                // distance to the pixel centre plus 0.5, so with r = 31 a centre 30 px away is
                // fully covered and one 31.2 px away gets 0.3.
                for (int y = (int)(cy - r - 1); y <= cy + r + 1; y++)
                    for (int x = (int)(cx - r - 1); x <= cx + r + 1; x++)
                        Plot(x, y, c, Mathf.Clamp01(r - Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(cx, cy)) + .5f));
            }
            public void Ring(float cx, float cy, float r, float th, Color c)
            {
                for (int y = (int)(cy - r - th); y <= cy + r + th; y++)
                    for (int x = (int)(cx - r - th); x <= cx + r + th; x++)
                    {
                        float d = Vector2.Distance(new Vector2(x + .5f, y + .5f), new Vector2(cx, cy));
                        // Draws a band of width th centred on radius r. For the outer ring (r =
                        // 29.5, th = 3), coverage is full within 1 px of the radius and falls to
                        // zero at 2 px.
                        Plot(x, y, c, Mathf.Clamp01(th * .5f - Mathf.Abs(d - r) + .5f));
                    }
            }
            public void Line(float x0, float y0, float x1, float y1, float th, Color c)
            {
                // Unlike Disc and Ring, this scans every pixel and projects it onto the segment.
                // Clamping t rounds the ends into caps, and a zero-length segment becomes a dot at
                // the start point.
                Vector2 a = new Vector2(x0, y0), ab = new Vector2(x1, y1) - a; float l2 = ab.sqrMagnitude;
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        Vector2 p = new Vector2(x + .5f, y + .5f);
                        float t = l2 > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, ab) / l2) : 0f;
                        float d = Vector2.Distance(p, a + ab * t);
                        float v = Mathf.Clamp01(th * .5f - d + .5f);
                        if (v > 0) Plot(x, y, c, v);
                    }
            }
            public void Tri(float x0, float y0, float x1, float y1, float x2, float y2, Color c)
            {
                Vector2 a = new Vector2(x0, y0), b = new Vector2(x1, y1), d = new Vector2(x2, y2);
                for (int y = 0; y < N; y++)
                    for (int x = 0; x < N; x++)
                    {
                        Vector2 p = new Vector2(x + .5f, y + .5f);
                        float s1 = Sign(p, a, b), s2 = Sign(p, b, d), s3 = Sign(p, d, a);
                        // A pixel is inside when the three edge tests never disagree in sign,
                        // which works for either winding order.
                        bool neg = s1 < 0 || s2 < 0 || s3 < 0, pos = s1 > 0 || s2 > 0 || s3 > 0;
                        if (!(neg && pos)) Plot(x, y, c, 1f);
                    }
            }
            /// <summary>
            /// The cross product of (p − b) and (a − b); its sign tells which side of the line
            /// through a and b the point lies on.
            /// </summary>
            static float Sign(Vector2 p, Vector2 a, Vector2 b) { return (p.x - b.x) * (a.y - b.y) - (a.x - b.x) * (p.y - b.y); }

            public Texture2D ToTexture()
            {
                // The texture has no mipmaps, and Clamp stops bilinear sampling from wrapping to
                // the opposite edge.
                var t = new Texture2D(N, N, TextureFormat.RGBA32, false);
                t.filterMode = FilterMode.Bilinear;
                t.wrapMode = TextureWrapMode.Clamp;
                t.SetPixels(px);
                // Apply uploads the pixel array; without it the texture would not show the drawn
                // pixels.
                t.Apply();
                return t;
            }
        }
    }
}
