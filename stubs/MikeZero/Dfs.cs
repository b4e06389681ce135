// Stand-in for the maker's DFS file library: the public types (enums, interfaces, factories, builder) shared by
// dfs0, dfs2 and dfsu files. Files are JSON (see DfsJson.cs); an open reads the whole file and holds it till Close.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNOLOR.Generic.MikeZero.DFS
{
    public enum TimeAxisType { TimeEquidistant = 1, TimeNonEquidistant = 2, CalendarEquidistant = 3, CalendarNonEquidistant = 4 }

    public enum StatType { None = 0, Regular = 1 }

    // Values agree with the host's TimeSeriesDataType.Value.
    public enum DataValueType { Instantaneous = 0, Accumulated = 1, StepAccumulated = 2, MeanStepBackward = 3, MeanStepForward = 4 }

    public enum DfsSimpleType { Float = 1, Double = 2 }

    public interface IDfsProjection
    {
        string WKTString { get; }
        double Longitude { get; }
        double Latitude { get; }
        double Orientation { get; }
    }

    public interface IDfsSpatialAxis { }

    public interface IDfsAxisEqD1 : IDfsSpatialAxis
    {
        int XCount { get; }
        double X0 { get; }
        double Dx { get; }
    }

    public interface IDfsAxisEqD2 : IDfsAxisEqD1
    {
        int YCount { get; }
        double Y0 { get; }
        double Dy { get; }
    }

    public interface IDfsTemporalAxis
    {
        TimeAxisType TimeAxisType { get; }
        int NumberOfTimeSteps { get; }
    }

    public interface IDfsEqTimeAxis : IDfsTemporalAxis { }

    public interface IDfsEqCalendarAxis : IDfsTemporalAxis
    {
        DateTime StartDateTime { get; }
    }

    public interface IDfsNonEqCalendarAxis : IDfsTemporalAxis
    {
        DateTime StartDateTime { get; }
    }

    public interface IDfsSimpleDynamicItemInfo
    {
        string Name { get; }
        int ItemNumber { get; }
        eumQuantity Quantity { get; }
        DataValueType ValueType { get; }
        DfsSimpleType DataType { get; }
    }

    public interface IDfsDynamicItemInfo : IDfsSimpleDynamicItemInfo { }

    public interface IDfsItemData
    {
        // A fresh copy of the step's values: float[] or double[] after the item's data type.
        Array Data { get; }
        // The step time in axis units, relative to the start date.
        double Time { get; }
    }

    public interface IDfsItemData2D<T> : IDfsItemData
    {
        // Values are stored x fastest: Data[x + y * XCount].
        T this[int x, int y] { get; }
    }

    public interface IDfsFileInfo
    {
        string FileTitle { get; }
        string ApplicationTitle { get; }
        int ApplicationVersion { get; }
        int DataType { get; }
        StatType StatsType { get; }
        float DeleteValueFloat { get; }
        IDfsProjection Projection { get; }
        IDfsTemporalAxis TimeAxis { get; }
    }

    public interface IDfsFile
    {
        IDfsFileInfo FileInfo { get; }
        IList<IDfsDynamicItemInfo> ItemInfo { get; }
        IDfsItemData ReadItemTimeStep(int itemNumber, int timestepIndex);
        void WriteItemTimeStep(int itemNumber, int timestepIndex, double time, float[] data);
        void WriteItemTimeStepNext(double time, double[] data);
        void Close();
    }

    public static class DfsFileFactory
    {
        public static IDfsFile DfsGenericOpen(string fileName) => DfsFile.Open(fileName, false);

        // Writes are kept in memory and saved to the file on Close.
        public static IDfsFile DfsGenericOpenEdit(string fileName) => DfsFile.Open(fileName, true);

        public static dfs123.Dfs2File Dfs2FileOpen(string fileName) => new dfs123.Dfs2File(DfsFile.Open(fileName, false));
    }

    public static class DfsExtensions
    {
        public static bool IsEquidistant(this IDfsTemporalAxis axis) => Impl(axis).IsEquidistant;

        // The item time times the unit factor (to the nearest tick, see DfsTemporalAxis.SecondsOf).
        public static double TimeInSeconds(this IDfsItemData data, IDfsTemporalAxis axis) => Impl(axis).SecondsOf(data.Time);

        // Only calendar axes have a start date; the others throw.
        public static double ToRelativeSeconds(this IDfsTemporalAxis axis, DateTime dateTime) => (dateTime - Impl(axis).StartDate).TotalSeconds;

        public static double ToRelativeTime(this IDfsTemporalAxis axis, DateTime dateTime) => axis.ToRelativeSeconds(dateTime) / Impl(axis).Factor;

        // Same expression as start.AddSeconds(data.TimeInSeconds(axis)), so both give the same ticks.
        public static DateTime[] GetDateTimes(this IDfsTemporalAxis axis)
        {
            var a = Impl(axis);
            var start = a.StartDate;
            return Enumerable.Range(0, a.NumberOfTimeSteps).Select(i => start.AddSeconds(a.SecondsOf(a.TimeOf(i)))).ToArray();
        }

        private static DfsTemporalAxis Impl(IDfsTemporalAxis axis) => (DfsTemporalAxis)axis;
    }

    public class DfsFactory
    {
        public IDfsProjection CreateProjectionUndefined() => new DfsProjection();

        public IDfsEqCalendarAxis CreateTemporalEqCalendarAxis(eumUnit timeUnit, DateTime startDateTime, double startTimeOffset, double timeStep)
        {
            return (IDfsEqCalendarAxis)DfsTemporalAxis.Create(TimeAxisType.CalendarEquidistant, timeUnit, startDateTime, startTimeOffset, timeStep);
        }

        public IDfsEqTimeAxis CreateTemporalEqTimeAxis(eumUnit timeUnit, double startTimeOffset, double timeStep)
        {
            return (IDfsEqTimeAxis)DfsTemporalAxis.Create(TimeAxisType.TimeEquidistant, timeUnit, default, startTimeOffset, timeStep);
        }

        public IDfsNonEqCalendarAxis CreateTemporalNonEqCalendarAxis(eumUnit timeUnit, DateTime startDateTime)
        {
            return (IDfsNonEqCalendarAxis)DfsTemporalAxis.Create(TimeAxisType.CalendarNonEquidistant, timeUnit, startDateTime, 0, 0);
        }

        public IDfsTemporalAxis CreateTemporalNonEqTimeAxis(eumUnit timeUnit) => DfsTemporalAxis.Create(TimeAxisType.TimeNonEquidistant, timeUnit, default, 0, 0);

        public IDfsSpatialAxis CreateAxisEqD0() => new DfsAxisEqD0();
    }

    public class DfsBuilder
    {
        private readonly DfsJson _json;
        private IDfsTemporalAxis _axis;
        private DfsFile _file;

        private DfsBuilder(DfsJson json) { _json = json; }

        public static DfsBuilder Create(string fileTitle, string applicationTitle, int applicationVersion)
        {
            return new DfsBuilder(new DfsJson { FileTitle = fileTitle, ApplicationTitle = applicationTitle, ApplicationVersion = applicationVersion });
        }

        public void SetDataType(int dataType) => _json.DataType = dataType;

        public void SetGeographicalProjection(IDfsProjection p)
        {
            _json.Projection = new DfsProjection { WKTString = p.WKTString, Longitude = p.Longitude, Latitude = p.Latitude, Orientation = p.Orientation };
        }

        public void SetItemStatisticsType(StatType statType) => _json.StatsType = statType;

        public void SetTemporalAxis(IDfsTemporalAxis axis) => _axis = axis;

        public DfsDynamicItemBuilder CreateDynamicItemBuilder() => new DfsDynamicItemBuilder();

        public void AddDynamicItem(IDfsDynamicItemInfo info) => _json.Items.Add(ItemJson.From(info));

        // Writes the file with no time steps, replacing any existing file; GetFile then appends and Close saves.
        public void CreateFile(string fileName)
        {
            if (_axis == null)
                throw new InvalidOperationException("A dfs file needs a temporal axis: SetTemporalAxis was not given one.");
            _json.TimeAxis = ((DfsTemporalAxis)_axis).ToJson();
            _file = new DfsFile(_json, fileName, true);
            _file.Save();
        }

        public IDfsFile GetFile() => _file;
    }

    public class DfsDynamicItemBuilder
    {
        private readonly ItemJson _item = new ItemJson();

        public void Set(string name, eumQuantity quantity, DfsSimpleType dataType)
        {
            _item.Name = name;
            _item.Item = quantity.Item;
            _item.Unit = quantity.Unit;
            _item.DataType = dataType;
        }

        public void SetValueType(DataValueType valueType) => _item.ValueType = valueType;

        // The layout keeps no per-item axis: an item holds the values written for it in each step
        // (one for the EqD0 axis of a dfs0 item).
        public void SetAxis(IDfsSpatialAxis axis) { }

        public IDfsDynamicItemInfo GetDynamicItemInfo() => new DfsDynamicItemInfo(_item, 0);
    }
}
