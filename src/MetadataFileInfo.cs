using System;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Enum containing the different MIKE .*res* file metadata info of data sets
    /// </summary>
    public enum MetadataFileInfo
    {
        /// <summary>
        /// Explicit values fix each member's number from 0 to 6.
        /// </summary>
        FileInfo = 0,
        FileTitle = 1,
        ApplicationTitle = 2,
        ApplicationVersion = 3,
        BuilderDataType = 4,
        TimeAxis = 5,
        StatType = 6,
    }
}
