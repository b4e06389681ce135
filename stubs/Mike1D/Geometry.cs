// Stand-in for the maker's 1D result library (geometry part): coordinates and catchment shapes.
using System.Collections.Generic;

namespace LANNOLOR.Mike1D.Generic.Spatial.Geometry
{
    public interface ICoordinate
    {
        double X { get; }
        double Y { get; }
        double Z { get; }
    }

    public class Coordinate : ICoordinate
    {
        public Coordinate(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public double X { get; }
        public double Y { get; }
        public double Z { get; }
    }

    /// <summary>Kind of a shape. Undefined marks a catchment without a shape.</summary>
    public enum ElementGeometry
    {
        Undefined,
        Point,
        LineString,
        Polygon,
        OuterPolygon,
    }

    /// <summary>One element of a shape: a point, a line part or a polygon ring.</summary>
    public class ShapeElement
    {
        public List<ICoordinate> Vertices { get; } = new List<ICoordinate>();
        public int VertexCount() => Vertices.Count;
        public ICoordinate GetVertex(int index) => Vertices[index];
    }

    public interface IElementDefinitions : IList<ShapeElement>
    {
        ElementGeometry ElmtGeometry { get; }
    }

    public class ElementDefinitions : List<ShapeElement>, IElementDefinitions
    {
        public ElementGeometry ElmtGeometry { get; set; }
    }
}
