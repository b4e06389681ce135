// Stand-in for the host framework's time series repository bases (LANNOLOR.Services.TimeSeries).
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNOLOR.Services.TimeSeries
{
    /// <summary>Read access to series looked up by id. Its series need not be listable (e.g. grid points).</summary>
    public abstract class BaseTimeSeriesRepository<TId, TValue> where TValue : struct
    {
        public abstract Maybe<TimeSeries<TId, TValue>> Get(TId id);

        public abstract Maybe<ITimeSeriesData<TValue>> GetValues(TId id);

        /// <summary>The times of the series' values.</summary>
        public virtual Maybe<SortedSet<DateTime>> GetDateTimes(TId id)
        {
            var values = GetValues(id);
            return values.HasValue ? new SortedSet<DateTime>(values.Single().DateTimes).ToMaybe() : Maybe.Empty<SortedSet<DateTime>>();
        }

        /// <summary>A repository that cannot list its series gives none.</summary>
        public virtual IEnumerable<TimeSeries<TId, TValue>> GetAll()
        {
            return Enumerable.Empty<TimeSeries<TId, TValue>>();
        }

        public virtual IEnumerable<TId> GetIds()
        {
            return GetAll().Select(t => t.Id).ToArray();
        }

        public virtual bool Contains(TId id)
        {
            return GetValues(id).HasValue;
        }

        public virtual void SetValues(TId id, ITimeSeriesData<TValue> data)
        {
            throw new NotSupportedException(GetType().Name + " is read-only.");
        }
    }

    /// <summary>A repository with a finite, listable set of series.</summary>
    public abstract class BaseDiscreteTimeSeriesRepository<TId, TValue> : BaseTimeSeriesRepository<TId, TValue> where TValue : struct
    {
        public abstract override IEnumerable<TimeSeries<TId, TValue>> GetAll();

        /// <summary>The listed series with this id (its name, group and metadata), holding the values of GetValues.</summary>
        public override Maybe<TimeSeries<TId, TValue>> Get(TId id)
        {
            var listed = GetAll().FirstOrDefault(t => EqualityComparer<TId>.Default.Equals(t.Id, id));
            var values = listed == null ? Maybe.Empty<ITimeSeriesData<TValue>>() : GetValues(id);
            if (!values.HasValue) return Maybe.Empty<TimeSeries<TId, TValue>>();
            var timeSeries = new TimeSeries<TId, TValue>(listed.Id, listed.Name, listed.Group, values.Single())
            {
                Quantity = listed.Quantity,
                Unit = listed.Unit,
                DataType = listed.DataType
            };
            foreach (var entry in listed.Metadata) timeSeries.Metadata.Add(entry.Key, entry.Value);
            return timeSeries.ToMaybe();
        }
    }

    public abstract class BaseUpdatableTimeSeriesRepository<TId, TValue> : BaseDiscreteTimeSeriesRepository<TId, TValue> where TValue : struct
    {
        public abstract void Add(TimeSeries<TId, TValue> timeSeries);

        public virtual void Add(IEnumerable<TimeSeries<TId, TValue>> timeSeriesList)
        {
            foreach (var timeSeries in timeSeriesList) Add(timeSeries);
        }

        public abstract void Remove(TId id);

        public abstract void Update(TimeSeries<TId, TValue> timeSeries);

        public virtual void Update(IEnumerable<TimeSeries<TId, TValue>> timeSeriesList)
        {
            foreach (var timeSeries in timeSeriesList) Update(timeSeries);
        }
    }

    /// <summary>Series grouped in folders: the group is a path relative to the repository root.</summary>
    public abstract class BaseGroupedDiscreteTimeSeriesRepository<TId, TValue> : BaseDiscreteTimeSeriesRepository<TId, TValue> where TValue : struct
    {
        public abstract bool ContainsGroup(string group);

        public abstract IEnumerable<TimeSeries<TId, TValue>> GetByGroup(string group);

        public abstract IEnumerable<string> GetFullNames(string group);

        public abstract IEnumerable<string> GetFullNames();
    }

    public abstract class BaseGroupedUpdatableTimeSeriesRepository<TId, TValue> : BaseUpdatableTimeSeriesRepository<TId, TValue> where TValue : struct
    {
        public abstract bool ContainsGroup(string group);

        public abstract IEnumerable<TimeSeries<TId, TValue>> GetByGroup(string group);

        public abstract IEnumerable<string> GetFullNames(string group);

        public abstract IEnumerable<string> GetFullNames();
    }
}
