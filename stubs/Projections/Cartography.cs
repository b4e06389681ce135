// Stand-in for the maker's projection library: map projection named by a WKT string, plus rotated local grid coordinates.
using System;
using ProjNet.CoordinateSystems;
using ProjNet.CoordinateSystems.Transformations;

namespace LANNOLOR.Projections
{
    public class Cartography
    {
        private readonly MathTransform _toProj;   // null: geographic, projection is the identity
        private readonly MathTransform _toGeo;
        private readonly double _e0, _n0, _cos, _sin;

        // wkt: "LONG/LAT", "UTM-<zone>" (WGS84, northern hemisphere), or an OGC WKT GEOGCS[...] / PROJCS[...].
        public Cartography(string wkt, double lon0, double lat0, double orientation, bool validate)
        {
            string s = (wkt ?? "").Trim();
            CoordinateSystem cs = null;
            if (s.StartsWith("UTM-", StringComparison.OrdinalIgnoreCase) && int.TryParse(s.Substring(4), out int zone) && zone >= 1 && zone <= 60)
            {
                cs = ProjectedCoordinateSystem.WGS84_UTM(zone, true);
            }
            else if (!s.Equals("LONG/LAT", StringComparison.OrdinalIgnoreCase))
            {
                try
                {
                    cs = new CoordinateSystemFactory().CreateFromWkt(s);
                }
                catch (Exception e)
                {
                    if (validate)
                    {
                        throw new ArgumentException("Invalid projection WKT: " + wkt, nameof(wkt), e);
                    }
                }
                if (validate && !(cs is GeographicCoordinateSystem) && !(cs is ProjectedCoordinateSystem))
                {
                    throw new ArgumentException("Unsupported projection WKT: " + wkt, nameof(wkt));
                }
            }
            if (cs is ProjectedCoordinateSystem pcs)
            {
                // Pure map projection: from the projection's own geographic system, so no datum shift.
                var f = new CoordinateTransformationFactory();
                _toProj = f.CreateFromCoordinateSystems(pcs.GeographicCoordinateSystem, pcs).MathTransform;
                _toGeo = f.CreateFromCoordinateSystems(pcs, pcs.GeographicCoordinateSystem).MathTransform;
            }
            Geo2Proj(lon0, lat0, out _e0, out _n0);
            // Direction of true north at the origin, clockwise from projection north (minus the convergence).
            Geo2Proj(lon0, lat0 + 1e-5, out double e1, out double n1);
            double theta = Math.Atan2(e1 - _e0, n1 - _n0) + orientation * Math.PI / 180.0;
            _cos = Math.Cos(theta);
            _sin = Math.Sin(theta);
        }

        public void Geo2Proj(double lon, double lat, out double east, out double north)
        {
            if (_toProj == null)
            {
                east = lon;
                north = lat;
                return;
            }
            (east, north) = _toProj.Transform(lon, lat);
        }

        public void Proj2Geo(double east, double north, out double lon, out double lat)
        {
            if (_toGeo == null)
            {
                lon = east;
                lat = north;
                return;
            }
            (lon, lat) = _toGeo.Transform(east, north);
        }

        // Local grid: origin (lon0, lat0) at (0, 0), y axis rotated clockwise by the orientation from true north.
        public void Geo2Xy(double lon, double lat, out double x, out double y)
        {
            Geo2Proj(lon, lat, out double e, out double n);
            e -= _e0;
            n -= _n0;
            x = e * _cos - n * _sin;
            y = e * _sin + n * _cos;
        }

        public void Xy2Geo(double x, double y, out double lon, out double lat)
        {
            Proj2Geo(_e0 + x * _cos + y * _sin, _n0 - x * _sin + y * _cos, out lon, out lat);
        }
    }
}
