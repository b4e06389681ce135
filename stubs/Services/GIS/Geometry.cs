// Stand-in for the host framework's GIS types (LANNOLOR.Services.GIS): positions, boxes and feature geometry.
using System;
using System.Collections;
using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    public class Position
    {
        public Position(double x, double y) : this(x, y, 0) { }

        public Position(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    public class BoundingBox
    {
        public BoundingBox(double xmin, double ymin, double xmax, double ymax)
        {
            Xmin = xmin;
            Ymin = ymin;
            Xmax = xmax;
            Ymax = ymax;
        }

        public double Xmin { get; }
        public double Ymin { get; }
        public double Xmax { get; }
        public double Ymax { get; }
        public double Width => Xmax - Xmin;
        public double Height => Ymax - Ymin;

        /// <summary>Axis-aligned overlap; touching edges count.</summary>
        public bool Intersects(BoundingBox other)
        {
            return Xmin <= other.Xmax && other.Xmin <= Xmax && Ymin <= other.Ymax && other.Ymin <= Ymax;
        }
    }

    /// <summary>Web Mercator (EPSG:3857) conversions; each returns a new value and leaves the receiver unchanged.</summary>
    public static class GisExtensions
    {
        private const double Half = 20037508.34;
        private const double MaxLat = 85.0511287798;

        public static Position ToGoogle(this Position lonLat)
        {
            var lat = Math.Max(-MaxLat, Math.Min(MaxLat, lonLat.Y));
            var y = Math.Log(Math.Tan((90 + lat) * Math.PI / 360)) / (Math.PI / 180);
            return new Position(lonLat.X * Half / 180, y * Half / 180, lonLat.Z);
        }

        private static Position ToLonLat(Position google)
        {
            var lat = 180 / Math.PI * (2 * Math.Atan(Math.Exp(google.Y / Half * Math.PI)) - Math.PI / 2);
            return new Position(google.X * 180 / Half, lat, google.Z);
        }

        public static BoundingBox LonLatToGoogle(this BoundingBox box)
        {
            var min = new Position(box.Xmin, box.Ymin).ToGoogle();
            var max = new Position(box.Xmax, box.Ymax).ToGoogle();
            return new BoundingBox(min.X, min.Y, max.X, max.Y);
        }

        public static BoundingBox GoogleToLonLat(this BoundingBox box)
        {
            var min = ToLonLat(new Position(box.Xmin, box.Ymin));
            var max = ToLonLat(new Position(box.Xmax, box.Ymax));
            return new BoundingBox(min.X, min.Y, max.X, max.Y);
        }
    }

    public static class Gis
    {
        /// <summary>Even-odd point-in-polygon test on X/Y; the ring may be open or closed; a point on an edge is inside.</summary>
        public static bool Contains(List<Position> polygon, Position point)
        {
            var inside = false;
            for (int i = 0, j = polygon.Count - 1; i < polygon.Count; j = i++)
            {
                Position a = polygon[i], b = polygon[j];
                double ex = b.X - a.X, ey = b.Y - a.Y, cross = ex * (point.Y - a.Y) - ey * (point.X - a.X);
                if (Math.Abs(cross) <= 1e-12 * (ex * ex + ey * ey) && Math.Min(a.X, b.X) <= point.X && point.X <= Math.Max(a.X, b.X)
                    && Math.Min(a.Y, b.Y) <= point.Y && point.Y <= Math.Max(a.Y, b.Y))
                    return true;
                if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < ex * (point.Y - a.Y) / ey + a.X)
                    inside = !inside;
            }
            return inside;
        }
    }

    public abstract class BaseGeometry
    {
        /// <summary>The geometry's coordinates; each subclass narrows the type.</summary>
        public abstract IList Coordinates { get; }
    }

    public class Point : BaseGeometry
    {
        public Point(Position position)
        {
            Coordinates = new List<Position> { position };
        }

        public override List<Position> Coordinates { get; }
    }

    public class LineString : BaseGeometry
    {
        public override List<Position> Coordinates { get; } = new List<Position>();
    }

    /// <summary>Each entry of Coordinates is one ring.</summary>
    public class Polygon : BaseGeometry
    {
        public override List<List<Position>> Coordinates { get; } = new List<List<Position>>();
    }

    public class Feature
    {
        public Feature(BaseGeometry geometry)
        {
            Geometry = geometry;
        }

        public BaseGeometry Geometry { get; }
        public IDictionary<string, object> AttributeValues { get; } = new Dictionary<string, object>();
    }

    public class FeatureCollection<TId>
    {
        public FeatureCollection(TId id, string name) : this(id, name, "", new List<Feature>()) { }

        public FeatureCollection(TId id, string name, string group, IEnumerable<Feature> features)
        {
            Id = id;
            Name = name;
            Group = group;
            Features = new List<Feature>(features);
        }

        public TId Id { get; }
        public string Name { get; }
        public string Group { get; }
        public string FullName => Group.Length == 0 ? Name : Group + "/" + Name;
        public List<Feature> Features { get; }
        public Dictionary<string, object> Metadata { get; } = new Dictionary<string, object>();
    }
}
