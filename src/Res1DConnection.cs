/*
 * Parses a semicolon-separated connection string for MIKE 1D result data into a path, a
 * file-or-folder flag, a file extension, derived-quantity settings and a set of filters. The
 * constructor splits the string and uses the part count and the "-derived" and "-filter:" prefixes
 * to decide what each part means. It then hands each part to SetFileInfo, ParseDerivedQuantity or
 * ParseFiters, which fill the properties. Any exception raised during parsing is rewrapped in one
 * ArgumentException that spells out the expected format. The properties have private setters and
 * are only written during construction.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Generic.MikeZero;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Holds parsed settings only; none of its shown code opens or reads a file, so callers read
    /// the properties after construction.
    /// </summary>
    class Res1DConnection
    {
        /// <summary>
        /// Initializes a new instance of the <see cref="Res1DConnection" /> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <exception cref="ArgumentNullException"><paramref name="connectionString" /> is <see langword="null" />.</exception>
        public Res1DConnection(string connectionString)
        {
            if (connectionString == null) { throw new ArgumentNullException("connectionString"); }

            // Every list starts empty rather than null, so callers can iterate without null
            // checks, and an empty list means the string gave no filter of that kind;
            // LoadStepInterval stays -1 unless an I(...) clause sets it.
            QuantitiesFilter = new List<Quantity>();
            PeriodsFilter = new List<Period>();
            NodeIdsFilter = new List<string>();
            ReachIdsFilter = new List<string>();
            CatchmentIdsFilter = new List<string>();
            EnableDerivedData = false;
            DerivedQuantities = new List<IQuantity>();
            LoadStepInterval = -1;

            try
            {
                // Empty entries are dropped, so "c:\data;;.res11" counts as two parts and a
                // trailing ';' adds none; an empty string yields no parts, parts[0] then throws,
                // and the catch below rewraps it.
                var parts = connectionString.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                var path = parts[0];
                if (parts.Count() == 1)  // Default .res1d in root folder
                {
                    SetFileInfo(path, ".res1d");
                }
                else if (parts.Count() == 2)
                {
                    if (parts[1].StartsWith("-derived")) // Default .res1d in root folder with derived quantities
                    {
                        SetFileInfo(path, ".res1d");
                        ParseDerivedQuantity(parts[1]);
                    }
                    else if (parts[1].StartsWith("-filter:")) // Default .res1d in root folder with filters
                    {
                        SetFileInfo(path, ".res1d");
                        ParseFiters(parts[1]);
                    }
                    else
                    {
                        // A bare extension gets a leading dot, so "res11" becomes ".res11";
                        // SetFileInfo only uses it when the path has no extension of its own.
                        SetFileInfo(path, parts[1].First() == '.' ? parts[1] : '.' + parts[1]);
                    }
                }
                else if (parts.Count() == 3)
                {
                    // With three parts, parts[1] may hold the extension, a derived part or a
                    // filter part, and parts[2] a derived or filter part; the flags record what
                    // was found for the final extension choice.
                    var derived = false;
                    var filter = false;
                    if (parts[1].StartsWith("-derived"))
                    {
                        SetFileInfo(path, ".res1d");
                        ParseDerivedQuantity(parts[1]);
                        derived = true;
                    }
                    else if (parts[1].StartsWith("-filter:"))
                    {
                        SetFileInfo(path, ".res1d");
                        ParseFiters(parts[1]);
                        filter = true;
                    }

                    // Check parts 2
                    if (parts[2].StartsWith("-derived"))
                    {
                        SetFileInfo(path, ".res1d");
                        ParseDerivedQuantity(parts[2]);
                        derived = true;
                    }
                    else if (parts[2].StartsWith("-filter:"))
                    {
                        SetFileInfo(path, ".res1d");
                        ParseFiters(parts[2]);
                        filter = true;
                    }

                    // The last SetFileInfo call sets the result: parts[1] with a dot prefix, or
                    // .res1d when both a derived and a filter part were found. For
                    // "c:\data;res11;-filter:I(10)" this gives folder path "c:\data\" on Windows
                    // with extension .res11.
                    var ext = parts[1].First() == '.' ? parts[1] : '.' + parts[1];
                    if (derived && filter)
                    {
                        ext = ".res1d";
                    }
                    SetFileInfo(path, ext);
                }
                else if (parts.Count() == 4)
                {
                    // Four parts are read in a fixed order of extension, derived, filter, with no
                    // prefix checks on them.
                    SetFileInfo(path, parts[1].First() == '.' ? parts[1] : '.' + parts[1]);
                    ParseDerivedQuantity(parts[2]);
                    ParseFiters(parts[3]);
                }
                else
                {
                    // This exception is itself caught below and rewrapped with the format
                    // description.
                    throw new ArgumentException("Invalid connection string");
                }
            }
            catch (Exception ex)
            {
                // Any parse failure, including bad dates, integers or enum names from the filters,
                // ends up here, with the original kept as the inner exception.
                throw new ArgumentException(
                        string.Format("Could not parse connection string '{0}'. A connection string has the following format:\n<path>;[<fileExtension>];[-derived:<Qantity1>[,<Qantity2>]...];[-filter:[P(<start1>,<end1>)][*P...][*I(<StepInternal>)][*Q(<id>,<itemType1>)][*Q...][*NID(<node1>,<node2>...)][*RID(<reach1>,<reach2>...)][*CID(<catchment1>,<catchment2>...)]].\n<path> is either the full file path to an individual file - e.g. c:\\\\data\\test.res1d - or a root folder for a repository of files - e.g. c:\\\\data.\n<fileExtension> is the item name - e.g. .res11. If <path> is a root folder and <fileExtension> is not given, the default is .res1d.\n<-filter> is the filter parameters for period and/or quantity - e.g. filter for dynamic data only.\nConnection string example: c:\\\\data;.res1d;-filter:P(2016/04/13 10:11, 2016/04/13 11:11)*I(10)*Q(1, eumIWaterLevel)*Q(2,eumIDischarge)\n",
                                      connectionString), "connectionString", ex);
            }
        }

        private void SetFileInfo(string path, string ext)
        {
            // File versus folder is decided from the text alone, not the file system: a path with
            // any extension counts as a file, and the ext argument is then ignored in favour of
            // the path's own extension.
            if (System.IO.Path.HasExtension(path))
            {
                Path = path;
                IsFile = true;
                FileExtension = System.IO.Path.GetExtension(Path);
            }
            else
            {
                // Folder paths always end with a directory separator.
                Path = path.EndsWith(System.IO.Path.DirectorySeparatorChar) ? path : path + System.IO.Path.DirectorySeparatorChar;
                IsFile = false;
                FileExtension = ext;
            }
        }

        private void ParseDerivedQuantity(string derivedString)
        {
            derivedString = derivedString.Trim();
            if (string.IsNullOrEmpty(derivedString))
            {
                return;
            }

            EnableDerivedData = true;
            // A bare "-derived" turns derived data on but leaves DerivedQuantities empty.
            if (derivedString.Length == 8) // "-derived" 
            {
                return;
            }

            // Skips the nine characters of "-derived:"; the remaining text is a comma-separated
            // list of quantity names.
            derivedString = derivedString.Substring(9);// "-derived:"
            if (!string.IsNullOrEmpty(derivedString))
            {
                var parts = derivedString.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (var part in parts)
                {
                    // A name the lookup does not recognise returns null and is skipped, so an
                    // unknown name does not fail the connection string.
                    var quantity = Res1DDerivedData.GetDerivedQuantityByName(part);
                    if (quantity != null)
                    {
                        DerivedQuantities.Add(quantity);
                    }
                }
            }
        }

        private void ParseFiters(string fiterString)
        {
            fiterString = fiterString.Trim();
            if (string.IsNullOrEmpty(fiterString))
            {
                return;
            }

            // The prefix is cut by its length without being checked; the rest splits on '*' into
            // independent clauses, and a clause that matches none of the prefixes below is
            // ignored.
            fiterString = fiterString.Substring("-filter:".Length);
            var parts = fiterString.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var part in parts)
            {
                if (part.StartsWith("P"))
                {
                    var periods = part.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // A period clause must split into exactly two comma parts, otherwise it is
                    // skipped; the start loses its leading "P(" and the end its final ")", and
                    // both are parsed with the invariant culture and taken as local time.
                    if (periods.Count() == 2)
                    {
                        var start = periods[0].Substring("P(".Length);
                        var end = periods[1].Substring(0, periods[1].Length - ")".Length);
                        PeriodsFilter.Add(new Period(DateTime.Parse(start, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal), DateTime.Parse(end, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal)));
                    }
                    continue;
                }

                if (part.StartsWith("I"))
                {
                    var pInterval = part.Substring("I(".Length, part.Length - ("I()").Length);
                    LoadStepInterval = int.Parse(pInterval);
                }

                if (part.StartsWith("Q"))
                {
                    var item = part.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    // A clause without exactly two comma parts is skipped; otherwise the id is the
                    // text after "Q(" and the item type the text before ")", and Enum.Parse throws
                    // on a name that is not an eumItem member, which fails the whole connection
                    // string.
                    if (item.Count() == 2)
                    {
                        var id = item[0].Substring("Q(".Length);
                        var itemTypeStr = item[1].Substring(0, item[1].Length - ")".Length);
                        var itemType = (eumItem)System.Enum.Parse(typeof(eumItem), itemTypeStr);
                        QuantitiesFilter.Add(new Quantity(itemType, id));
                    }
                    continue;
                }

                if (part.StartsWith("NID"))
                {
                    // The ids lie between "NID(" and the last character, which is taken to be ")";
                    // each id is trimmed, empty entries are dropped and duplicates are kept.
                    var nodeIds = part.Substring("NID(".Length, part.Length - ("NID()").Length);
                    var items = nodeIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in items)
                    {
                        NodeIdsFilter.Add(item.Trim());
                    }
                    continue;
                }

                if (part.StartsWith("RID"))
                {
                    // Same slicing as for node ids: text between "RID(" and the last character,
                    // split on commas and trimmed.
                    var reachIds = part.Substring("RID(".Length, part.Length - ("RID()").Length);
                    var items = reachIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in items)
                    {
                        ReachIdsFilter.Add(item.Trim());
                    }
                    continue;
                }

                if (part.StartsWith("CID"))
                {
                    // Same slicing again for catchment ids between "CID(" and the last character;
                    // ids from several CID clauses are all appended to one list.
                    var catchmentIds = part.Substring("CID(".Length, part.Length - ("CID()").Length);
                    var items = catchmentIds.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (var item in items)
                    {
                        CatchmentIdsFilter.Add(item.Trim());
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Get the file extension
        /// </summary>
        public string FileExtension { get;private set; }

        /// <summary>
        /// Get the flag of whether the connection string is to a file or a root folder
        /// </summary>
        public bool IsFile { get; private set; }

        /// <summary>
        /// Get the flag of whether to enable derived data
        /// </summary>
        public bool EnableDerivedData { get; private set; }

        /// <summary>
        /// Get the derived quantities
        /// </summary>
        public List<IQuantity> DerivedQuantities { get; private set; }

        /// <summary>
        /// Gets the path of file or root folder.
        /// </summary>
        public string Path { get; private set; }

        /// <summary>
        /// Load max n timesteps at an interval (.e.g. n)
        /// </summary>
        public int LoadStepInterval { get; private set; }

        /// <summary>
        /// Gets the quantities filter.
        /// </summary>
        /// <value>
        /// The quantities.
        /// </value>
        public List<Quantity> QuantitiesFilter { get; private set; }

        /// <summary>
        /// Gets the periods filter.
        /// </summary>
        /// <value>
        /// The periods.
        /// </value>
        public List<Period> PeriodsFilter { get; private set; }

        /// <summary>
        /// Node id filters
        /// </summary>
        public List<string> NodeIdsFilter { get; private set; }

        /// <summary>
        /// Reach id filters
        /// </summary>
        public List<string> ReachIdsFilter { get; private set; }

        /// <summary>
        /// Catchment id filters
        /// </summary>
        public List<string> CatchmentIdsFilter { get; private set; }
    }
}
