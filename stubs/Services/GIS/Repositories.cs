// Stand-in for the host framework's GIS repository bases (LANNOLOR.Services.GIS): the layout the provider overrides.
using System.Collections.Generic;

namespace LANNOLOR.Services.GIS
{
    public abstract class BaseGisRepository<TId>
    {
        public abstract bool Contains(TId id);

        public virtual Maybe<FeatureCollection<TId>> Get(TId id)
        {
            return Get(id, false);
        }

        public abstract Maybe<FeatureCollection<TId>> Get(TId id, bool associations);

        public abstract Maybe<FeatureCollection<TId>> Get(TId id, IEnumerable<QueryCondition> filter, bool associations);

        public abstract IEnumerable<FeatureCollection<TId>> GetAll();

        public abstract IEnumerable<TId> GetIds();
    }

    public abstract class BaseGroupedGisRepository<TId> : BaseGisRepository<TId>
    {
        public abstract bool ContainsGroup(string group);

        public abstract IEnumerable<FeatureCollection<TId>> GetByGroup(string group);

        public abstract IEnumerable<string> GetFullNames(string group);

        public abstract IEnumerable<string> GetFullNames();
    }
}
