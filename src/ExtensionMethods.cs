/*
 * Connects MIKE DFS files with the service time series model. Two switches turn the file's value
 * type enums into TimeSeriesDataType. SetMetadata copies an item's quantity, unit and value type,
 * plus the file header, into a time series. The two WriteToDfs0File overloads build a new dfs0
 * file from those same fields: they read the FileTitle, ApplicationTitle, ApplicationVersion,
 * BuilderDataType, TimeAxis and StatType metadata entries and parse Quantity and Unit as integers,
 * so a series needs SetMetadata, or matching entries, before it is written. Each writer builds the
 * temporal axis from the stored axis type, then writes all values in one block for equidistant
 * axes or one step at a time otherwise.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LANNOLOR.Generic.MikeZero;
using LANNOLOR.Generic.MikeZero.DFS;
using LANNOLOR.Generic.MikeZero.DFS.dfs0;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Services.TimeSeries;
using IDfsFile = LANNOLOR.Generic.MikeZero.DFS.IDfsFile;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Extension methods.
    /// </summary>
    public static class ExtensionMethods
    {
        /// <summary>
        /// Converts a <see cref="TimeValueType"/> to a <see cref="TimeSeriesDataType"/>.
        /// </summary>
        /// <param name="timeValueType">Type of the time value.</param>
        /// <returns>The converted <see cref="TimeSeriesDataType"/>.</returns>
        public static TimeSeriesDataType AsTimeSeriesDataType(this TimeValueType timeValueType)
        {
            // Maps the five named value types one to one; any other value gives null rather than
            // an exception.
            switch (timeValueType)
            {
                case TimeValueType.Accumulated:
                    return TimeSeriesDataType.Accumulated;
                case TimeValueType.Instantaneous:
                    return TimeSeriesDataType.Instantaneous;
                case TimeValueType.MeanStepBackward:
                    return TimeSeriesDataType.MeanStepBackward;
                case TimeValueType.MeanStepForward:
                    return TimeSeriesDataType.MeanStepForward;
                case TimeValueType.StepAccumulated:
                    return TimeSeriesDataType.StepAccumulated;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Converts a <see cref="DataValueType"/> to a <see cref="TimeSeriesDataType"/>.
        /// </summary>
        /// <param name="valueType">Type of the value.</param>
        /// <returns>The converted <see cref="TimeSeriesDataType"/>.</returns>
        public static TimeSeriesDataType AsTimeSeriesDataType(this DataValueType valueType)
        {
            // The same mapping as the overload above, for DataValueType; values outside the five
            // named cases give null.
            switch (valueType)
            {
                case DataValueType.Accumulated:
                    return TimeSeriesDataType.Accumulated;
                case DataValueType.Instantaneous:
                    return TimeSeriesDataType.Instantaneous;
                case DataValueType.MeanStepBackward:
                    return TimeSeriesDataType.MeanStepBackward;
                case DataValueType.MeanStepForward:
                    return TimeSeriesDataType.MeanStepForward;
                case DataValueType.StepAccumulated:
                    return TimeSeriesDataType.StepAccumulated;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Sets the metadata.
        /// </summary>
        /// <param name="timeSeries">The time series.</param>
        /// <param name="filePath">The file path.</param>
        /// <param name="item">The item.</param>
        public static void SetMetadata(this TimeSeries<string, double> timeSeries, string filePath, string item)
        {
            // The file info is kept and the item infos are copied into a list before Close, and
            // only these are used after the file is closed.
            var dfs = DfsFileFactory.DfsGenericOpen(filePath);
            var info = dfs.FileInfo;
            var itemInfos = dfs.ItemInfo.ToList();
            dfs.Close();
            // Items are matched by exact name, and Find takes the first match if names repeat;
            // with no match the method returns and the series is left unchanged.
            var itemInfo = itemInfos.Find(t => t.Name == item);
            if (itemInfo == null) return;
            // Quantity and Unit hold the numeric EUM codes as strings; the writers read them back
            // with int.Parse, so they must stay integer strings.
            timeSeries.Quantity = itemInfo.Quantity.ItemInt.ToString();
            timeSeries.Unit = itemInfo.Quantity.UnitInt.ToString();
            timeSeries.DataType = itemInfo.ValueType.AsTimeSeriesDataType();
            // These keys are the ones the writers read back; the TimeAxis entry stores the axis
            // type enum itself, which the writers unbox with a plain cast.
            timeSeries.Metadata.Add(MetadataFileInfo.FileInfo, info);
            timeSeries.Metadata.Add(MetadataFileInfo.FileTitle, info.FileTitle);
            timeSeries.Metadata.Add(MetadataFileInfo.ApplicationTitle, info.ApplicationTitle);
            timeSeries.Metadata.Add(MetadataFileInfo.ApplicationVersion, info.ApplicationVersion);
            timeSeries.Metadata.Add(MetadataFileInfo.BuilderDataType, info.DataType);
            timeSeries.Metadata.Add(MetadataFileInfo.StatType, info.StatsType);
            timeSeries.Metadata.Add(MetadataFileInfo.TimeAxis, info.TimeAxis.TimeAxisType);
        }

        /// <summary>
        /// Writes the time series to a Dfs0 file.
        /// </summary>
        /// <param name="timeSeries">The time series.</param>
        /// <param name="filePath">The file path.</param>
        public static void WriteToDfs0File(this TimeSeries<string, double> timeSeries, string filePath)
        {
            // A series with no first date returns here, before any file is created.
            var dateTime = timeSeries.Data.GetFirstDateTime();
            if (!dateTime.HasValue)
                return;
            var start = dateTime.Single();
            var nSteps = timeSeries.Data.DateTimes.Count();
            var title = Convert.ToString(timeSeries.Metadata[MetadataFileInfo.FileTitle]);
            var appTitle = Convert.ToString(timeSeries.Metadata[MetadataFileInfo.ApplicationTitle]);
            var appVersion = Convert.ToInt32(timeSeries.Metadata[MetadataFileInfo.ApplicationVersion]);
            var dataType = Convert.ToInt32(timeSeries.Metadata[MetadataFileInfo.BuilderDataType]);
            // Unlike the entries around it, this is a direct unboxing cast, so the entry must hold
            // a TimeAxisType value, as SetMetadata stores.
            var axis = (TimeAxisType)timeSeries.Metadata[MetadataFileInfo.TimeAxis];
            var statType = (StatType)Convert.ToInt32(timeSeries.Metadata[MetadataFileInfo.StatType]);
            var factory = new DfsFactory();
            var builder = DfsBuilder.Create(title, appTitle, appVersion);
            builder.SetDataType(dataType);
            builder.SetGeographicalProjection(factory.CreateProjectionUndefined());
            builder.SetItemStatisticsType(statType);
            IDfsTemporalAxis temporalAxis = null;
            var timeStep = 0d;
            // The step length is the gap between the first two dates in seconds; for example 00:00
            // and 00:15 give 900000 ms / 1000 = 900. With fewer than two dates it stays 0. Only
            // the equidistant axes use it, and later gaps are not checked.
            if (nSteps > 1)
                timeStep = (timeSeries.Data.DateTimes[1] - start).TotalMilliseconds / 1000;
            // An axis type outside these four cases leaves temporalAxis null; that null is still
            // passed to SetTemporalAxis, and it sends the data down the block-writing branch
            // below.
            switch (axis)
            {
                case TimeAxisType.CalendarEquidistant:
                    temporalAxis = factory.CreateTemporalEqCalendarAxis(eumUnit.eumUsec, start, 0, timeStep);
                    break;
                case TimeAxisType.TimeEquidistant:
                    temporalAxis = factory.CreateTemporalEqTimeAxis(eumUnit.eumUsec, 0, timeStep);
                    break;
                case TimeAxisType.CalendarNonEquidistant:
                    temporalAxis = factory.CreateTemporalNonEqCalendarAxis(eumUnit.eumUsec, start);
                    break;
                case TimeAxisType.TimeNonEquidistant:
                    temporalAxis = factory.CreateTemporalNonEqTimeAxis(eumUnit.eumUsec);
                    break;
            }
            builder.SetTemporalAxis(temporalAxis);
            // int.Parse throws if Quantity or Unit is not an integer string; this happens after
            // the builder is set up but before the file is created.
            var item = (eumItem)int.Parse(timeSeries.Quantity);
            var unit = (eumUnit)int.Parse(timeSeries.Unit);
            var simpleType = DfsSimpleType.Double;
            var valueType = (DataValueType)timeSeries.DataType.Value;
            var dynamicItemBuilder = builder.CreateDynamicItemBuilder();
            // One dynamic item, named after the series, holds doubles on a zero-dimensional axis,
            // so each time step carries a single value.
            dynamicItemBuilder.Set(timeSeries.Name, eumQuantity.Create(item, unit), simpleType);
            dynamicItemBuilder.SetValueType(valueType);
            dynamicItemBuilder.SetAxis(factory.CreateAxisEqD0());
            builder.AddDynamicItem(dynamicItemBuilder.GetDynamicItemInfo());
            // The file is created only after the item is added; GetFile then returns the handle
            // that all data is written through.
            builder.CreateFile(filePath);
            IDfsFile file = builder.GetFile();
            // Equidistant axes, and a null axis, are written in one call from a step-by-item
            // matrix; here the matrix has a single column.
            if (temporalAxis == null || temporalAxis is IDfsEqCalendarAxis || temporalAxis is IDfsEqTimeAxis)
            {
                // times is allocated but never filled, so every time passed in is 0.
                var times = new double[nSteps];
                var values = new double[nSteps, 1];
                // A null value leaves its cell at 0, so gaps become zeros in the file.
                for (var i = 0; i < timeSeries.Data.Values.Count; i++)
                {
                    var value = timeSeries.Data.Values[i];
                    if (value != null)
                        values[i, 0] = value.Value;
                }
                Dfs0Util.WriteDfs0DataDouble(file, times, values);
            }
            else // Nonequidistant time axis.
            {
                // Each date is turned into seconds relative to the axis start. A null value skips
                // the step entirely, so no time is written for it, unlike the equidistant branch,
                // which writes 0.
                for (var i = 0; i < nSteps; i++)
                {
                    var datetime = timeSeries.Data.DateTimes[i];
                    var time = temporalAxis.ToRelativeSeconds(datetime);
                    var value = timeSeries.Data.Values[i];
                    if (value != null)
                    {
                        file.WriteItemTimeStepNext(time, new[] { value.Value });
                    }
                }
            }
            file.Close();
        }

        /// <summary>
        /// Writes the time series collection to a Dfs0 file.
        /// </summary>
        /// <param name="timeSeriesCollection">The time series collection.</param>
        /// <param name="filePath">The file path.</param>
        public static void WriteToDfs0File(this ICollection<TimeSeries<string, double>> timeSeriesCollection, string filePath)
        {
            // The start date, step count, step length and every file-level setting come from the
            // first series. ElementAt(0) throws on an empty collection, and an empty first series
            // returns before any file is created.
            var firstTimeSeries = timeSeriesCollection.ElementAt(0);
            var dateTime = firstTimeSeries.Data.GetFirstDateTime();
            if (!dateTime.HasValue)
                return;
            var start = dateTime.Single();
            var nSteps = firstTimeSeries.Data.DateTimes.Count();
            var title = Convert.ToString(firstTimeSeries.Metadata[MetadataFileInfo.FileTitle]);
            var appTitle = Convert.ToString(firstTimeSeries.Metadata[MetadataFileInfo.ApplicationTitle]);
            var appVersion = Convert.ToInt32(firstTimeSeries.Metadata[MetadataFileInfo.ApplicationVersion]);
            var dataType = Convert.ToInt32(firstTimeSeries.Metadata[MetadataFileInfo.BuilderDataType]);
            var axis = (TimeAxisType)firstTimeSeries.Metadata[MetadataFileInfo.TimeAxis];
            var statType = (StatType)Convert.ToInt32(firstTimeSeries.Metadata[MetadataFileInfo.StatType]);
            var factory = new DfsFactory();
            var builder = DfsBuilder.Create(title, appTitle, appVersion);
            builder.SetDataType(dataType);
            builder.SetGeographicalProjection(factory.CreateProjectionUndefined());
            builder.SetItemStatisticsType(statType);
            IDfsTemporalAxis temporalAxis = null;
            var timeStep = 0d;
            if (nSteps > 1)
                timeStep = (firstTimeSeries.Data.DateTimes[1] - start).TotalMilliseconds / 1000;
            switch (axis)
            {
                case TimeAxisType.CalendarEquidistant:
                    temporalAxis = factory.CreateTemporalEqCalendarAxis(eumUnit.eumUsec, start, 0, timeStep);
                    break;
                case TimeAxisType.TimeEquidistant:
                    temporalAxis = factory.CreateTemporalEqTimeAxis(eumUnit.eumUsec, 0, timeStep);
                    break;
                case TimeAxisType.CalendarNonEquidistant:
                    temporalAxis = factory.CreateTemporalNonEqCalendarAxis(eumUnit.eumUsec, start);
                    break;
                case TimeAxisType.TimeNonEquidistant:
                    temporalAxis = factory.CreateTemporalNonEqTimeAxis(eumUnit.eumUsec);
                    break;
            }
            builder.SetTemporalAxis(temporalAxis);
            // One item is added per series, in the collection's enumeration order; column j of the
            // matrix below and the item index j in the non-equidistant branch follow the same
            // order.
            foreach (var timeSeries in timeSeriesCollection)
            {
                var item = (eumItem)int.Parse(timeSeries.Quantity);
                var unit = (eumUnit)int.Parse(timeSeries.Unit);
                const DfsSimpleType simpleType = DfsSimpleType.Double;
                var valueType = (DataValueType)timeSeries.DataType.Value;
                var dynamicItemBuilder = builder.CreateDynamicItemBuilder();
                dynamicItemBuilder.Set(timeSeries.Name, eumQuantity.Create(item, unit), simpleType);
                dynamicItemBuilder.SetValueType(valueType);
                dynamicItemBuilder.SetAxis(factory.CreateAxisEqD0());
                builder.AddDynamicItem(dynamicItemBuilder.GetDynamicItemInfo());
            }
            builder.CreateFile(filePath);
            IDfsFile file = builder.GetFile();
            if (temporalAxis == null || temporalAxis is IDfsEqCalendarAxis || temporalAxis is IDfsEqTimeAxis)
            {
                var times = new double[nSteps];
                // Rows follow the first series' step count and columns the number of series; for
                // example, three series of 24 steps give a 24 by 3 matrix.
                var values = new double[nSteps, timeSeriesCollection.Count];
                var j = 0;
                foreach (var timeSeries in timeSeriesCollection)
                {
                    for (var i = 0; i < timeSeries.Data.Values.Count; i++)
                    {
                        // As in the single series writer, a null value is left as 0; a series
                        // longer than the first overflows the array.
                        values[i, j] = timeSeries.Data.Values[i] ?? 0;
                    }
                    j++;
                }
                Dfs0Util.WriteDfs0DataDouble(file, times, values);
            }
            else // Nonequidistant time axis.
            {
                // Dates come from the first series only, so every series is written at the first
                // series' times and read by position i.
                for (var i = 0; i < nSteps; i++)
                {
                    var datetime = firstTimeSeries.Data.DateTimes[i];
                    var time = temporalAxis.ToRelativeSeconds(datetime);
                    // A non-equidistant step is written as one call per item in item order, with
                    // each call carrying the same time; a null value is written as 0.
                    for (var j = 0; j < timeSeriesCollection.Count; j++)
                    {
                        var value = timeSeriesCollection.ElementAt(j).Data.Values[i] ?? 0;
                        file.WriteItemTimeStepNext(time, new[] { value });
                    }
                }
            }
            // The file is closed once every step for every item has been written.
            file.Close();
        }
    }
}
