using System;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Enum containing the specific different type of data sets
    /// </summary>
    public enum DataSetType
    {
        /// <summary>
        /// Lower-case names are used as they stand; value 0 is node.
        /// </summary>
        node = 0,
        catchment = 1,
        reach = 2
    }
}
