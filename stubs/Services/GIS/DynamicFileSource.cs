// Stand-in for the host framework's time-dependent file lookup (LANNOLOR.Services.GIS).
using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;

namespace LANNOLOR.Services.GIS
{
    /// <summary>
    /// A file path pattern in which each "{format}" is replaced by the requested time written with that .NET
    /// date format, e.g. "data/wl_{yyyyMMddHH}.dfs2". A plain path has no braces and names itself.
    /// </summary>
    public class DynamicFileSource
    {
        private readonly string _pattern;

        public DynamicFileSource(string filePathPattern)
        {
            _pattern = filePathPattern;
        }

        /// <summary>
        /// The pattern filled in for the timestamp if that file exists, else the "DefaultFile" parameter if that
        /// file exists, else the filled-in pattern (opening it then fails with file not found).
        /// </summary>
        public string GetFile(DateTime timestamp, Parameters parameters)
        {
            var file = Regex.Replace(_pattern, @"\{([^{}]+)\}", m => timestamp.ToString(m.Groups[1].Value, CultureInfo.InvariantCulture));
            if (File.Exists(file))
                return file;
            var defaultFile = parameters.GetParameter("DefaultFile", "");
            return File.Exists(defaultFile) ? defaultFile : file;
        }
    }
}
