using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Services.TimeSeries;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Time series repository base on data accessed from Res1d files. This class holds data in the MIKE 1D domain; node, reach, grid point, etc.
    /// Main intent is disk accessed time series from MIKE 1D result files.
    /// Please notice that concurrency control is not necessarily complete about disk based result files i.e. there can be concurrency conflicts using repositories.
    /// </summary>
    public class Res1DGroupedTimeSeriesRepository : BaseGroupedDiscreteTimeSeriesRepository<string, double>
    {
        private readonly Dictionary<string, Dictionary<string, IRes1DCatchment>> _resultCatchmentDataSetCache;
        /// <summary>
        /// May be a caller-supplied dictionary shared with other repositories; entries are added to
        /// it and never removed.
        /// </summary>
        private readonly Dictionary<string, ResultData> _resultDataCache;
        private readonly Dictionary<string, Dictionary<string, IRes1DNode>> _resultNodeDataSetCache;
        private readonly Dictionary<string, Dictionary<TsDataSetKey, IRes1DReach>> _resultReachDataSetCache;
        private readonly string _rootFolder;
        private readonly string _fileExtension;
        private readonly HashSet<string> _supportedFileFormats = new HashSet<string> { ".res11", ".res1d", ".prf", ".crf" };

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="connectionString"></param>
        public Res1DGroupedTimeSeriesRepository(string connectionString)
            : this(connectionString, null) { }

        /// <summary>
        /// Creates a Res1DGroupedTimeSeriesRepository using a Res1DConnection connectionString.
        /// This constructor can take an external cache of Res1d ResultData, which is optional usage.
        /// </summary>
        /// <param name="connectionString">Bridge connection string - e.g. path=c:\data\file.res11;cachetype=File;bridge=res11</param>
        /// <param name="externalCache">An external cache for results data files.</param>
        /// <exception cref="ArgumentException">Thrown if the folder was not found at the given location.</exception>
        /// <exception cref="NotSupportedException">Thrown if the file format of the data is wrong or not supported.</exception>
        public Res1DGroupedTimeSeriesRepository(string connectionString, Dictionary<string, ResultData> externalCache)
        {
            var properties = new Res1DConnection(connectionString);
            _fileExtension = properties.FileExtension;
            _rootFolder = Path.GetFullPath(properties.Path);
            // Lower-cased copy, used only when the extension as given is not in the supported set,
            // so ".RES1D" is accepted as ".res1d".
            var defaultFileExtension = _fileExtension.ToLower();

            // A connection pointing at a single file is rejected because this repository works on
            // a folder tree; the single-file case takes no folder.
            if (properties.IsFile || !Directory.Exists(_rootFolder))
                throw new ArgumentException(string.Format("Folder '{0}' does not exist.", _rootFolder));

            // The lookup is case-sensitive, so the exact spelling is tried first and the
            // lower-cased one second.
            if (!_supportedFileFormats.Contains(_fileExtension))
            {
                if (_supportedFileFormats.Contains(defaultFileExtension))
                {
                    _fileExtension = defaultFileExtension;
                }
                else
                {
                    throw new NotSupportedException(string.Format("File format '{0}' is not supported.",
                        _fileExtension));
                }
            }

            // With an external cache, result data loaded by this repository or by the inner
            // repositories it creates is visible to the caller and other users of that dictionary.
            _resultDataCache = externalCache ?? new Dictionary<string, ResultData>();

            _resultNodeDataSetCache = new Dictionary<string, Dictionary<string, IRes1DNode>>();
            _resultReachDataSetCache = new Dictionary<string, Dictionary<TsDataSetKey, IRes1DReach>>();
            _resultCatchmentDataSetCache = new Dictionary<string, Dictionary<string, IRes1DCatchment>>();
        }


        #region Repository<TId, TData>

        /// <summary>
        /// Determines whether a time series with the specified identifier exists.
        /// </summary>
        /// <param name="id">The time series identifier.</param>
        /// <returns>True if a time series with the specified identifierexists; otherwise false.</returns>
        public override bool Contains(string id)
        {
            var tsGId = Res1DGroupedTimeSeriesId.Parse(id);
            var fullPath = Path.Combine(_rootFolder, tsGId.RelativeFilePath);
            // Any identifier whose relative path leads outside the root folder, for example with
            // "..", is reported as absent rather than opened.
            if (!_IsInRootFolder(fullPath) || !File.Exists(fullPath))
                return false;
            // The inner repository shares the result data cache, so a file loaded here is not
            // loaded again by later calls.
            var innerRepo = new Res1DTimeSeriesRepository(fullPath, _resultDataCache);
            var innerId = new Res1DTimeSeriesId(tsGId.Quantity.Id, tsGId.Quantity.EumQuantity.Item, tsGId.Quantity.EumQuantity.Unit, tsGId.Type, tsGId.ObjId, tsGId.Chainage);
            return innerRepo.Contains(innerId.ToString());
        }

        /// <summary>
        /// Determines whether a time series group with a given identifier exists.
        /// </summary>
        /// <param name="group">Path to relative folder name.</param>
        /// <returns>True if a time series with the specified identifierexists; otherwise false.</returns>
        public override bool ContainsGroup(string group)
        {
            var fullPath = Path.Combine(_rootFolder, group);
            return _IsInRootFolder(fullPath) && Directory.Exists(fullPath);
        }

        /// <summary>
        /// Gets the time series with the specified identifier.
        /// </summary>
        /// <param name="id">The time series identifier.</param>
        /// <returns>A time series if the identifier exists; otherwise null.</returns>
        public override Maybe<TimeSeries<string, double>> Get(string id)
        {
            var tsIdGrouped = Res1DGroupedTimeSeriesId.Parse(id);
            // Unlike Contains, the path is not checked for existence here; a missing file is left
            // to the inner repository.
            var data = _GetValues(tsIdGrouped);

            if (!data.HasValue)
                return Maybe.Empty<TimeSeries<string, double>>();

            // Single is safe because HasValue was checked just above.
            var timeSeries = new TimeSeries<string, double>(id, tsIdGrouped.Name, tsIdGrouped.Group, data.Single());
            timeSeries.Metadata.Add("ItemType", tsIdGrouped.Quantity.EumQuantity.Item.ToString());
            
            return timeSeries.ToMaybe();
        }

        /// <summary>
        /// Gets all the time series.
        /// </summary>
        /// <returns>All the time series.</returns>
        public override IEnumerable<TimeSeries<string, double>> GetAll()
        {
            return _GetTimeSeries(_rootFolder);
        }

        /// <summary>
        /// Gets all the time series from a given group.
        /// </summary>
        /// <param name="group">Path to relative folder name.</param>
        /// <returns>All the time series from the specified group.</returns>
        public override IEnumerable<TimeSeries<string, double>> GetByGroup(string group)
        {
            var fullPath = _GetGroupPath(group);
            return _GetTimeSeries(fullPath);
        }

        /// <summary>
        /// Gets the names of all the time series from the specified group.
        /// </summary>
        /// <param name="group">Path to relative folder name.</param>
        /// <returns>All the time series names from the specified group.</returns>
        public override IEnumerable<string> GetFullNames(string group)
        {
            var fullPath = _GetGroupPath(group);
            // nameOnly is passed but the listing still builds full time series from the inner
            // repositories.
            return _GetTimeSeries(fullPath, true).Select(t => t.FullName).ToArray();
        }

        /// <summary>
        /// Gets the names of all the time series.
        /// </summary>
        /// <returns>All the time series names.</returns>
        public override IEnumerable<string> GetFullNames()
        {
            return _GetTimeSeries(_rootFolder, true).Select(t => t.FullName).ToArray();
        }

        /// <summary>
        /// Gets the identifiers of all the time series.
        /// </summary>
        /// <returns>All the time series identifiers.</returns>
        public override IEnumerable<string> GetIds()
        {
            return _GetTimeSeries(_rootFolder, true).Select(t => t.Id).ToArray();
        }

        /// <summary>
        /// Gets the time series data with the specified identifier.
        /// </summary>
        /// <param name="id">The time series identifier.</param>
        /// <returns>The time series data if the identifier exists; otherwise an empty Maybe.</returns>
        public override Maybe<ITimeSeriesData<double>> GetValues(string id)
        {
            var tsid = Res1DGroupedTimeSeriesId.Parse(id);
            return _GetValues(tsid);
        }

        /// <summary>
        /// The Res1d file structure does not allow writing to a specific time series.
        /// So SetValues is Not (yet) supported in this repository
        /// </summary>
        /// <param name="id">Time series identifier</param>
        /// <param name="data">Data</param>
        public override void SetValues(string id, ITimeSeriesData<double> data)
        {
            throw new NotImplementedException();
        }

        #endregion

        #region internal methods

        /// <summary>
        /// Both paths are normalised and trailing separators removed, and the prefix test appends a
        /// separator, so a root "C:\data" does not match a sibling "C:\data2". The comparison
        /// ignores case.
        /// </summary>
        private bool _IsInRootFolder(string fullPath)
        {
            var separators = new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar };
            var root = Path.GetFullPath(_rootFolder).TrimEnd(separators);
            var target = Path.GetFullPath(fullPath).TrimEnd(separators);
            return string.Equals(target, root, StringComparison.OrdinalIgnoreCase) ||
                   target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
        }

        private string _GetGroupPath(string group)
        {
            // Path.Combine returns the group alone when it is rooted, so an absolute group path
            // would bypass the root unless checked here.
            var fullPath = Path.Combine(_rootFolder, group);
            if (!_IsInRootFolder(fullPath))
                throw new ArgumentException(string.Format("Group '{0}' is not located within folder '{1}'.", group, _rootFolder), "group");
            return fullPath;
        }

        private TimeSeries<string, double> _AddTS(Res1DGroupedTimeSeriesId timeSeriesId, List<TimeSeries<string, double>> timeSeriesList)
        {
            var timeSeries = new TimeSeries<string, double>(timeSeriesId.ToString(), timeSeriesId.Name, timeSeriesId.Group, null);
            timeSeries.Metadata.Add("ItemType", timeSeriesId.Quantity.EumQuantity.Item.ToString());
            timeSeriesList.Add(timeSeries);
            return timeSeries;
        }

        /// <summary>
        /// The first call for a file indexes all its catchments by Id; later calls are dictionary
        /// lookups. A null return means the Id is not in the file.
        /// </summary>
        private IRes1DCatchment _GetRes1DCatchmentDataSet(string filePath, string objId)
        {
            if (_resultCatchmentDataSetCache.ContainsKey(filePath))
            {
                if (_resultCatchmentDataSetCache[filePath].ContainsKey(objId))
                    return _resultCatchmentDataSetCache[filePath][objId];
                
                return null;
            }

            var resultData = _GetResultData(filePath);
            var dict = new Dictionary<string, IRes1DCatchment>();
            // The dictionary is registered before it is filled, so if filling throws, the file
            // stays cached as partly or wholly empty and later lookups return null.
            _resultCatchmentDataSetCache.Add(filePath, dict);

            foreach (var c in resultData.Catchments)
            {
                // Dictionary.Add throws on a duplicate catchment Id within one file.
                dict.Add(c.Id, c);
            }

            if (!dict.ContainsKey(objId))
                return null;

            return dict[objId];
        }

        private List<string> _GetResultFilesInDirectory(string directory)
        {
            var files = new List<string>();
            // The pattern uses the configured extension, e.g. "*.res1d"; with .NET search-pattern
            // rules a three-letter extension such as ".prf" can also match longer extensions that
            // start with it.
            var filesInFolder = Directory.GetFiles(directory, "*" + _fileExtension);
            files.AddRange(filesInFolder);
            return files;
        }

        private IRes1DNode _GetRes1DNodeDataSet(string filePath, string objId)
        {
            if (_resultNodeDataSetCache.ContainsKey(filePath))
            {
                if (_resultNodeDataSetCache[filePath].ContainsKey(objId))
                    return _resultNodeDataSetCache[filePath][objId];
                
                return null;
            }

            var resultData = _GetResultData(filePath);
            var dict = new Dictionary<string, IRes1DNode>();
            _resultNodeDataSetCache.Add(filePath, dict);

            foreach (var node in resultData.Nodes)
            {
                // Dictionary.Add throws on a duplicate node Id within one file.
                dict.Add(node.Id, node);
            }

            if (!dict.ContainsKey(objId))
                return null;

            return dict[objId];
        }

        private IRes1DReach _GetRes1DReachDataSet(string filePath, Res1DNetElementType type, string objId)
        {
            // Reaches are keyed by Id together with element type, so two reaches sharing an Id but
            // of different type are kept apart.
            var key = new TsDataSetKey(objId, type);
            if (_resultReachDataSetCache.ContainsKey(filePath))
            {
                if (_resultReachDataSetCache[filePath].ContainsKey(key))
                    return _resultReachDataSetCache[filePath][key];

                return null;
            }

            var resultData = _GetResultData(filePath);
            var dict = new Dictionary<TsDataSetKey, IRes1DReach>();
            _resultReachDataSetCache.Add(filePath, dict);

            foreach (var r in resultData.Reaches)
            {
                // The element type is derived from the reach's grid points, so the same Id with
                // the same derived type would make Add throw.
                var t = Res1DGisRepository.GetNetElementType(r.GridPoints);
                dict.Add(new TsDataSetKey(r.Id, t), r);
            }

            if (!dict.ContainsKey(key))
                return null;

            return dict[key];
        }

        private ResultData _GetResultData(string filePath)
        {
            // The file is checked before the cache, so a cached entry is not returned once its
            // file has been removed from disk.
            if (!File.Exists(filePath)) throw new FileNotFoundException("File not found.", filePath);

            if (_resultDataCache.ContainsKey(filePath))
            {
                return _resultDataCache[filePath];
            }

            var resultData = new ResultData();
            resultData.Connection.FilePath.Path = filePath;
            // The bridge name is the extension without its dot, e.g. ".res11" gives "res11".
            resultData.Connection.BridgeName = _fileExtension.Replace(".", "");
            resultData.Load(new Diagnostics("TimeSeriesRepository"));

            _resultDataCache.Add(filePath, resultData);

            return resultData;
        }

        private List<TimeSeries<string, double>> _GetTimeSeries(string path, bool nameOnly = false)
        {
            // Depth-first walk over the folder and all its subfolders with an explicit stack, so
            // deep trees do not recurse.
            var timeSeriesList = new List<TimeSeries<string, double>>();
            var res1dFiles = new List<FilePath>();
            var folderStack = new Stack<string>();
            folderStack.Push(path);
            while (folderStack.Count > 0)
            {
                var dir = folderStack.Pop();
                foreach (var f in _GetResultFilesInDirectory(dir))
                    res1dFiles.Add(new FilePath
                    {
                        Path = dir,
                        FileName = f
                    });
                foreach (var subDir in Directory.GetDirectories(dir))
                    folderStack.Push(subDir);
            }

            foreach (var file in res1dFiles)
            {
                // The relative URI from the root to the file becomes the group, so a file
                // "C:\data\a\r.res1d" under root "C:\data\" gives "a/r.res1d". The root is made
                // absolute in the constructor and ends in a separator, else Uri would treat its
                // last segment as a file name.
                var rootFolder = new Uri(_rootFolder);
                var element = new Uri(file.FullFilePath);
                var relPath = rootFolder.MakeRelativeUri(element);
                // The URI form uses forward slashes; its escaping (a space as "%20") is undone.
                var folderName = Uri.UnescapeDataString(relPath.ToString());

                if (string.IsNullOrEmpty(folderName))
                    folderName = file.FileName;

                // Every file is opened and loaded through the shared cache, so listing the whole
                // tree loads all result files into memory.
                var innerRepo = new Res1DTimeSeriesRepository(file.FullFilePath, _resultDataCache);
                foreach (var innerTimeSeries in innerRepo.GetAll())
                {
                    var innerId = Res1DTimeSeriesId.Parse(innerTimeSeries.Id);
                    var outerId = new Res1DGroupedTimeSeriesId(folderName, innerId.Quantity.Id, innerId.Quantity.EumQuantity.Item, innerId.Quantity.EumQuantity.Unit, innerId.Type, innerId.ObjId, innerId.Chainage);
                    timeSeriesList.Add(new TimeSeries<string, double>(outerId.ToString(), outerId.Name, outerId.Group, innerTimeSeries.Data));
                }
            }
            
            return timeSeriesList;
        }

        private Maybe<ITimeSeriesData<double>> _GetValues(Res1DGroupedTimeSeriesId timeSeriesId)
        {
            var fullPath = Path.Combine(_rootFolder, timeSeriesId.RelativeFilePath);
            if (!_IsInRootFolder(fullPath))
                return Maybe.Empty<ITimeSeriesData<double>>();
            // This inner repository is given no cache, so the result file is reloaded on each
            // value request.
            var innerRepo = new Res1DTimeSeriesRepository(fullPath);
            var innerId = new Res1DTimeSeriesId(timeSeriesId.Quantity.Id, timeSeriesId.Quantity.EumQuantity.Item, timeSeriesId.Quantity.EumQuantity.Unit, timeSeriesId.Type, timeSeriesId.ObjId, timeSeriesId.Chainage);

            return innerRepo.GetValues(innerId.ToString());
        }
        
        /// <summary>
        /// Value key for the reach cache; equality covers both fields so it can be a dictionary
        /// key.
        /// </summary>
        internal struct TsDataSetKey
        {
            public TsDataSetKey(string id, Res1DNetElementType elemType) : this()
            {
                Id = id;
                ElemType = elemType;
            }

            public Res1DNetElementType ElemType { get; set; }

            public string Id { get; set; }

            public override bool Equals(object obj)
            {
                if (obj == null)
                    return false;
                if (!(obj is TsDataSetKey))
                    return false;
                return Equals((TsDataSetKey)obj);
            }

            public bool Equals(TsDataSetKey other)
            {
                return Id == other.Id && ElemType == other.ElemType;
            }

            public override int GetHashCode()
            {
                // Id must not be null here, or hashing throws.
                return Id.GetHashCode() ^ ElemType.GetHashCode();
            }
        }

        #endregion
    }
}
