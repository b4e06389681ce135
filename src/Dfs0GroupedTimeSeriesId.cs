/*
 * Names one time series in a grouped dfs0 store by a file path relative to the store root and an
 * item id within that file, parsed from the text "<path>;<item>".
 */
using System;

namespace LANNOLOR.Services.Provider.MIKE
{
    class Dfs0GroupedTimeSeriesId : BaseGroupedFileEntityId
    {
        public Dfs0GroupedTimeSeriesId(string relativeFilePath, string objId)
            : base(relativeFilePath, objId)
        {
            if (String.IsNullOrEmpty(objId))
                throw new ArgumentNullException("objId");
        }

        public static Dfs0GroupedTimeSeriesId Parse(string s)
        {
            try
            {
                // Only the first two ';' parts count, so "a.dfs0;X;Y" gives item "X". A null
                // string, a missing second part or an empty item all end in the ArgumentException
                // below, with the cause kept as inner exception.
                var ss = s.Split(';');
                var relativeFilePath = ss[0];
                var objId = ss[1];
                return new Dfs0GroupedTimeSeriesId(relativeFilePath, objId);
            }
            catch (Exception ex)
            {
                throw new ArgumentException("Could not parse time series id string '" + s + "'. A times series id has the following format:" +
                                            "\n\n<path>;<item>" +
                                            "\n\n<path> is the relative file path - e.g. data/test.dfs0" +
                                            "\n<item> is the item name - e.g. LevelTS" +
                                            "\n\nTime series id example: data/test.dfs0;LevelTS", "s", ex);
            }
        }
    }
}
