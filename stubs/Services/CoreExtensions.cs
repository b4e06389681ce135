// Stand-in for the host framework's core extension methods (LANNOLOR.Services): text, colour, CRS and date helpers.
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace LANNOLOR.Services
{
    public static class CoreExtensions
    {
        private static readonly string[] _webMercatorCodes = { "3857", "900913", "3785", "102100", "102113" };

        /// <summary>Splits on the separator, trims the parts and drops empty ones; "" gives an empty array.</summary>
        public static string[] Dissemble(this string s, char separator)
        {
            return s.Split(separator, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        }

        /// <summary>True for a Web Mercator CRS such as "EPSG:3857", "EPSG:900913" or "urn:ogc:def:crs:EPSG::3857".</summary>
        public static bool IsGoogle(this string crs)
        {
            if (string.IsNullOrWhiteSpace(crs)) return false;
            var text = crs.Trim();
            return _webMercatorCodes.Contains(text.Substring(text.LastIndexOf(':') + 1));
        }

        /// <summary>Parses "#RRGGBB" or "#AARRGGBB" (hexadecimal).</summary>
        public static Color ToColor(this string s)
        {
            var hex = s.Trim().TrimStart('#');
            if (hex.Length != 6 && hex.Length != 8) throw new FormatException(string.Format("'{0}' is not a #RRGGBB colour.", s));
            var argb = uint.Parse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return Color.FromArgb(unchecked((int)(hex.Length == 6 ? 0xFF000000u | argb : argb)));
        }

        /// <summary>Stable text for ids and cache keys: yyyyMMddHHmmssfff.</summary>
        public static string ToIdStandard(this DateTime dateTime)
        {
            return dateTime.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
        }
    }
}
