// Stand-in for the host framework's time series model (LANNOLOR.Services.TimeSeries): series, values and data types.
using System;
using System.Collections.Generic;

namespace LANNOLOR.Services.TimeSeries
{
    /// <summary>The kind of values in a series; Value matches the numbers of the DFS DataValueType.</summary>
    public class TimeSeriesDataType
    {
        public static readonly TimeSeriesDataType Instantaneous = new TimeSeriesDataType(0, "Instantaneous");
        public static readonly TimeSeriesDataType Accumulated = new TimeSeriesDataType(1, "Accumulated");
        public static readonly TimeSeriesDataType StepAccumulated = new TimeSeriesDataType(2, "StepAccumulated");
        public static readonly TimeSeriesDataType MeanStepBackward = new TimeSeriesDataType(3, "MeanStepBackward");
        public static readonly TimeSeriesDataType MeanStepForward = new TimeSeriesDataType(4, "MeanStepForward");

        private readonly string _name;

        private TimeSeriesDataType(int value, string name)
        {
            Value = value;
            _name = name;
        }

        public int Value { get; }

        public override string ToString()
        {
            return _name;
        }
    }

    /// <summary>Parallel lists of times and (nullable) values.</summary>
    public interface ITimeSeriesData<T> where T : struct
    {
        IList<DateTime> DateTimes { get; }

        IList<T?> Values { get; }

        Maybe<DateTime> GetFirstDateTime();
    }

    public class TimeSeriesData<T> : ITimeSeriesData<T> where T : struct
    {
        public IList<DateTime> DateTimes { get; } = new List<DateTime>();

        public IList<T?> Values { get; } = new List<T?>();

        public int Count
        {
            get { return DateTimes.Count; }
        }

        public void Append(DateTime dateTime, T value)
        {
            DateTimes.Add(dateTime);
            Values.Add(value);
        }

        public Maybe<DateTime> GetFirstDateTime()
        {
            return DateTimes.Count == 0 ? Maybe.Empty<DateTime>() : DateTimes[0].ToMaybe();
        }
    }

    public class TimeSeries<TId, TValue> where TValue : struct
    {
        public TimeSeries(TId id, string name, string group = null, ITimeSeriesData<TValue> data = null)
        {
            Id = id;
            Name = name;
            Group = group;
            Data = data ?? new TimeSeriesData<TValue>();
        }

        public TId Id { get; }

        public string Name { get; }

        /// <summary>Name, or "group/name" when the series has a group.</summary>
        public string FullName
        {
            get { return string.IsNullOrEmpty(Group) ? Name : Group + "/" + Name; }
        }

        public ITimeSeriesData<TValue> Data { get; }

        /// <summary>Free metadata; keys are strings or enums, values are stored as given.</summary>
        public IDictionary<object, object> Metadata { get; } = new Dictionary<object, object>();

        /// <summary>Quantity code as text (e.g. the numeric item code).</summary>
        public string Quantity { get; set; }

        /// <summary>Unit code as text (e.g. the numeric unit code).</summary>
        public string Unit { get; set; }

        public TimeSeriesDataType DataType { get; set; } = TimeSeriesDataType.Instantaneous;

        public string Group { get; }
    }
}
