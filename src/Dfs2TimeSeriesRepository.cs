/*
 * Serves point time series from a single grid file on disk. Each call opens the file, finds the
 * item named in the parsed id, turns the id's coordinates into a grid cell and reads that cell
 * over all time steps, then closes the file in a finally block. Get and GetValues share the same
 * lookup steps and differ only in what they build from the read values. GetDateTimes reads only
 * the time axis. No file handle or data is kept between calls; only the path is stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using LANNOLOR.Projections;
using LANNOLOR.Services.TimeSeries;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Time series repository for a Dfs2 files.
    /// </summary>
    /// <seealso cref="LANNOLOR.Services.TimeSeries.BaseTimeSeriesRepository{String,Double}" />
    public class Dfs2TimeSeriesRepository : BaseTimeSeriesRepository<string, double>
    {
        /// <summary>
        /// Checked for existence only at construction; if the file is removed later, the open calls
        /// in each method fail.
        /// </summary>
        private readonly string _filePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="Dfs2TimeSeriesRepository"/> class.
        /// </summary>
        /// <exception cref="System.ArgumentNullException">filePath</exception>
        /// <exception cref="System.ArgumentException">File '{_filePath}' does not exist.</exception>
        public Dfs2TimeSeriesRepository(String filePath)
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
        public override Maybe<TimeSeries<string, double>> Get(string id)
        {
            var timeSeriesId = new Dfs2dTimeSeriesId(id);
            // Opened before the try block, so a failing open leaves nothing to close.
            Dfs2File dfsFile = DfsFileFactory.Dfs2FileOpen(_filePath);
            try
            {
                // Items are matched by exact name against the item part of the id, and the first
                // match wins if names repeat.
                IDfsSimpleDynamicItemInfo itemInfo = dfsFile.ItemInfo
                                                             .FirstOrDefault(i => i.Name == timeSeriesId.Item);

                if (itemInfo == null)
                    return Maybe.Empty<TimeSeries<string, double>>();

                // A cell index comes back even for points off the grid. Only negative indices are
                // caught below; indices past the grid's far edge are passed on to the read.
                _GetMapCoordinates(dfsFile, timeSeriesId, out Int32 x, out Int32 y);

                if (x < 0 || y < 0)
                    return Maybe.Empty<TimeSeries<string, double>>();

                // Read here only to check that the point yields data; the values themselves are
                // not copied into the returned series.
                Single[,] values = Dfs2Util.ReadFloatTimeSeriesByPoint(dfsFile, x, y);

                if (values != null)
                {
                    var timeSeries = new TimeSeries<String, Double>(id, itemInfo.Name);

                    return timeSeries.ToMaybe();
                }

                return Maybe.Empty<TimeSeries<string, double>>();
            }
            finally
            {
                dfsFile.Close();
            }
        }

        /// <summary>
        /// Retrieves the values of a time series with the specified id.
        /// </summary>
        /// <param name="id">The unique id of the time series.</param>
        /// <returns>The values as a <see cref="Maybe" /> wrapping a <see cref="ITimeSeriesData{T}" />.</returns>
        public override Maybe<ITimeSeriesData<double>> GetValues(string id)
        {
            var timeSeriesId = new Dfs2dTimeSeriesId(id);
            Dfs2File dfsFile = DfsFileFactory.Dfs2FileOpen(_filePath);
            try
            {
                IDfsSimpleDynamicItemInfo itemInfo = dfsFile.ItemInfo
                                                             .FirstOrDefault(i => i.Name == timeSeriesId.Item);

                if (itemInfo == null)
                    return Maybe.Empty<ITimeSeriesData<double>>();

                _GetMapCoordinates(dfsFile, timeSeriesId, out Int32 x, out Int32 y);

                if (x < 0 || y < 0)
                    return Maybe.Empty<ITimeSeriesData<double>>();

                Single[,] values = Dfs2Util.ReadFloatTimeSeriesByPoint(dfsFile, x, y);

                if (values == null)
                    return Maybe.Empty<ITimeSeriesData<double>>();

                int nTimesteps = dfsFile.FileInfo.TimeAxis.NumberOfTimeSteps;
                DateTime[] dateTimes = dfsFile.FileInfo.TimeAxis.GetDateTimes();
                var timeSeriesValues = new TimeSeriesData<Double>();

                // The loop runs over the time axis step count, so dateTimes and values must hold
                // at least that many rows.
                for (var t = 0; t < nTimesteps; t++)
                {
                    // Columns are indexed by item, and item numbers start at one: item number 2
                    // reads column 1 at row t.
                    Single value = values[t, itemInfo.ItemNumber - 1];
                    DateTime dateTime = dateTimes[t];

                    timeSeriesValues.Append(dateTime, value);
                }

                return timeSeriesValues.ToMaybe<ITimeSeriesData<double>>();
            }
            finally
            {
                dfsFile.Close();
            }
        }

        /// <summary>Retrieves the date time stamps of all the time series with the corresponding id.</summary>
        /// <param name="id">The time series id.</param>
        /// <returns>
        /// A <see cref="Maybe" /> wrapping a <see cref="SortedSet{T}" /> of type <see cref="DateTime" />
        /// </returns>
        public override Maybe<SortedSet<DateTime>> GetDateTimes(string id)
        {
            Dfs2File dfsFile = DfsFileFactory.Dfs2FileOpen(_filePath);
            try
            {
                var dateTimes = new SortedSet<DateTime>();

                // An equidistant axis can list its stamps directly, while a non-equidistant one is
                // walked step by step below.
                if (dfsFile.FileInfo.TimeAxis.IsEquidistant())
                {
                    foreach (DateTime dateTime in dfsFile.FileInfo.TimeAxis.GetDateTimes())
                    {
                        dateTimes.Add(dateTime);
                    }
                }
                else
                {
                    for (var i = 0; i < dfsFile.FileInfo.TimeAxis.NumberOfTimeSteps; i++)
                    {
                        IDfsItemData item = dfsFile.ReadItemTimeStep(1, i);
                        // Each stamp is the axis start plus the step's time in seconds, read from
                        // item 1 at step i. The SortedSet orders the stamps and drops duplicates.
                        // The id plays no part, so every id gets the same set.
                        dateTimes.Add((dfsFile.FileInfo.TimeAxis as IDfsNonEqCalendarAxis).StartDateTime.AddSeconds(item.TimeInSeconds(dfsFile.FileInfo.TimeAxis)));
                    }
                }

                // An empty time axis gives an empty result rather than an empty set.
                if (!dateTimes.Any())
                    return Maybe.Empty<SortedSet<DateTime>>();

                return dateTimes.ToMaybe();
            }
            finally
            {
                dfsFile.Close();
            }
        }

        /// <summary>
        /// Turns the id into zero-based column and row indices on the equidistant grid. It uses
        /// explicit X and Y when both are given, and longitude and latitude otherwise.
        /// </summary>
        private void _GetMapCoordinates(Dfs2File dfs2File, Dfs2dTimeSeriesId timeSeriesId, out Int32 x, out Int32 y)
        {
            // The cast throws InvalidCastException when the file's spatial axis is not an
            // equidistant 2D axis.
            var axis = (IDfsAxisEqD2)dfs2File.SpatialAxis;
            
            if (timeSeriesId.X != null && timeSeriesId.Y != null)
            {
                Double px = timeSeriesId.X.Value;
                Double py = timeSeriesId.Y.Value;

                // The offset is divided by the cell size and rounded with Math.Round's default
                // to-even rule. With Dx 100, px 250 gives 2.5 and so column 2, while px 350 gives
                // 3.5 and so column 4.
                x = (Int32)Math.Round(px / axis.Dx);
                y = (Int32)Math.Round(py / axis.Dy);
            }
            else
            {
                // Without X and Y the id must carry longitude and latitude; calling .Value on a
                // missing one throws InvalidOperationException.
                IDfsProjection projection = dfs2File.FileInfo.Projection;

                var cartography = new Cartography(projection.WKTString, projection.Longitude, projection.Latitude, projection.Orientation, true);

                // The cartography object is built from the file's own projection, origin and
                // orientation, so px and py come out in that grid's frame.
                cartography.Geo2Xy(timeSeriesId.Longitude.Value, timeSeriesId.Latitude.Value, out Double px, out Double py);

                x = (Int32)Math.Round(px / axis.Dx);
                y = (Int32)Math.Round(py / axis.Dy);
            }
        }
    }
}
