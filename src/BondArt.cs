using UnityEngine;

namespace Vault
{
    /// <summary>The Company Bond's printed face and back, drawn in code.</summary>
    internal static class BondArt
    {
        const int W = 260, H = 180;

        static readonly Color Paper = new Color(0.93f, 0.89f, 0.76f);
        static readonly Color Ink = new Color(0.18f, 0.22f, 0.20f);
        static readonly Color Crimson = new Color(0.5f, 0.07f, 0.06f);

        static Texture2D _face, _back;

        // A ruled border, a header band, lines of print and the seal's ring.
        internal static Texture2D Face => _face ??= Draw(true);
        // The same border with a plain guilloche band across the middle.
        internal static Texture2D Back => _back ??= Draw(false);

        static Texture2D Draw(bool face)
        {
            var t = new Texture2D(W, H) { name = face ? "BondFace" : "BondBack" };
            for (int y = 0; y < H; y++)
            for (int x = 0; x < W; x++)
            {
                int edge = Mathf.Min(Mathf.Min(x, W - 1 - x), Mathf.Min(y, H - 1 - y));
                Color c = Paper;
                if (edge == 6 || edge == 9) c = Ink;
                else if (face && y > H - 40 && y < H - 18 && x > 20 && x < W - 20) c = Crimson;
                else if (face && edge > 12 && y > 40 && y < H - 50 && y % 14 < 2 && x > 30 && x < W - 30) c = Ink;
                else if (face && Ring(x - W / 2, y - 28, 16, 19)) c = Crimson;
                else if (!face && y > H / 2 - 20 && y < H / 2 + 20 && (x + y) % 6 == 0) c = Ink;
                t.SetPixel(x, y, c);
            }
            t.Apply();
            return t;
        }

        static bool Ring(int dx, int dy, int r0, int r1)
        {
            int d = dx * dx + dy * dy;
            return d >= r0 * r0 && d <= r1 * r1;
        }

        // Matte paper carrying the texture.
        internal static Material Mat(Texture2D tex)
        {
            var m = Registry.Mat(Color.white);
            Registry.Matte(m, 0.1f);
            if (m.HasProperty("_BaseColorMap")) m.SetTexture("_BaseColorMap", tex);
            return m;
        }
    }
}
