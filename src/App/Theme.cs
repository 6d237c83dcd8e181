/*
 * Holds the global dark-mode flag and both palettes, and converts single colors between them.
 * Backgrounds go through two lazily built ARGB lookup tables, one light-to-dark and one
 * dark-to-light, so known surface colors convert either way, while foregrounds are judged by
 * brightness in dark mode. Members read Dark at call time, so changing it affects only colors
 * computed afterwards.
 */
using System.Drawing;
namespace ChanAlert.App
{
    /// <summary>
    /// App-wide color theme. Set Dark=true to switch to the dark palette.
    /// Only background and plain text colors are mapped; other colors stay as-is.
    /// </summary>
    public static class Theme
    {
        public static bool Dark = false;

        public static readonly Color LightBg    = Color.White;
        public static readonly Color LightPanel = Color.FromArgb(248, 248, 250);
        public static readonly Color LightFg    = Color.Black;

        public static readonly Color DarkBg    = Color.FromArgb(32, 33, 36);
        public static readonly Color DarkPanel = Color.FromArgb(48, 49, 54);
        public static readonly Color DarkFg    = Color.FromArgb(225, 226, 230);
        public static readonly Color DarkSel   = Color.FromArgb(60, 90, 140);

        /// <summary>
        /// Keyed by ToArgb() so a named color such as Color.White and an equal FromArgb value share
        /// one entry; both tables stay null until the first FixBack call builds them.
        /// </summary>
        private static System.Collections.Generic.Dictionary<int, System.Drawing.Color> _lite2dark;
        private static System.Collections.Generic.Dictionary<int, System.Drawing.Color> _dark2lite;

        public static System.Drawing.Color ListBg { get { return Dark ? DarkBg : System.Drawing.Color.White; } }
        public static System.Drawing.Color ListFg { get { return Dark ? DarkFg : System.Drawing.Color.Black; } }
        public static System.Drawing.Color HeaderBg { get { return Dark ? DarkPanel : System.Drawing.Color.FromArgb(245, 245, 248); } }
        public static System.Drawing.Color FormBg { get { return Dark ? DarkBg : System.Drawing.Color.White; } }

        private static readonly System.Drawing.Color DarkBuyBack   = System.Drawing.Color.FromArgb(74, 42, 42);
        private static readonly System.Drawing.Color DarkSellBack  = System.Drawing.Color.FromArgb(36, 66, 48);
        private static readonly System.Drawing.Color DarkResonBack = System.Drawing.Color.FromArgb(76, 68, 30);
        private static readonly System.Drawing.Color DarkField     = System.Drawing.Color.FromArgb(40, 41, 46);

        private static void BuildMaps()
        {
            if (_lite2dark != null) return;
            var l2d = new System.Collections.Generic.Dictionary<int, System.Drawing.Color>();
            var d2l = new System.Collections.Generic.Dictionary<int, System.Drawing.Color>();
            AddPair(l2d, d2l, System.Drawing.Color.White,                 DarkBg);
            AddPair(l2d, d2l, System.Drawing.Color.FromArgb(255, 255, 255), DarkBg);
            // AddPair keeps the first entry per key, so the reverse table sends DarkPanel back to
            // (248, 248, 250): a (245, 245, 248) background comes back as (248, 248, 250) after a
            // dark-then-light round trip.
            AddPair(l2d, d2l, System.Drawing.Color.FromArgb(248, 248, 250), DarkPanel);
            AddPair(l2d, d2l, System.Drawing.Color.FromArgb(245, 245, 248), DarkPanel);
            AddPair(l2d, d2l, System.Drawing.Color.FromArgb(240, 240, 244), DarkPanel);
            AddPair(l2d, d2l, System.Drawing.Color.FromArgb(250, 250, 252), DarkField);
            AddPair(l2d, d2l, System.Drawing.Color.FromArgb(252, 252, 254), DarkField);
            AddPair(l2d, d2l, System.Drawing.Color.FromArgb(255, 235, 235), DarkBuyBack);
            AddPair(l2d, d2l, System.Drawing.Color.FromArgb(232, 248, 238), DarkSellBack);
            AddPair(l2d, d2l, System.Drawing.Color.FromArgb(255, 245, 200), DarkResonBack);
            _lite2dark = l2d;
            _dark2lite = d2l;
        }

        /// <summary>
        /// Never replaces an existing key in either table.
        /// </summary>
        private static void AddPair(System.Collections.Generic.Dictionary<int, System.Drawing.Color> a,
            System.Collections.Generic.Dictionary<int, System.Drawing.Color> b,
            System.Drawing.Color light, System.Drawing.Color dark)
        {
            if (!a.ContainsKey(light.ToArgb())) a[light.ToArgb()] = dark;
            if (!b.ContainsKey(dark.ToArgb())) b[dark.ToArgb()] = light;
        }

        public static System.Drawing.Color FixBack(System.Drawing.Color c)
        {
            try
            {
                // Alpha 0 (transparent or Color.Empty) is returned untouched.
                if (c.A == 0) return c;
                BuildMaps();
                System.Drawing.Color v;
                // A known light color becomes its dark counterpart only in dark mode, and a known
                // dark color becomes its light counterpart only in light mode, e.g. DarkBuyBack
                // back to (255, 235, 235); unknown colors, and any exception, leave c unchanged.
                if (_lite2dark.TryGetValue(c.ToArgb(), out v)) return Dark ? v : c;
                if (_dark2lite.TryGetValue(c.ToArgb(), out v)) return Dark ? c : v;
            }
            catch { }
            return c;
        }

        public static System.Drawing.Color FixFg(System.Drawing.Color c)
        {
            if (Dark)
            {
                if (c.A == 0) return c;
                // Integer luma with 0.299/0.587/0.114 weights, range 0 to 255: Black gives 0 and
                // becomes DarkFg, (100, 150, 200) gives 140750/1000 = 140 and also becomes DarkFg,
                // (200, 200, 200) gives 200 and is kept.
                int lum = (c.R * 299 + c.G * 587 + c.B * 114) / 1000;
                return lum <= 140 ? DarkFg : c;
            }
            else
            {
                // Light mode only undoes the dark text color itself; any other color passes
                // through.
                return c == DarkFg ? LightFg : c;
            }
        }
    }
}
