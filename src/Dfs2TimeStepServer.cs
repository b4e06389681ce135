using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs123;
using LANNOLOR.Projections;
using LANNOLOR.Services.Rasters;
using LANNOLOR.Services.TimeSteps;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Dfs2 time step server.
    /// </summary>
    public class Dfs2TimeStepServer : BaseTimeStepServer<string, object>
    {
        private readonly string _filePath;

        /// <summary>
        /// Initializes a new instance of the <see cref="Dfs2TimeStepServer"/> class.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <exception cref="System.ArgumentNullException">filePath</exception>
        /// <exception cref="System.ArgumentException">dfs2 file does not exist.</exception>
        public Dfs2TimeStepServer(string filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            if (!File.Exists(filePath))
                throw new ArgumentException(string.Format("File '{0}' does not exist.", filePath));
            _filePath = filePath;
        }

        /// <summary>
        /// Gets the time steps.
        /// </summary>
        /// <value>The time steps.</value>
        public override IList<DateTime> DateTimes
        {
            get
            {
                var dfs = DfsFileFactory.Dfs2FileOpen(_filePath);
                try
                {
                    return _GetDateTimes(dfs);
                }
                finally
                {
                    dfs.Close();
                }
            }
        }

        /// <summary>
        /// Gets the items.
        /// </summary>
        /// <value>The items.</value>
        public override IEnumerable<Item<string>> Items
        {
            get
            {
                var items = new List<Item<string>>();
                // The file is opened on every read of this property and each call builds a fresh
                // list.
                var dfs = DfsFileFactory.Dfs2FileOpen(_filePath);
                try
                {
                    foreach (var info in dfs.ItemInfo)
                    {
                        // The spatial axis is cast to an equidistant 2D axis, so a dfs2 file with any
                        // other spatial axis throws here.
                        var time = (IDfsAxisEqD2)dfs.SpatialAxis;
                        var item = new Item<string>(info.Name, info.Name);
                        item.Metadata.Add("dataType", info.DataType);
                        item.Metadata.Add("valueType", info.ValueType);
                        item.Metadata.Add("quantity", info.Quantity.ItemDescription);
                        item.Metadata.Add("unit", info.Quantity.UnitDescription);
                        item.Metadata.Add("x0", time.X0);
                        item.Metadata.Add("y0", time.Y0);
                        // x1 and y1 are grid extents (count times spacing) without the x0 or y0
                        // offset, unlike the x1 and y1 that Get reports.
                        item.Metadata.Add("x1", time.XCount * time.Dx);
                        item.Metadata.Add("y1", time.YCount * time.Dy);
                        item.Metadata.Add("dx", time.Dx);
                        item.Metadata.Add("dy", time.Dy);
                        item.Metadata.Add("nx", time.XCount);
                        item.Metadata.Add("ny", time.YCount);
                        item.Metadata.Add("projection", dfs.FileInfo.Projection.WKTString);
                        items.Add(item);
                    }
                    return items;
                }
                finally
                {
                    dfs.Close();
                }
            }
        }

        /// <summary>
        /// Gets the value for the specified item at the specified date.
        /// </summary>
        /// <param name="itemId">The item id.</param>
        /// <param name="dateTime">The date.</param>
        /// <returns>The value for the specified item at the specified date.</returns>
        public override Maybe<object> Get(string itemId, DateTime dateTime)
        {
            var dfs = DfsFileFactory.Dfs2FileOpen(_filePath);
            try
            {
                var itemsId = dfs.ItemInfo.Select(r => r.Name).ToList();
                int timeStep = _GetDateTimes(dfs).IndexOf(dateTime);
                // An unknown date or item name gives an empty Maybe rather than an exception; a time
                // must match a step exactly.
                if (timeStep == -1 || !itemsId.Contains(itemId))
                    return Maybe.Empty<object>();
                // ReadItemTimeStep takes a 1-based item number, hence the +1 on the 0-based name
                // index; the time step index stays 0-based.
                var normal = (float[])dfs.ReadItemTimeStep(itemsId.IndexOf(itemId) + 1, timeStep).Data;
                // Delete values are replaced by 0 so they do not skew the colour range; a real zero
                // and a missing cell then look the same.
                for (var i = 0; i < normal.Length; i++)
                    if (normal[i].Equals(dfs.FileInfo.DeleteValueFloat))
                        normal[i] = 0;
                var info = dfs.ItemInfo[itemsId.IndexOf(itemId)];
                var time = (IDfsAxisEqD2)dfs.SpatialAxis;
                // The raster corners come from the projection origin, not the axis X0 and Y0 used in
                // Items; the far corner is the grid's extent turned into longitude/latitude.
                var x0 = dfs.FileInfo.Projection.Longitude;
                var y0 = dfs.FileInfo.Projection.Latitude;
                new Cartography(dfs.FileInfo.Projection.WKTString, x0, y0, dfs.FileInfo.Projection.Orientation, true)
                    .Xy2Geo(time.XCount * time.Dx, time.YCount * time.Dy, out double x1, out double y1);
                var raster = new Raster(dateTime, info.Name, normal)
                {
                    GeoCenter = new PointF((float)(x0 + ((x1 - x0) / 2)), (float)(y0 + ((y1 - y0) / 2))),
                    PixelValueUnit = info.Quantity.UnitDescription,
                    Size = new Size(time.XCount, time.YCount)
                };
                raster.Metadata.Add("dataType", info.DataType.ToString());
                raster.Metadata.Add("valueType", info.ValueType.ToString());
                raster.Metadata.Add("quantity", info.Quantity.ItemDescription);
                raster.Metadata.Add("unit", info.Quantity.UnitDescription);
                raster.Metadata.Add("x0", x0);
                raster.Metadata.Add("y0", y0);
                raster.Metadata.Add("x1", x1);
                raster.Metadata.Add("y1", y1);
                raster.Metadata.Add("projection", dfs.FileInfo.Projection.WKTString);
                return raster.ToMaybe<object>();
            }
            finally
            {
                dfs.Close();
            }
        }
        
        private List<DateTime> _GetDateTimes(Dfs2File dfs)
        {
            var dateTimes = new List<DateTime>();
            if (dfs.FileInfo.TimeAxis.IsEquidistant())
            {
                dateTimes.AddRange(dfs.FileInfo.TimeAxis.GetDateTimes());
            }
            else
            {
                // Non-equidistant axes carry no list of times, so each step's time is read with
                // item 1's data; this reads the whole first item once.
                for (var i = 0; i < dfs.FileInfo.TimeAxis.NumberOfTimeSteps; i++)
                {
                    var itemData = dfs.ReadItemTimeStep(1, i);
                    dateTimes.Add((dfs.FileInfo.TimeAxis as IDfsNonEqCalendarAxis).StartDateTime.AddSeconds(itemData.TimeInSeconds(dfs.FileInfo.TimeAxis)));
                }
            }
            return dateTimes;
        }
    }

    /// <summary>
    /// Raster.
    /// </summary>
    public class Raster : BaseRaster
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Raster"/> class.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <param name="name">The name.</param>
        /// <param name="values">The values.</param>
        public Raster(DateTime dateTime, string name, IList<float> values) : base(dateTime, name, values)
        {
        }

        /// <summary>
        /// Converts this instance to a bitmap.
        /// </summary>
        /// <returns>
        /// Bitmap.
        /// </returns>
        public override Bitmap ToBitmap()
        {
            // The colour scale runs from this raster's own minimum to maximum, so colours are not
            // comparable across time steps. If both are equal the raster is drawn in one colour.
            var gradientDictionary = new SortedDictionary<double, Color> { [MinValue] = Color.LightSkyBlue, [MaxValue] = Color.DarkBlue };
            var gradient = new ColorGradient(gradientDictionary);
            return base.ToBitmap(gradient);
        }
    }
}
