/*
 * Serves time series for single elements of an unstructured mesh file. Each public call opens the
 * file and closes it in a finally block. Get and GetValues match the item by name, then resolve
 * the element either from an explicit element id in the parsed id or by finding which element
 * polygon contains a point. GetValues then reads the chosen item at every time step and keeps that
 * element's value, while GetDateTimes reads only the time axis. Nothing but the path is kept
 * between calls, so the polygons are rebuilt on each lookup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfsu;
using LANNOLOR.Projections;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.TimeSeries;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Time series repository for a Dfsu2d file.
    /// </summary>
    /// <seealso cref="LANNOLOR.Services.TimeSeries.BaseTimeSeriesRepository{String,Double}" />
    public class DfsuTimeSeriesRepository : BaseTimeSeriesRepository<String, Double>
    {
        private readonly String _filePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="DfsuTimeSeriesRepository"/> class.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">filePath</exception>
        /// <exception cref="System.ArgumentException">File '{_filePath}' does not exist.</exception>
        public DfsuTimeSeriesRepository(String filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");

            if (!File.Exists(filePath))
                throw new ArgumentException($"File '{filePath}' does not exist.");

            _filePath = filePath;
        }

        /// <summary>
        /// Retrieves the time series meta data with the specified id.
        /// </summary>
        /// <param name="id">The time series id.</param>
        /// <returns>A <see cref="Maybe" /> wrapping a <see cref="LANNOLOR.Services.TimeSeries.TimeSeriesMetaData" />.</returns>
        public override Maybe<TimeSeries<String, Double>> Get(String id)
        {
            var timeSeriesId = new Dfs2dTimeSeriesId(id);
            // Opened before the try block, so a failing open leaves nothing to close.
            DfsuFile dfsuFile = DfsuFile.Open(_filePath);
            try
            {
                IDfsSimpleDynamicItemInfo itemInfo = dfsuFile.ItemInfo
                                                             .FirstOrDefault(i => i.Name == timeSeriesId.Item);

                if (itemInfo == null)
                    return Maybe.Empty<TimeSeries<string, double>>();

                // True means no element was resolved, so the id maps to no series; the element
                // index itself is discarded here.
                if (_GetElementId(timeSeriesId, dfsuFile, out Int32 _))
                    return Maybe.Empty<TimeSeries<string, double>>();

                // Only the id and the item name go into the result; no values are read.
                var timeSeries = new TimeSeries<String, Double>(id, itemInfo.Name);

                return timeSeries.ToMaybe();
            }
            finally
            {
                dfsuFile.Close();
            }
        }

        /// <summary>Retrieves the date time stamps of all the time series with the corresponding id.</summary>
        /// <param name="id">The time series id.</param>
        /// <returns>
        /// A <see cref="Maybe" /> wrapping a <see cref="SortedSet{T}" /> of type <see cref="DateTime" />
        /// </returns>
        public override Maybe<SortedSet<DateTime>> GetDateTimes(String id)
        {
            DfsuFile dfsuFile = DfsuFile.Open(_filePath);
            try
            {
                // The set orders the file's stamps and drops duplicates. The id plays no part, so
                // every id gets the same set.
                var dateTimes = new SortedSet<DateTime>(dfsuFile.GetDateTimes());

                if (!dateTimes.Any())
                    return Maybe.Empty<SortedSet<DateTime>>();

                return dateTimes.ToMaybe();
            }
            finally
            {
                dfsuFile.Close();
            }
        }

        /// <summary>
        /// Retrieves the values of a time series with the specified id.
        /// </summary>
        /// <param name="id">The unique id/name of the time series.</param>
        /// <returns>The values as a <see cref="Maybe" /> wrapping a <see cref="ITimeSeriesData{T}" />.</returns>
        public override Maybe<ITimeSeriesData<double>> GetValues(String id)
        {
            var timeSeriesId = new Dfs2dTimeSeriesId(id);
            DfsuFile dfsuFile = DfsuFile.Open(_filePath);
            try
            {
                IDfsSimpleDynamicItemInfo itemInfo = dfsuFile.ItemInfo
                                                             .FirstOrDefault(i => i.Name == timeSeriesId.Item);

                if (itemInfo == null)
                    return Maybe.Empty<ITimeSeriesData<Double>>();

                // This is the same lookup as in Get, but here the element index is kept for the
                // reads below.
                if (_GetElementId(timeSeriesId, dfsuFile, out Int32 elementId))
                    return Maybe.Empty<ITimeSeriesData<Double>>();

                int nTimesteps = dfsuFile.NumberOfTimeSteps;
                DateTime[] timestamps = dfsuFile.GetDateTimes();
                var timeSeriesValues = new TimeSeriesData<Double>();

                for (var timestep = 0; timestep < nTimesteps; timestep++)
                {
                    // A whole item time step is read for all elements at each step just to take
                    // one value, so the cost grows with both the step count and the element count.
                    IDfsItemData item = dfsuFile.ReadItemTimeStep(itemInfo.ItemNumber, timestep);
                    var values = (Single[])item.Data;
                    // The element index is zero-based and matches the row of the element table,
                    // which is how the polygon search numbers elements.
                    Single value = values[elementId];
                    DateTime dateTime = timestamps[timestep];

                    timeSeriesValues.Append(dateTime, value);
                }

                return timeSeriesValues.ToMaybe<ITimeSeriesData<Double>>();
            }
            finally
            {
                dfsuFile.Close();
            }
        }

        /// <summary>
        /// Returns true when no element was resolved, and callers return an empty result on true.
        /// </summary>
        private Boolean _GetElementId(Dfs2dTimeSeriesId timeSeriesId, DfsuFile dfsuFile, out Int32 elementId)
        {
            elementId = timeSeriesId.ElementId;

            // A negative element id in the parsed id means the point has to be located by its
            // coordinates.
            if (elementId < 0)
            {
                _GetMapCoordinates(dfsuFile, timeSeriesId, out Double x, out Double y);

                // The polygons are built from the full element table on every lookup, with nothing
                // cached.
                List<Position>[] polygons = _GetPolygons(dfsuFile);

                elementId = _GetIntersectElement(polygons, x, y);
            }

            return elementId < 0;
        }

        private void _GetMapCoordinates(DfsuFile dfsuFile, Dfs2dTimeSeriesId timeSeriesId, out Double x, out Double y)
        {
            // Explicit X and Y are taken as-is in the file's projected coordinates, with no
            // rounding, because the search below compares them with raw node coordinates.
            if (timeSeriesId.X != null && timeSeriesId.Y != null)
            {
                x = timeSeriesId.X.Value;
                y = timeSeriesId.Y.Value;
                return;
            }

            IDfsProjection projection = dfsuFile.Projection;

            var cartography = new Cartography(projection.WKTString, projection.Longitude, projection.Latitude, projection.Orientation, true);

            // Longitude and latitude go through the file's own projection, so the point lands in
            // the same frame as the node X and Y arrays. A missing longitude or latitude throws on
            // .Value.
            cartography.Geo2Proj(timeSeriesId.Longitude.Value, timeSeriesId.Latitude.Value, out x, out y);
        }

        /// <summary>
        /// Builds one polygon per element from its nodes, in element table order, so polygons[i]
        /// belongs to element i.
        /// </summary>
        private List<Position>[] _GetPolygons(DfsuFile dfsuFile)
        {
            int[][] elementTable = dfsuFile.ElementTable;
            Double[] nodePointsX = dfsuFile.X;
            Double[] nodePointsY = dfsuFile.Y;
            var polygons = new List<Position>[elementTable.Length];

            for (var i = 0; i < elementTable.Length; i++)
            {
                var nodes = elementTable[i];
                polygons[i] = new List<Position>();

                for (var t = 0; t < nodes.Length; t++)
                {
                    var nodeId = nodes[t];
                    // Node numbers in the element table start at one: an element listing nodes 1,
                    // 2 and 3 takes X[0], X[1] and X[2].
                    Double x = nodePointsX[nodeId - 1];
                    Double y = nodePointsY[nodeId - 1];

                    polygons[i].Add(new Position(x, y));
                }
            }

            return polygons;
        }

        /// <summary>
        /// Scans elements in index order and returns the first whose polygon contains the point, or
        /// -1 when the point lies in none. A return of -1 makes _GetElementId return true.
        /// </summary>
        private Int32 _GetIntersectElement(List<Position>[] polygons, Double x, Double y)
        {
            var pt = new Position(x, y);

            for (var i = 0; i < polygons.Length; i++)
            {
                List<Position> pol = polygons[i];
                if (Gis.Contains(pol, pt))
                    return i;
            }

            return -1;
        }
    }
}
