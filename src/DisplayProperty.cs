using System;
using System.Drawing;

namespace IsolineEditing
{
    /// <summary>
    /// Colours the tools draw with. ColorMall is indexed by seed, anchor or group number (groups
    /// modulo 42); a selection easily flags more vertices than that, so it holds 256 colours.
    /// </summary>
    public class DisplayProperty
    {
        public Color[] ColorMall = new Color[256];
        public Color MeshColor = Color.FromArgb(16, 160, 255);
        public Color PointColor = Color.Red;

        public DisplayProperty()
        {
            // Hues step by the golden angle, in three brightness bands.
            for (int i = 0; i < ColorMall.Length; i++)
            {
                double h = (i * 137.508) % 360 / 60;
                double v = 1.0 - (i % 3) * 0.25;
                double f = h - Math.Floor(h);
                int p = (int)(255 * v * 0.2), q = (int)(255 * v * (1 - 0.8 * f)), t = (int)(255 * v * (0.2 + 0.8 * f));
                int m = (int)(255 * v);
                switch ((int)h)
                {
                    case 0: ColorMall[i] = Color.FromArgb(m, t, p); break;
                    case 1: ColorMall[i] = Color.FromArgb(q, m, p); break;
                    case 2: ColorMall[i] = Color.FromArgb(p, m, t); break;
                    case 3: ColorMall[i] = Color.FromArgb(p, q, m); break;
                    case 4: ColorMall[i] = Color.FromArgb(t, p, m); break;
                    default: ColorMall[i] = Color.FromArgb(m, p, q); break;
                }
            }
        }
    }
}
