/*
 * Draws small anti-aliased images in software. A row-major W by H Color array is filled by the
 * shape methods, and each one scans its bounding box and passes a coverage from 0 to 1 to Plot.
 * Plot alpha-blends that coverage over the existing pixel. FadeEdgesX can then thin alpha toward
 * the side columns, and ToTexture copies the buffer into a new Unity texture.
 */
using UnityEngine;

namespace ValheimReforged
{
    // Plain pixel-art buffer.
    public class Pix
    {
        public readonly int W, H;
        /// <summary>
        /// Pixel (x, y) lives at y * W + x, and every pixel starts as transparent black.
        /// </summary>
        readonly Color[] px;

        public Pix(int w, int h)
        {
            W = w;
            H = h;
            px = new Color[w * h];
        }

        /// <summary>
        /// The coverage a is scaled by c's own alpha before blending. For example, opaque red at a
        /// = 0.5 over opaque blue gives oa = 1 and a result of (0.5, 0, 0.5, 1).
        /// </summary>
        public void Plot(int x, int y, Color c, float a) // standard "over" blending
        {
            if (x < 0 || y < 0 || x >= W || y >= H) return;
            a *= c.a;
            if (a <= 0) return;
            int i = y * W + x;
            Color d = px[i];
            // oa is the combined alpha, and dividing by it un-premultiplies the colour; the a <= 0
            // return keeps oa above zero.
            float oa = a + d.a * (1 - a), k = 1f / oa;
            px[i] = new Color((c.r * a + d.r * d.a * (1 - a)) * k, (c.g * a + d.g * d.a * (1 - a)) * k,
                (c.b * a + d.b * d.a * (1 - a)) * k, oa);
        }

        /// <summary>
        /// Set and Get neither blend nor clip, so x and y must lie inside the buffer.
        /// </summary>
        public void Set(int x, int y, Color c)
        {
            px[y * W + x] = c;
        }

        public Color Get(int x, int y)
        {
            return px[y * W + x];
        }

        public void Disc(float cx, float cy, float r, Color c)
        {
            // A pixel centre exactly r from the centre gets coverage 0.5, and centres within r -
            // 0.5 get full coverage.
            for (int y = Mathf.Max(0, (int) (cy - r - 1)); y <= Mathf.Min(H - 1, cy + r + 1); y++)
                for (int x = Mathf.Max(0, (int) (cx - r - 1)); x <= Mathf.Min(W - 1, cx + r + 1); x++)
                    Plot(x, y, c, Mathf.Clamp01(r - Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy)) + 0.5f));
        }

        public void Ring(float cx, float cy, float r, float th, Color c)
        {
            for (int y = Mathf.Max(0, (int) (cy - r - th)); y <= Mathf.Min(H - 1, cy + r + th); y++)
                for (int x = Mathf.Max(0, (int) (cx - r - th)); x <= Mathf.Min(W - 1, cx + r + th); x++)
                {
                    float d = Vector2.Distance(new Vector2(x + 0.5f, y + 0.5f), new Vector2(cx, cy));
                    Plot(x, y, c, Mathf.Clamp01(th * 0.5f - Mathf.Abs(d - r) + 0.5f));
                }
        }

        public void Line(float x0, float y0, float x1, float y1, float th, Color c)
        {
            Vector2 a = new Vector2(x0, y0), d = new Vector2(x1, y1) - a;
            float lenSq = d.sqrMagnitude;
            for (int y = Mathf.Max(0, (int) (Mathf.Min(y0, y1) - th - 1)); y <= Mathf.Min(H - 1, (int) (Mathf.Max(y0, y1) + th + 1)); y++)
                for (int x = Mathf.Max(0, (int) (Mathf.Min(x0, x1) - th - 1));
                    x <= Mathf.Min(W - 1, (int) (Mathf.Max(x0, x1) + th + 1));
                    x++)
                {
                    Vector2 p = new Vector2(x + 0.5f, y + 0.5f);
                    // t is the clamped projection onto the segment, which gives rounded end caps.
                    // A zero-length segment draws a dot of diameter th at its start.
                    float t = lenSq > 0 ? Mathf.Clamp01(Vector2.Dot(p - a, d) / lenSq) : 0;
                    float s = Mathf.Clamp01(th * 0.5f - Vector2.Distance(p, a + d * t) + 0.5f);
                    if (s > 0) Plot(x, y, c, s);
                }
        }

        public void Diamond(float cx, float cy, float rx, float ry, Color c)
        {
            for (int y = Mathf.Max(0, (int) (cy - ry - 1)); y <= Mathf.Min(H - 1, cy + ry + 1); y++)
                for (int x = Mathf.Max(0, (int) (cx - rx - 1)); x <= Mathf.Min(W - 1, cx + rx + 1); x++)
                {
                    // d is the normalized L1 distance and equals 1 on the edge. Multiplying 1 - d
                    // by the smaller radius makes it roughly a pixel distance for smoothing.
                    float d = Mathf.Abs(x + 0.5f - cx) / rx + Mathf.Abs(y + 0.5f - cy) / ry;
                    Plot(x, y, c, Mathf.Clamp01((1 - d) * Mathf.Min(rx, ry) + 0.5f));
                }
        }

        public void FadeEdgesX(float width)
        {
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // With width 4, columns 0 and W-1 become fully transparent and column 2 keeps
                    // half its alpha.
                    float f = Mathf.Clamp01(Mathf.Min(x, W - 1 - x) / width);
                    Color c = px[y * W + x];
                    c.a *= f;
                    px[y * W + x] = c;
                }
        }

        public Texture2D ToTexture(TextureWrapMode wrap = TextureWrapMode.Clamp)
        {
            var t = new Texture2D(W, H, TextureFormat.RGBA32, false) {filterMode = FilterMode.Bilinear, wrapMode = wrap};
            // SetPixels places row y = 0 at the bottom, and Apply uploads the pixels without
            // mipmaps.
            t.SetPixels(px);
            t.Apply();
            return t;
        }
    }
}
