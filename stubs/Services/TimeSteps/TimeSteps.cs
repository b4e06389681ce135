// Stand-in for the host framework's time step servers (LANNOLOR.Services.TimeSteps): items, time steps, server base.
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANNOLOR.Services.TimeSteps
{
    public class Item<TId>
    {
        public Item(TId id, string name)
        {
            Id = id;
            Name = name;
        }

        public TId Id { get; }

        public string Name { get; }

        public IDictionary<string, object> Metadata { get; } = new Dictionary<string, object>();
    }

    public class TimeStep<TItemId, TData>
    {
        public TimeStep(TItemId itemId, DateTime dateTime, TData data)
        {
            ItemId = itemId;
            DateTime = dateTime;
            Data = data;
        }

        public TItemId ItemId { get; }

        public DateTime DateTime { get; }

        public TData Data { get; }
    }

    /// <summary>Serves the data of an item at one of the server's times.</summary>
    public abstract class BaseTimeStepServer<TItemId, TData>
    {
        public abstract IList<DateTime> DateTimes { get; }

        public abstract IEnumerable<Item<TItemId>> Items { get; }

        public virtual IEnumerable<TItemId> ItemIds
        {
            get { return (Items ?? Enumerable.Empty<Item<TItemId>>()).Select(i => i.Id).ToArray(); }
        }

        public virtual bool ContainsDateTime(DateTime dateTime)
        {
            return DateTimes.Contains(dateTime);
        }

        public abstract Maybe<TData> Get(TItemId itemId, DateTime dateTime);
    }
}
