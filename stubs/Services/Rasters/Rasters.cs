// Stand-in for the host framework's raster types (LANNOLOR.Services.Rasters): a value grid drawn through a colour gradient.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace LANNOLOR.Services.Rasters
{
    /// <summary>A grid of Size.Width x Size.Height values; cell (x, y) is values[x + y * Width] and y grows northwards.</summary>
    public abstract class BaseRaster
    {
        protected BaseRaster(DateTime dateTime, string name, IList<float> values)
        {
            Values = values;
            MinValue = values.Count == 0 ? 0 : values.Min();
            MaxValue = values.Count == 0 ? 0 : values.Max();
        }

        protected IList<float> Values { get; }
        public double MinValue { get; }
        public double MaxValue { get; }
        public Size Size { get; set; }
        public PointF GeoCenter { get; set; }
        public string PixelValueUnit { get; set; }
        public Dictionary<string, object> Metadata { get; } = new Dictionary<string, object>();

        /// <summary>Grey scale from MinValue (black) to MaxValue (white).</summary>
        public virtual Bitmap ToBitmap()
        {
            var stops = new SortedDictionary<double, Color> { [MinValue] = Color.Black };
            stops[MaxValue] = Color.White;
            return ToBitmap(new ColorGradient(stops));
        }

        /// <summary>One pixel per cell; row y = 0 (the southern edge) is the bottom image row.</summary>
        public Bitmap ToBitmap(ColorGradient gradient)
        {
            int width = Size.Width, height = Size.Height;
            var pixels = new int[width * height];
            for (var y = 0; y < height; y++)
                for (var x = 0; x < width; x++)
                    pixels[x + (height - 1 - y) * width] = gradient.GetColor(Values[x + y * width]).ToArgb();
            var bitmap = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bitmap.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            for (var row = 0; row < height; row++)
                Marshal.Copy(pixels, row * width, data.Scan0 + row * data.Stride, width);
            bitmap.UnlockBits(data);
            return bitmap;
        }
    }

    /// <summary>Colours between stops are interpolated linearly per channel; values outside take the end colour.</summary>
    public class ColorGradient
    {
        private readonly KeyValuePair<double, Color>[] _stops;

        public ColorGradient(SortedDictionary<double, Color> stops)
        {
            _stops = stops.ToArray();
        }

        public Color GetColor(double value)
        {
            if (value <= _stops[0].Key)
                return _stops[0].Value;
            for (var i = 1; i < _stops.Length; i++)
            {
                if (value > _stops[i].Key)
                    continue;
                var (lo, hi) = (_stops[i - 1], _stops[i]);
                var t = (value - lo.Key) / (hi.Key - lo.Key);
                int Mix(int a, int b) => (int)Math.Round(a + t * (b - a));
                return Color.FromArgb(Mix(lo.Value.A, hi.Value.A), Mix(lo.Value.R, hi.Value.R), Mix(lo.Value.G, hi.Value.G), Mix(lo.Value.B, hi.Value.B));
            }
            return _stops[_stops.Length - 1].Value;
        }
    }
}
