// Stand-in for the host framework's map renderer (LANNOLOR.Services.GIS.Maps): fills elements by palette band and draws arrows.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace LANNOLOR.Services.GIS.Maps
{
    /// <summary>
    /// Draws in pixels: x = (X - origin.X) / dx, y = height - (Y - origin.Y) / dy, with X/Y the nodes' Web Mercator positions.
    /// </summary>
    public static class MapGraphic
    {
        /// <summary>
        /// Fills each element that has a value with the band of its value, the band being the one with the largest key
        /// &lt;= value (the lowest band below all keys); a plain renderer, so contour and flat fills look the same.
        /// contourLine draws the element outlines in contourLineColor.
        /// </summary>
        public static void PaintMap(Graphics g, Position origin, double dx, double dy, int height, Dictionary<double, MapStyleBand> palette,
            bool contour, bool contourLine, Color contourLineColor, List<string> elementIds, Dictionary<string, MapGraphicElement> elements,
            Dictionary<string, MapGraphicNode> nodes, Dictionary<string, double> nodeValues, Dictionary<string, double> elementValues)
        {
            var keys = palette.Keys.OrderBy(k => k).ToArray();
            var brushes = keys.Select(k => new SolidBrush(palette[k].Color)).ToArray();
            using var pen = new Pen(contourLineColor);
            foreach (var id in elementIds)
            {
                if (keys.Length == 0 || !elementValues.TryGetValue(id, out var value))
                    continue;
                var element = elements[id];
                var ring = element.NodeIds.Select(n => ToPixel(nodes[n].Google, origin, dx, dy, height)).ToArray();
                g.FillPolygon(brushes[Band(keys, value)], ring);
                if (contourLine)
                    g.DrawPolygon(pen, ring);
            }
            foreach (var brush in brushes)
                brush.Dispose();
        }

        /// <summary>
        /// One arrow per listed element from its centre: "uv" takes u (east) and v (north) components, "sd" a speed and a
        /// direction in degrees clockwise from north (the way the flow goes). Speeds below lowerLimit are not drawn; the length
        /// grows from a quarter to the full vectorEvery element sizes as the speed goes from lowerLimit to upperLimit. Any
        /// other mode, or null data, draws nothing.
        /// </summary>
        public static void PaintMapVector(Graphics g, Position origin, double dx, double dy, int height, int vectorEvery, double lowerLimit,
            double upperLimit, Color color, List<string> elementIds, Dictionary<string, MapGraphicElement> elements,
            Dictionary<string, MapGraphicNode> nodes, Dictionary<string, double> first, Dictionary<string, double> second, string mode)
        {
            if ((mode != "uv" && mode != "sd") || first == null || second == null)
                return;
            using var pen = new Pen(color);
            foreach (var id in elementIds)
            {
                if (!first.TryGetValue(id, out var a) || !second.TryGetValue(id, out var b))
                    continue;
                var speed = mode == "uv" ? Math.Sqrt(a * a + b * b) : a;
                var angle = mode == "uv" ? Math.Atan2(a, b) : b * Math.PI / 180; // clockwise from north
                if (speed < lowerLimit || speed == 0)
                    continue;
                var element = elements[id];
                var ring = element.NodeIds.Select(n => ToPixel(nodes[n].Google, origin, dx, dy, height)).ToArray();
                var tail = new PointF(ring.Average(p => p.X), ring.Average(p => p.Y));
                var size = Math.Max(element.GoogleBoundingBox.Width / dx, element.GoogleBoundingBox.Height / dy) * vectorEvery;
                var fraction = upperLimit > lowerLimit ? Math.Min(1, (speed - lowerLimit) / (upperLimit - lowerLimit)) : 1;
                var length = size * (0.25 + 0.75 * fraction);
                var head = Offset(tail, angle, length);
                g.DrawLine(pen, tail, head);
                g.DrawLine(pen, head, Offset(head, angle + Math.PI * 5 / 6, length / 3));
                g.DrawLine(pen, head, Offset(head, angle - Math.PI * 5 / 6, length / 3));
            }
        }

        private static PointF ToPixel(Position google, Position origin, double dx, double dy, int height)
        {
            return new PointF((float)((google.X - origin.X) / dx), (float)(height - (google.Y - origin.Y) / dy));
        }

        /// <summary>Moves a pixel point by a length along a compass angle (radians clockwise from north; screen y points down).</summary>
        private static PointF Offset(PointF p, double angle, double length)
        {
            return new PointF((float)(p.X + length * Math.Sin(angle)), (float)(p.Y - length * Math.Cos(angle)));
        }

        private static int Band(double[] keys, double value)
        {
            var band = 0;
            for (var i = 1; i < keys.Length; i++)
                if (keys[i] <= value)
                    band = i;
            return band;
        }
    }
}
