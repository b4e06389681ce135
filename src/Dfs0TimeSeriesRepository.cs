/*
 * Reads and writes the items of one dfs0 file as time series addressed by
 * Dfs0TimeSeriesRepositoryId strings. Every call opens the file through DfsFileFactory, does its
 * work and closes it, so no handle is held between calls. GetItem turns an id into the first item
 * it matches. GetValues reads that item's value at each time step, and Get wraps those values with
 * a name. SetValues overwrites values only at time steps the file already has.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Services.TimeSeries;
using System.IO;

namespace LANNOLOR.Services.Provider.MIKE
{
    public class Dfs0TimeSeriesRepository : BaseDiscreteTimeSeriesRepository<string, double>
    {
        /// <summary>
        /// Indicates if id from GetAll and GetIds are short or long format. Short format is e.g. "1(name:rainfall)" and long is same plus eum e.g. "1(name:rainfall)[eum:eumItem.eumIPrecipitationRate]"
        /// </summary>
        public bool DefaultLongId { get; set; }

        /// <summary>
        /// Checked to exist only in the constructor; each later call opens it again.
        /// </summary>
        protected readonly string _filePath;

        public Dfs0TimeSeriesRepository(string filePath)
        {
            if (filePath == null)
                throw new ArgumentNullException("filePath");
            if (!File.Exists(filePath))
                throw new ArgumentException($"File '{filePath}' does not exist.");

            _filePath = filePath;
        }

        /// <summary>
        /// The series name is the parsed item name, which is null for a number-only id such as "2".
        /// An item with no time steps yields no values and is reported as absent, just like an
        /// unknown id.
        /// </summary>
        public override Maybe<TimeSeries<string, double>> Get(string id)
        {
            var timeseriesId = Dfs0TimeSeriesRepositoryId.Parse(id);
            var itemValues = GetValues(id);
            var res = itemValues.HasValue
                ? Maybe.ToMaybe(new TimeSeries<string, double>(id, timeseriesId.ItemName, data: itemValues.Single()))
                : Maybe.Empty<TimeSeries<string, double>>();
            if (res.HasValue)
                res.Single().SetMetadata(_filePath, res.Single().Name);
            return res;
        }

        public override IEnumerable<string> GetIds()
        {
            var dfs = DfsFileFactory.DfsGenericOpen(_filePath);
            var dfsItems = dfs.ItemInfo;
            // Ids come out in the file's item order, in the format Parse reads; the eum part is
            // added only when DefaultLongId is set.
            var res = dfsItems.Select(t => new Dfs0TimeSeriesRepositoryId(t.ItemNumber, t.Name, DefaultLongId ? t.Quantity : null).ToString()).ToList();
            dfs.Close();
            return res;
        }

        public override bool Contains(string id)
        {
            var timeSeriesId = Dfs0TimeSeriesRepositoryId.Parse(id);
            var dfs0File = DfsFileFactory.DfsGenericOpen(_filePath);
            var res = dfs0File.ItemInfo.Any(timeSeriesId.EqualTo);
            dfs0File.Close();
            return res;
        }

        public override IEnumerable<TimeSeries<string, double>> GetAll()
        {
            return _GetTimeSeries(_filePath);
        }

        /// <summary>
        /// Returns the first item the id matches, or null. A name-only id in a file with duplicate
        /// item names therefore always picks the earliest such item.
        /// </summary>
        protected virtual IDfsDynamicItemInfo GetItem(IDfsFile dfs0File, string id)
        {
            var timeSeriesId = Dfs0TimeSeriesRepositoryId.Parse(id);
            return dfs0File.ItemInfo.FirstOrDefault(timeSeriesId.EqualTo);
        }

        public override Maybe<ITimeSeriesData<double>> GetValues(string id)
        {
            var dfs0File = DfsFileFactory.DfsGenericOpen(_filePath);

            IDfsDynamicItemInfo dfsItem;
            var dts = new TimeSeriesData<double>();
            try
            {
                if ((dfsItem = GetItem(dfs0File, id)) != null)
                {
                    // Both branches do the same work and differ only in the axis interface the
                    // start time is read from. Each step's time is the axis start plus that step's
                    // offset in seconds. Its value is element 0 of the step's data, converted to
                    // double.
                    if (dfs0File.FileInfo.TimeAxis.IsEquidistant())
                    {
                        for (var j = 0; j < dfs0File.FileInfo.TimeAxis.NumberOfTimeSteps; j++)
                        {
                            var itemData = dfs0File.ReadItemTimeStep(dfsItem.ItemNumber, j);
                            dts.Append(
                                ((IDfsEqCalendarAxis)dfs0File.FileInfo.TimeAxis).StartDateTime.AddSeconds(itemData.TimeInSeconds(dfs0File.FileInfo.TimeAxis)),
                                Convert.ToDouble(itemData.Data.GetValue(0)));
                        }
                    }
                    else
                    {
                        for (var j = 0; j < dfs0File.FileInfo.TimeAxis.NumberOfTimeSteps; j++)
                        {
                            var itemData = dfs0File.ReadItemTimeStep(dfsItem.ItemNumber, j);
                            dts.Append(
                                ((IDfsNonEqCalendarAxis)dfs0File.FileInfo.TimeAxis).StartDateTime.AddSeconds(itemData.TimeInSeconds(dfs0File.FileInfo.TimeAxis)),
                                Convert.ToDouble(itemData.Data.GetValue(0)));
                        }
                    }
                }
            }
            finally
            {
                // Runs on every path, including a read error, so the file is closed.
                dfs0File.Close();
            }
            // A missing item and an item with zero time steps both give an empty Maybe.
            return dts.Count > 0 ? dts.ToMaybe<ITimeSeriesData<double>>() : Maybe.Empty<ITimeSeriesData<double>>();
        }

        public override void SetValues(string id, ITimeSeriesData<double> data)
        {
            var dfs0File = DfsFileFactory.DfsGenericOpenEdit(_filePath);
            try
            {
                IDfsDynamicItemInfo dfsItem;
                if ((dfsItem = GetItem(dfs0File, id)) != null)
                {
                    var dfsTimes = new List<DateTime>();
                    // The file's own timestamps are gathered first, computed the same way as in
                    // GetValues, so each input date can be mapped to an existing step index.
                    var isEquidistant = dfs0File.FileInfo.TimeAxis.IsEquidistant();
                    for (var j = 0; j < dfs0File.FileInfo.TimeAxis.NumberOfTimeSteps; j++)
                    {
                        var itemData = dfs0File.ReadItemTimeStep(dfsItem.ItemNumber, j);
                        dfsTimes.Add(isEquidistant 
                            ? ((IDfsEqCalendarAxis)dfs0File.FileInfo.TimeAxis).StartDateTime.AddSeconds(itemData.TimeInSeconds(dfs0File.FileInfo.TimeAxis))
                            : ((IDfsNonEqCalendarAxis)dfs0File.FileInfo.TimeAxis).StartDateTime.AddSeconds(itemData.TimeInSeconds(dfs0File.FileInfo.TimeAxis)));
                    }
                    for (var i = 0; i < data.DateTimes.Count; i++)
                    {
                        var dt = data.DateTimes[i];
                        // Matching needs exact DateTime equality, so a date one millisecond off
                        // the axis is skipped and no step is ever added. If the input repeats a
                        // date, the last of its values is the one left written.
                        var index = dfsTimes.IndexOf(dt);
                        if (index != -1)
                            dfs0File.WriteItemTimeStep(dfsItem.ItemNumber, index, dfs0File.FileInfo.TimeAxis.ToRelativeTime(dt), new[] { Convert.ToSingle(data.Values[i]) });
                    }
                }
            }
            finally
            {
                dfs0File.Close();
            }
        }

        /// <summary>
        /// Lists only item names; each series gets the name for both constructor arguments, and no
        /// data is read.
        /// </summary>
        private List<TimeSeries<string, double>> _GetTimeSeries(string filePath)
        {
            var res = new List<TimeSeries<string, double>>();
            var dfs0File = DfsFileFactory.DfsGenericOpen(filePath);
            var items = dfs0File.ItemInfo.Select(r => r.Name).ToList();
            dfs0File.Close();
            foreach (var item in items)
            {
                var ts = new TimeSeries<string, double>(item, item);
                res.Add(ts);
            }

            return res;
        }
    }
}
