// Stand-in for the maker's 1D result library (spatial helpers): the coordinate of a grid point.
using LANNOLOR.Mike1D.Generic.Spatial.Geometry;

namespace LANNOLOR.Mike1D.ResultDataAccess.Spatial
{
    public static class Res1DSpatialExtensions
    {
        public static ICoordinate Coordinate(this IRes1DGridPoint gridPoint)
        {
            return new Coordinate(gridPoint.X, gridPoint.Y, gridPoint.Z);
        }
    }
}
