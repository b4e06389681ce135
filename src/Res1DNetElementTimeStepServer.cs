/*
 * Serves per-time-step values from one MIKE 1D result file: each item id is a
 * Res1DNetElementTimeStepId key, and Get returns, for one key and one time, a map from quantity to
 * value. The file is loaded lazily through _GetResultData, which also groups reaches by element
 * type into reachTypeMap and builds the ResultDataSearch used by Get; ItemIds and Get therefore
 * both call it before relying on either. Loaded data is kept in a dictionary keyed by file path,
 * which can be passed in and so shared with other instances. Time lookups go through a
 * DateTime-to-index map built once from DateTimes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Services.GIS;
using LANNOLOR.Services.TimeSteps;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Retrieves res1d times series based on network elements and timesteps.
    /// </summary>
    public class Res1DNetElementTimeStepServer : BaseTimeStepServer<string, TimeStep<string, Dictionary<IQuantity, double>>>
    {
        private readonly string _filePath;
        private readonly string _fileExtension;

        private readonly HashSet<string> _supportedFileFormats = new HashSet<string>{".res11", ".res1d", ".prf", ".crf"};   
        private readonly Dictionary<string, ResultData> _resultDataCache;
        //cache with Res1DNetElementType and associated reaches/pipes
        private readonly Dictionary<Res1DNetElementType, List<IRes1DReach>> reachTypeMap = new Dictionary<Res1DNetElementType, List<IRes1DReach>>();
        
        /// <summary>
        /// These lookups are each filled on first use and then kept for the life of the instance.
        /// </summary>
        private Dictionary<DateTime, int> _dateTimesMap;
        private HashSet<string> _itemIds;
        private List<DateTime> _resultDateTimes;
        private IEnumerable<Item<string>> _items;
        private ResultDataSearch _resultDataSearch;
        private Res1DDerivedData _derivedResults;

        // ReSharper disable once UnusedMember.Global
        public Res1DNetElementTimeStepServer(string connectionString)
            : this(connectionString, null)
        {
        }

        public Res1DNetElementTimeStepServer(string connectionString, Dictionary<string, ResultData> externalCache)
        {
            var connection = new Res1DConnection(connectionString);
            _fileExtension = connection.FileExtension;
            _filePath = connection.Path;

            string fileExtension = _fileExtension.ToLower();
            // The connection must name a file rather than a folder, and that file must exist at
            // construction time.
            if (!connection.IsFile || !File.Exists(_filePath))
            {
                throw new ArgumentException(String.Format("File '{0}' does not exist.", _filePath));
            }

            // The extension is first matched as given, then lowercased, so '.RES1D' is accepted
            // and stored as '.res1d'; anything else throws.
            if (!_supportedFileFormats.Contains(_fileExtension))
            {
                if (_supportedFileFormats.Contains(fileExtension))
                {
                    _fileExtension = fileExtension;
                }
                else
                {
                    throw new NotSupportedException(String.Format("File format '{0}' is not supported.", _fileExtension));
                }
            }

            // Without an external cache each instance keeps its own dictionary, so the file is
            // loaded once per instance.
            _resultDataCache = externalCache ?? new Dictionary<string, ResultData>();

            // These are read only when _GetResultData loads the file from disk, not when it takes
            // the data from the cache.
            EnableDerivedData = connection.EnableDerivedData;
            DerivedQuantities = connection.DerivedQuantities;
        }

        /// <summary>
        /// enable derived data
        /// </summary>
        public bool EnableDerivedData { get; set; }

        /// <summary>
        /// list of derived quantities
        /// </summary>
        public List<IQuantity> DerivedQuantities { get; set; }

        public override IList<DateTime> DateTimes
        {
            get
            {
                // Read from the file once and copied to a list, which later calls and the time
                // index map reuse.
                if (_resultDateTimes == null)
                {
                    ResultData resultData = _GetResultData(_filePath);
                    _resultDateTimes = resultData.TimesList.ToList();
                }
                return _resultDateTimes;
            }
        }

        public override IEnumerable<string> ItemIds
        {
            get
            {
                // Loading the file first also fills reachTypeMap, which the reach loop below
                // depends on.
                if (_itemIds == null)
                {
                    ResultData resData = _GetResultData(_filePath);

                    // A set, so any key produced twice is kept only once.
                    _itemIds = new HashSet<string>();
                    foreach (IRes1DNode node in resData.Nodes)
                    {
                        var timeStepId = new Res1DNetElementTimeStepId(Res1DNetElementType.Node, node.Id);
                        _itemIds.Add(timeStepId.ToString());
                    }

                    // Reaches give one id per grid point: a reach 'P1' of type Link with grid
                    // points at chainage 0 and 50 yields 'Link;P1;0' and 'Link;P1;50'.
                    foreach (KeyValuePair<Res1DNetElementType, List<IRes1DReach>> type in reachTypeMap)
                    {
                        foreach (IRes1DReach reach in type.Value)
                        {
                            foreach (IRes1DGridPoint gp in reach.GridPoints)
                            {
                                var timeStepId = new Res1DNetElementTimeStepId(type.Key, reach.Id, gp.Chainage);
                                _itemIds.Add(timeStepId.ToString());
                            }
                        }
                    }

                    foreach (IRes1DCatchment catchment in resData.Catchments)
                    {
                        var timeStepId = new Res1DNetElementTimeStepId(Res1DNetElementType.Catchment, catchment.Id);
                        _itemIds.Add(timeStepId.ToString());
                    }
                }
                return _itemIds;
            }
        }

        public override IEnumerable<Item<string>> Items
        {
            // Each id serves as both Item constructor arguments; the list is built once from
            // ItemIds.
            get { return _items ?? (_items = ItemIds.Select(id => new Item<string>(id, id)).ToList()); }
        }

        public override bool ContainsDateTime(DateTime dateTime)
        {
            // Only an exact DateTime match in the file's time list counts; there is no rounding or
            // nearest-time search.
            return _GetTimeStepIndex(dateTime) != -1;
        }

        /// <summary>
        /// Gets the time step for specified id and DateTime.
        /// </summary>
        public override Maybe<TimeStep<string, Dictionary<IQuantity, double>>> Get(string id, DateTime dateTime)
        {
            Res1DNetElementTimeStepId timeStepId = Res1DNetElementTimeStepId.Parse(id);
            // The returned data is not used here; the call makes sure the file is loaded and that
            // _resultDataSearch and reachTypeMap exist before the lookups below.
            _GetResultData(_filePath);
            
            int timeStepIndex = _GetTimeStepIndex(dateTime);
            // A time not in the file gives an empty result rather than an error.
            if (timeStepIndex == -1)
            {
                return Maybe.Empty<TimeStep<string, Dictionary<IQuantity, double>>>();
            }

            bool any = false;
            var timeStepData = new TimeStep<string, Dictionary<IQuantity, double>>(id, dateTime, new Dictionary<IQuantity, double>());
            switch (timeStepId.Type)
            {
                case Res1DNetElementType.Node:
                {
                    IRes1DNode res1DNode = _resultDataSearch.FindNode(timeStepId.NetElemId);
                    if (res1DNode != null)
                    {
                        foreach (IDataItem dataItem in res1DNode.DataItems)
                        {
                            // Data items with fewer time steps than the index are skipped instead
                            // of being read out of range.
                            if (timeStepIndex < dataItem.NumberOfTimeSteps)
                            {
                                var value = dataItem.GetValue(timeStepIndex, 0);
                                timeStepData.Data.Add(dataItem.Quantity, value);
                                any = true;
                            }
                        }
                    }
                    // An unknown node, or one with no data item covering this time step, gives an
                    // empty result.
                    if (!any)
                    {
                        return Maybe.Empty<TimeStep<string, Dictionary<IQuantity, double>>>();
                    }
                    return Maybe.ToMaybe(timeStepData);
                }

                case Res1DNetElementType.Link:
                case Res1DNetElementType.Pump:
                case Res1DNetElementType.Weir:
                case Res1DNetElementType.Valve:
                case Res1DNetElementType.Orifice:
                {
                    IList<IRes1DReach> reaches = _resultDataSearch.FindReaches(timeStepId.NetElemId);
                    if (reaches != null && reaches.Count > 0)
                    {
                        // Only the first reach found for the id is read.
                        IRes1DReach reach = reaches.First();
                        var gridPointIndex = -1;
                        // A chainage is turned into a grid point index of that reach; without a
                        // chainage the index stays -1 and is not used.
                        if(timeStepId.Chainage != null)
                            gridPointIndex = reach.GridPointIndexForChainage(timeStepId.Chainage.Value);

                        foreach (IDataItem dataItem in reach.DataItems)
                        {
                            if (timeStepIndex < dataItem.NumberOfTimeSteps)
                            {
                                // Without a chainage the first element of each item is taken.
                                if (timeStepId.Chainage == null)
                                {
                                    float value = dataItem.GetValue(timeStepIndex, 0);
                                    timeStepData.Data.Add(dataItem.Quantity, value);
                                    any = true;
                                }
                                else
                                {
                                    // IndexList maps each element of the data item to a grid point
                                    // index of the reach, and the element whose entry matches is
                                    // read. With IndexList [1, 3, 5] and gridPointIndex 3, element
                                    // 1 is read. Items with no element at that grid point add
                                    // nothing.
                                    for (int gridIndex = 0; gridIndex < dataItem.NumberOfElements; gridIndex++)
                                    {
                                        if (dataItem.IndexList[gridIndex] == gridPointIndex)
                                        {
                                            float value = dataItem.GetValue(timeStepIndex, gridIndex);
                                            timeStepData.Data.Add(dataItem.Quantity, value);
                                            any = true;
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                    }
                    // Empty when no reach is found, when the chainage matches no element, or when
                    // no data item covers the time step.
                    if (!any)
                    {
                        return Maybe.Empty<TimeStep<string, Dictionary<IQuantity, double>>>();
                    }
                    return Maybe.ToMaybe(timeStepData);
                }

                case Res1DNetElementType.Catchment:
                {
                    IRes1DCatchment res1DCatchment = _resultDataSearch.FindCatchment(timeStepId.NetElemId);
                    if (res1DCatchment != null)
                    {
                        foreach (IDataItem dataItem in res1DCatchment.DataItems)
                        {
                            if (timeStepIndex < dataItem.NumberOfTimeSteps)
                            {
                                var value = dataItem.GetValue(timeStepIndex, 0);
                                timeStepData.Data.Add(dataItem.Quantity, value);
                                any = true;
                            }
                        }
                    }
                    if (!any)
                    {
                        return Maybe.Empty<TimeStep<string, Dictionary<IQuantity, double>>>();
                    }
                    return Maybe.ToMaybe(timeStepData);
                }
            }

            // Reached only for element types that have no case in the switch.
            throw new ArgumentException("Id: " + id + " is invalid.");
        }

        private int _GetTimeStepIndex(DateTime dateTime)
        {
            if (_dateTimesMap == null)
            {
                _dateTimesMap = new Dictionary<DateTime, int>();
                // Each time in the file maps to its position; two equal times would make Add
                // throw.
                for (var i = 0; i < DateTimes.Count; i++)
                {
                    _dateTimesMap.Add(DateTimes[i], i);
                }
            }
            return _dateTimesMap.ContainsKey(dateTime) ? _dateTimesMap[dateTime] : -1;
        }

        /// <summary>
        /// Gets an existing ResutData from the cache or loads a new ResultData from disk.
        /// </summary>
        /// <param name="filePath">Full path to the result file.</param>
        /// <returns>ResultData</returns>
        private ResultData _GetResultData(string filePath)
        {
            // Checked on every call, before the cache, so a file removed after loading makes this
            // throw even though its data is cached.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File not found.", filePath);
            }

            //get the result data from the cache
            ResultData resData;
            // The cache key is the path string exactly as given, so two spellings of one file are
            // loaded and cached separately.
            if (_resultDataCache.ContainsKey(filePath))
            {
                // Data taken from a shared cache still needs this instance's reachTypeMap and
                // search, which are filled here when missing.
                resData = _resultDataCache[filePath];
                //not likely to happen that a resData (to file) does not have Type Reaches
                if (reachTypeMap.Count == 0)
                    CacheReachTypes(resData);
                return resData;
            }

            //else load the result data an cache the reach types
            resData = new ResultData();
            resData.Connection.FilePath.Path = filePath;
            // The bridge name is the extension without its dot, e.g. 'res1d' for '.res1d'.
            resData.Connection.BridgeName = _fileExtension.Replace(".", "");
            resData.Load(new Diagnostics("TimeSeriesRepository"));

            //now load the derived data
            if (EnableDerivedData && _derivedResults == null)
            {
                // Derived quantities are computed only when this instance loads the file from
                // disk, and at most once per instance; data taken from the cache gets none here.
                _derivedResults = new Res1DDerivedData(resData);
                _derivedResults.EnableDerivedData(DerivedQuantities);
                _derivedResults.CalculateDerivedData();
            }

            CacheReachTypes(resData);
            _resultDataCache.Add(filePath, resData);
            return resData;
        }

        /// <summary>
        /// Rebuilds reachTypeMap from scratch, grouping each reach under the element type that
        /// Res1DGisRepository.GetNetElementType assigns from its grid points. The search object is
        /// created only on the first call and then kept.
        /// </summary>
        private void CacheReachTypes(ResultData resultData)
        {
            //clear cache from last file
            reachTypeMap.Clear();
            //save the types to the cache
            foreach (IRes1DReach reach in resultData.Reaches)
            {
                Res1DNetElementType type = Res1DGisRepository.GetNetElementType(reach.GridPoints);
                if (reachTypeMap.ContainsKey(type))
                {
                    reachTypeMap[type].Add(reach);
                }
                else
                {
                    reachTypeMap.Add(type, new List<IRes1DReach> { reach });
                }
            }

            //create search
            if (_resultDataSearch == null)
                _resultDataSearch = new ResultDataSearch(resultData);
        }
    }
}
