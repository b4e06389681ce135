/*
 * Exposes one 1D network result file (.res1d, .res11, .prf or .crf) as a repository of
 * double-valued time series, each addressed by an id string that Res1DTimeSeriesId builds and
 * parses. The file is read once into a ResultData object and kept in a cache keyed by path.
 * Per-path lookup dictionaries for nodes, catchments and reaches (reaches keyed by id plus element
 * type) are built lazily from that object, and a statistics dictionary is filled when it loads.
 * Reads (Get, GetValues, GetAll, GetIds, Contains) work on the cached object. Writes (Add, Update,
 * Remove, Truncate, AlterTimesteps) change that same object in memory and then call
 * _SaveAndClearCache, which empties every cache and writes the file, so the next access reloads
 * from disk. On a reach, one data item holds one column per listed grid point, and its IndexList
 * maps each column position to a grid point index.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Mike1D.ResultDataAccess.Spatial;
using LANNOLOR.Services.TimeSeries;
using Path = System.IO.Path;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// TimeSeriesRepository for MIKE .res1d, .res11 and .prf files.
    /// </summary>
    public class Res1DTimeSeriesRepository : BaseUpdatableTimeSeriesRepository<string, double>
    {
        /// <summary>
        /// Extensions the constructor accepts. HashSet lookups here are case-sensitive, so the
        /// constructor compares a lowercased extension against these lowercase entries.
        /// </summary>
        private readonly HashSet<string> _supportedFileFormats = new HashSet<string>
        {
            ".res11", ".res1d", ".prf", ".crf"
        };
        /// <summary>
        /// Lowercased extension of the connected file. _GetResultData strips its dot to choose the
        /// bridge that reads and writes the file; for example ".res1d" becomes the bridge name
        /// "res1d".
        /// </summary>
        private readonly string _fileExtension;
        /// <summary>
        /// The one path every method works on. All cache dictionaries below use it as their outer
        /// key.
        /// </summary>
        private readonly string _filePath;
        /// <summary>
        /// The filter lists are read from the connection and applied to each fresh load in
        /// CheckAndApplyFilters. An empty list adds no filter of that kind. CheckAndApplyFilters
        /// enumerates each list without a null check, so every list must be non-null.
        /// </summary>
        private readonly List<Period> _periodsFilter;
        private readonly List<Quantity> _quantitiesFilter;
        private readonly List<string> _nodeIdsFilter;
        private readonly List<string> _reachIdsFilter;
        private readonly List<string> _catchIdsFilter;
        /// <summary>
        /// Load step interval from the connection. Only values above zero are set on the filter;
        /// zero or a negative value leaves the load step unset.
        /// </summary>
        private readonly int _loadStepIntervalFilter;

        /// <summary>
        /// Dictionary of result data. 
        /// </summary>
        private readonly Dictionary<string, ResultData> _resultDataCache;

        /// <summary>
        /// Dictionary for faster searching of nodes. 
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, IRes1DCatchment>> _resultCatchmentDataSetCache;
        /// <summary>
        /// Per-path lookup of nodes by id. _GetRes1DNodeDataSet builds it on first use from every
        /// node of the loaded result data. Add also inserts newly created nodes into it, so later
        /// series in the same batch find them.
        /// </summary>
        private readonly Dictionary<string, Dictionary<string, IRes1DNode>> _resultNodeDataSetCache;

        /// <summary>
        /// Dictionary for faster searching of data in reaches. The string key is the reach id.
        /// </summary>
        private readonly Dictionary<string, Dictionary<TsDataSetKey, IRes1DReach>> _resultReachDataSetCache;

        /// <summary>
        /// Statistics per time series id string. _UpdateStatisticsTimeStep fills it on a fresh full
        /// load, or on a cache hit when it is empty. _SaveAndClearCache empties it.
        /// </summary>
        private readonly Dictionary<string, StatisticsInfo> _resultDataStatistics = new Dictionary<string, StatisticsInfo>();

        /// <summary>
        /// Derived-data calculator for the cached result data. Null means nothing has been
        /// calculated yet. _SaveAndClearCache resets it, so derived data is recalculated after each
        /// write.
        /// </summary>
        private Res1DDerivedData _derivedResults;

        /// <summary>
        /// Initializes a new instance of the <see cref="Res1DTimeSeriesRepository"/> class.
        /// The repository is usually used for a single time it is created. It is important to connect to the resultdata
        /// again for each time this method is called, since results could have changed in the meantime and old 
        /// results are cached between method calls.
        /// </summary>
        public Res1DTimeSeriesRepository(string connectionString) : this(connectionString, null)
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="Res1DTimeSeriesRepository"/> class.
        /// The repository is usually used for a single time it is created. It is important to connect to the resultfile
        /// again for each time this method is called, since results could have changed in the meantime and old 
        /// results are cached between method calls.
        /// </summary>
        public Res1DTimeSeriesRepository(string connectionString, Dictionary<string, ResultData> externalCache)
        {
            // The connection string is parsed once. Path, extension, filters and derived-data
            // settings are read from it into fields here and are not read from the connection
            // again.
            var connection = new Res1DConnection(connectionString);
            _fileExtension = connection.FileExtension.ToLower();
            _filePath = connection.Path;
            var fileExtToLower = _fileExtension.ToLower();
            _periodsFilter = connection.PeriodsFilter;
            _quantitiesFilter = connection.QuantitiesFilter;
            _loadStepIntervalFilter = connection.LoadStepInterval;
            _nodeIdsFilter = connection.NodeIdsFilter;
            _reachIdsFilter = connection.ReachIdsFilter;
            _catchIdsFilter = connection.CatchmentIdsFilter;
            // Existence is checked before format. A missing file therefore raises
            // ArgumentException even when its extension is also unsupported, and a connection that
            // does not describe a file fails here too.
            if (!connection.IsFile || !File.Exists(_filePath))
            {
                throw new ArgumentException(string.Format("File '{0}' does not exist.", _filePath));
            }

            // An extension outside the supported set, such as ".txt", ends in
            // NotSupportedException. A supported one passes through unchanged.
            if (!_supportedFileFormats.Contains(_fileExtension))
            {
                //Some file extensions are in upper case, but not all, so check this
                if (_supportedFileFormats.Contains(fileExtToLower))
                {
                    _fileExtension = fileExtToLower;
                }
                else
                {
                    throw new NotSupportedException(string.Format("File format '{0}' is not supported.", _fileExtension));
                }
            }

            // A dictionary passed in by the caller becomes this cache itself. Result data loaded
            // here then shows up in the caller's dictionary, and _SaveAndClearCache empties the
            // caller's dictionary as well. Without one, a private dictionary is used.
            _resultDataCache = externalCache ?? new Dictionary<string, ResultData>();
            _resultNodeDataSetCache = new Dictionary<string, Dictionary<string, IRes1DNode>>();
            _resultReachDataSetCache = new Dictionary<string, Dictionary<TsDataSetKey, IRes1DReach>>();
            _resultCatchmentDataSetCache = new Dictionary<string, Dictionary<string, IRes1DCatchment>>();

            // These settings have public setters, so they can be changed before the first load.
            // After a load they only take effect once _derivedResults is null again, which happens
            // after a save.
            EnableDerivedData = connection.EnableDerivedData;
            DerivedQuantities = connection.DerivedQuantities;
        }

        /// <summary>
        /// Gets or sets if derived data shall be calculated from time series dates.
        /// </summary>
        public bool EnableDerivedData { get; set; }

        /// <summary>
        /// Gets or sets the derived quantities to calculate from the time series data.
        /// </summary>
        public List<IQuantity> DerivedQuantities { get; set; }

        /// <summary>
        /// Gets the statistics for results data, calculated when timeseries data is loaded.
        /// </summary>
        public Dictionary<string, StatisticsInfo> ResultDataStatistics
        {
            // Reading the property loads the file or hits the cache. A cache hit with empty
            // statistics recomputes them, so the dictionary returned reflects the current file. It
            // is the same instance each time, and later writes clear it.
            get
            {
                // Ensure that statistics is loaded 
                _GetResultData(_filePath);
                return _resultDataStatistics;
            }
        }

        /// <summary>
        /// Adds the specified time series to the result data.
        /// </summary>
        /// <param name="timeSeriesList">The time series.</param>
        public override void Add(IEnumerable<TimeSeries<string, double>> timeSeriesList)
        {
            // The result data cache is used because if _GetResultData is called, the cached result data will be saved and cached back at the end of 
            // the method. Therefore for all time series in the list, we will get the same cached (open) resultData. 
            var resultData = _GetResultData(_filePath);
			
            // Every series modifies the same in-memory result data, and the file is written once
            // after the loop. If one series throws, the save is never reached, and the earlier
            // additions stay in the cached result data that later reads in this instance return.
            foreach (var timeSeries in timeSeriesList)
            {
                _AddToOpenFile(resultData, timeSeries);
            }
            _SaveAndClearCache(resultData);
        }

        /// <summary>
        /// Builds a data item from the series and attaches it to the global data, a node, a reach
        /// or a catchment according to the parsed id type; a missing node or catchment is created.
        /// Values are taken by position for each time step in the file, and the series dates are
        /// ignored, so the series must hold at least TimesList.Count values. A quantity that
        /// already exists throws, except on a reach, where the new chainage is merged into the
        /// existing item as an extra column.
        /// </summary>
        private void _AddToOpenFile(ResultData resultData, TimeSeries<string, double> timeSeries)
        {
            var timeSeriesId = Res1DTimeSeriesId.Parse(timeSeries.Id);
            var dataItem = new DataItem(false)
                {
                    Quantity = timeSeriesId.Quantity,
                    NumberWithinGroup = 0
                };
            // Values are narrowed to float. With 3 time steps in the file and 5 values in the
            // series, only the first 3 values are stored.
            var timeData = new TimeDataValue(resultData.TimesList.Count);
            for (var i = 0; i < resultData.TimesList.Count; i++)
            {
                timeData.Add((float)timeSeries.Data.Values[i]);
            }
            dataItem.TimeData = timeData;

            // The quantity is registered before the type switch, so it stays registered in the
            // cached data even when a branch below throws on a duplicate.
            if (!resultData.Quantities.Contains(dataItem.Quantity))
            {
                resultData.Quantities.Add(dataItem.Quantity);
            }

            switch (timeSeriesId.Type)
            {
                // Global items are matched by quantity alone. At most one global item per quantity
                // is allowed, and a second throws.
                case Res1DNetElementType.Global:
                    dataItem.ItemTypeGroup = ItemTypeGroup.Global;
                    foreach (var itemItem in resultData.GlobalData.DataItems)
                    {
                        if (itemItem.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            throw new Exception(string.Format("Global data {0} already exists", timeSeriesId.Quantity));
                        }
                    }
                    resultData.GlobalData.DataItems.Add(dataItem);
                    break;

                case Res1DNetElementType.Node:
                    dataItem.ItemTypeGroup = ItemTypeGroup.Node;
                    // This lookup builds the per-path node dictionary when it is absent. The
                    // new-node branch below relies on that, because it indexes the dictionary by
                    // path without checking.
                    var resultNodeDataSet = _GetRes1DNodeDataSet(_filePath, timeSeriesId.ObjId);
                    if (resultNodeDataSet != null)
                    {
                        foreach (var item in resultNodeDataSet.DataItems)
                        {
                            if (item.Quantity.Equals(timeSeriesId.Quantity))
                            {
                                throw new Exception(string.Format("Node {0} already exists", timeSeriesId.Quantity));
                            }
                        }
                        // NumberWithinGroup is the node's position in the result data's node list,
                        // so it must be set before another node is inserted.
                        dataItem.NumberWithinGroup = resultData.Nodes.IndexOf(resultNodeDataSet);
                        resultNodeDataSet.DataItems.Add(dataItem);
                    }
                    else
                    {
                        var newNode = new Res1DNode {Id = timeSeriesId.ObjId};
                        newNode.DataItems.Add(dataItem);
                        // The new node is appended at the end, so its index equals the current
                        // count: with 12 nodes, the new node is number 12.
                        dataItem.NumberWithinGroup = resultData.Nodes.Count;
                        resultData.Nodes.Add(newNode);
                        _resultNodeDataSetCache[_filePath][timeSeriesId.ObjId] = newNode;
                    }
                    break;

                case Res1DNetElementType.Link:
                case Res1DNetElementType.Pump:
                case Res1DNetElementType.Weir:
                case Res1DNetElementType.Valve:
                case Res1DNetElementType.Orifice:
                    dataItem.ItemTypeGroup = ItemTypeGroup.Reach;
                    // The lookup key includes the element type, and it must equal the type derived
                    // from the reach's grid points. A type mismatch returns null, which ends in
                    // the NotImplementedException below.
                    var resultReachDataSet = _GetRes1DReachDataSet(_filePath, timeSeriesId.Type, timeSeriesId.ObjId);
                    IDataItem existingItem = null;
                    if (resultReachDataSet != null)
                    {
                        foreach (var item in resultReachDataSet.DataItems)
                        {
                            if (item.Quantity.Equals(timeSeriesId.Quantity))
                            {
                                existingItem = item;
                                break;
                            }
                        }

                        // A quantity not yet on the reach gets a single-column item. A chainage
                        // that no grid point matches exactly is rejected.
                        if (existingItem == null) // New data item
                        {
                            // Grid points are scanned in order with exact double equality. The
                            // first match becomes the item's single column and sets its position
                            // in the reach list.
                            for (int i = 0; i < resultReachDataSet.GridPoints.Count; i++)
                            {
                                var gridpoint = resultReachDataSet.GridPoints[i];
                                if (timeSeriesId.Chainage == gridpoint.Chainage)
                                {
                                    dataItem.IndexList = new int[1];
                                    dataItem.IndexList[0] = i;
                                    dataItem.NumberWithinGroup = resultData.Reaches.IndexOf(resultReachDataSet);
                                    break;
                                }
                            }
                            if (dataItem.IndexList == null)
                                throw new Exception(string.Format(
                                    "Gridpoint with chainage {0} not found in reach {1} when adding dataitem {2}",
                                    timeSeriesId.Chainage, timeSeriesId.ObjId, timeSeriesId.Quantity));
                            resultReachDataSet.DataItems.Add(dataItem);
                        }
                        else
                        {
                            // An item for this quantity already exists, so a replacement item is
                            // built with one more column. The replacement keeps the existing
                            // item's group number.
                            dataItem.NumberWithinGroup = existingItem.NumberWithinGroup;
                            var gridpointIndex = -1;
                            for (int i = 0; i < existingItem.IndexList.Length; i++)
                            {
                                var indexOfGridpoint = existingItem.IndexList[i];
                                var currentGridpoint = resultReachDataSet.GridPoints[indexOfGridpoint];
                                // The scan over existing columns and the fallback after it both
                                // resolve the chainage to the first grid point within 0.01 of it.
                                // For example, 125.004 finds a grid point at 125.0. If none
                                // matches, the method throws.
                                if (gridpointIndex == -1 && timeSeriesId.Chainage < currentGridpoint.Chainage)
                                {
                                    var gridpoint = resultReachDataSet.GridPoints.Find(gp =>
                                        Math.Abs(gp.Chainage - timeSeriesId.Chainage.Value) < 0.01);
                                    if (gridpoint == null)
                                        throw new Exception(string.Format(
                                            "Gridpoint with chainage {0} not found in reach {1} when adding dataitem {2}",
                                            timeSeriesId.Chainage, timeSeriesId.ObjId, timeSeriesId.Quantity));
                                    gridpointIndex = resultReachDataSet.GridPoints.IndexOf(gridpoint);
                                }
                            }
                            if (gridpointIndex == -1)
                            {
                                var gridpoint =
                                    resultReachDataSet.GridPoints.Find(gp =>
                                        Math.Abs(gp.Chainage - timeSeriesId.Chainage.Value) < 0.01);
                                if (gridpoint == null)
                                    throw new Exception(string.Format(
                                        "Gridpoint with chainage {0} not found in reach {1} when adding dataitem {2}",
                                        timeSeriesId.Chainage, timeSeriesId.ObjId, timeSeriesId.Quantity));
                                gridpointIndex = resultReachDataSet.GridPoints.IndexOf(gridpoint);
                            }

                            // The new time data has one more element than the existing item.
                            // Existing columns are copied by position, and rows are added as
                            // needed up to TimesList.Count. If the existing item has fewer time
                            // steps, the later rows of its columns are left unset.
                            var newTimeData = new TimeDataVectorTS(existingItem.NumberOfElements + 1,
                                resultData.TimesList.Count);
                            for (int h = 0; h < existingItem.NumberOfElements; h++)
                            {
                                for (int i = 0; i < resultData.TimesList.Count; i++)
                                {
                                    if (newTimeData.NumberOfTimeSteps <= i)
                                        newTimeData.Add();
                                    if (i < existingItem.NumberOfTimeSteps)
                                        newTimeData.SetValue(i, h, existingItem.TimeData.GetValue(i, h));
                                }
                            }

                            // The added chainage always becomes the last column. For example, an
                            // item with IndexList {0,4} that gains grid point 2 gets its values in
                            // column 2, and its IndexList becomes {0,4,2}.
                            var hIndex = newTimeData.NumberOfElements - 1;
                            for (int i = 0; i < resultData.TimesList.Count; i++)
                            {
                                newTimeData.SetValue(i, hIndex, (float) timeSeries.Data.Values[i]);
                            }
                            dataItem = new DataItem(true)
                            {
                                Quantity = timeSeriesId.Quantity,
                                NumberWithinGroup = existingItem.NumberWithinGroup,
                                ItemTypeGroup = ItemTypeGroup.Reach,
                                TimeData = newTimeData,
                                IndexList = new int[existingItem.IndexList.Length + 1]
                            };
                            // Every branch stores the existing index unchanged, and the final slot
                            // receives the new grid point index. This keeps position k of
                            // IndexList aligned with column k of the time data.
                            for (int i = 0; i < dataItem.IndexList.Length; i++)
                            {
                                if (i > existingItem.IndexList.Length - 1)
                                {
                                    dataItem.IndexList[i] = gridpointIndex;
                                    break;
                                }

                                if (existingItem.IndexList[i] < gridpointIndex)
                                    dataItem.IndexList[i] = existingItem.IndexList[i];
                                else if (existingItem.IndexList[i] > gridpointIndex)
                                    dataItem.IndexList[i] = existingItem.IndexList[i];
                                else
                                    dataItem.IndexList[i] = gridpointIndex;

                            }
                            // Removal followed by Add moves the merged item to the end of the
                            // reach's DataItems list, rather than keeping the old item's position.
                            resultReachDataSet.DataItems.Remove(existingItem);
                            resultReachDataSet.DataItems.Add(dataItem);
                        }
                    }
                    else
                    {
                        // Unlike nodes and catchments, reaches are never created here, because a
                        // new item needs the reach's existing grid points to resolve the chainage.
                        throw new NotImplementedException("Time series data cannot be added to a non-existing reach");
                    }
                    break;

                case Res1DNetElementType.Catchment:
                    dataItem.ItemTypeGroup = ItemTypeGroup.Catchment;
                    var catchmentDataSet = _GetRes1DCatchmentDataSet(_filePath, timeSeriesId.ObjId);
                    if (catchmentDataSet != null)
                    {
                        foreach (var item in catchmentDataSet.DataItems)
                        {
                            if (item.Quantity.Equals(timeSeriesId.Quantity))
                            {
                                throw new Exception(string.Format("Catchment {0}, quantity {1} already exists", timeSeriesId.ObjId,
                                    timeSeriesId.Quantity));
                            }
                        }
                        dataItem.NumberWithinGroup = resultData.Catchments.IndexOf(catchmentDataSet);
                        catchmentDataSet.DataItems.Add(dataItem);
                    }
                    else
                    {
                        // The new catchment is appended, so its group number is the previous
                        // catchment count. It is also put in the per-path catchment dictionary,
                        // which the lookup just above has built.
                        var newCatchment = new Res1DCatchment{Id = timeSeriesId.ObjId};
                        newCatchment.DataItems.Add(dataItem);
                        dataItem.NumberWithinGroup = resultData.Catchments.Count;
                        resultData.Catchments.Add(newCatchment);
                        _resultCatchmentDataSetCache[_filePath][timeSeriesId.ObjId] = newCatchment;
                    }
                    break;
            }
        }

        /// <summary>
        /// A single series follows the same load, modify and save sequence as the batch overload,
        /// writing the file once.
        /// </summary>
        public override void Add(TimeSeries<string, double> timeSeries)
        {
            var resultData = _GetResultData(_filePath);
            _AddToOpenFile(resultData, timeSeries);
            _SaveAndClearCache(resultData);
        }

        /// <summary>
        /// Determines if a time series exists in this repository.
        /// </summary>
        /// <param name="id">The ID of the time series to check for.</param>
        /// <returns>True if a time series with specified id exists, otherwise false.</returns>
        /// <exception cref="NotImplementedException">If the element type is not supported.</exception>
        public override bool Contains(string id)
        {
            // The id is parsed before the file check, so a malformed id throws even when the file
            // is missing.
            var timeSeriesId = Res1DTimeSeriesId.Parse(id);
            var filePath = _filePath;
            // A missing file yields false instead of the FileNotFoundException that _GetResultData
            // would raise.
            if (!File.Exists(filePath))
            {
                return false;
            }
            switch (timeSeriesId.Type)
            {
                case Res1DNetElementType.Global:
                    // The global case scans the DataItems of the result data object for the first
                    // item whose quantity equals the parsed quantity.
                    foreach (var item in _GetResultData(filePath).DataItems)
                    {
                        if (item.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            return true;
                        }
                    }
                    break;

                case Res1DNetElementType.Node:
                    {
                        var resultDataSet = _GetRes1DNodeDataSet(filePath, timeSeriesId.ObjId);
                        if (resultDataSet != null)
                        {
                            foreach (var item in resultDataSet.DataItems)
                            {
                                if (item.Quantity.Equals(timeSeriesId.Quantity))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    break;

                case Res1DNetElementType.Link:
                case Res1DNetElementType.Pump:
                case Res1DNetElementType.Weir:
                case Res1DNetElementType.Valve:
                case Res1DNetElementType.Orifice:
                    {
                        var resultDataSet = _GetRes1DReachDataSet(filePath, timeSeriesId.Type, timeSeriesId.ObjId);
                        if (resultDataSet != null)
                        {
                            var reach = (IRes1DReach) resultDataSet;
                            // An id without a chainage is treated as chainage 0 by
                            // GetValueOrDefault. The grid point index the reach gives for the
                            // chainage must appear in an item's IndexList. For example, index 3 in
                            // IndexList {0,3,5} sits at position 1, so the series exists.
                            var gridpointvalueforchainage = reach.GridPointIndexForChainage(timeSeriesId.Chainage.GetValueOrDefault());
                            foreach (var item in resultDataSet.DataItems)
                            {
                                if (item.Quantity.Equals(timeSeriesId.Quantity))
                                {
                                    var index = Array.IndexOf(item.IndexList, gridpointvalueforchainage);
                                    if (index >= 0)
                                    {
                                        return true;
                                    }
                                }
                            }
                        }
                    }
                    break;

                case Res1DNetElementType.Catchment:
                    {
                        var resultDataSet = _GetRes1DCatchmentDataSet(filePath, timeSeriesId.ObjId);
                        if (resultDataSet != null)
                        {
                            foreach (var item in resultDataSet.DataItems)
                            {
                                if (item.Quantity.Equals(timeSeriesId.Quantity))
                                {
                                    return true;
                                }
                            }
                        }
                    }
                    break;
                // Any other element type throws instead of returning false.
                default:
                    throw new NotImplementedException(string.Format("Type '{0}' is not implemented.", timeSeriesId.Type));
            }
            return false;
        }

        /// <summary>
        /// Gets the specified time series based on its ID.
        /// </summary>
        /// <param name="id">The ID of the time series to get.</param>
        /// <returns>The time series including its values, if data exists.</returns>
        public override Maybe<TimeSeries<string, double>> Get(string id)
        {
            var timeSeriesId = Res1DTimeSeriesId.Parse(id);
            // The series object is created up front with the caller's id and the parsed name. Its
            // ItemType metadata comes from the parsed id's quantity, not from the file.
            var timeSeries = new TimeSeries<string, double>(id, timeSeriesId.Name);
            timeSeries.Metadata.Add("ItemType", timeSeriesId.Quantity.EumQuantity.Item.ToString());

            IDataItem dataItem;
            string elemName;
            // Values are written straight into timeSeries.Data. No matching item, or an item with
            // zero time steps, returns an empty Maybe, although the discarded object is still
            // given metadata below.
            var result = _GetValues(timeSeriesId, timeSeries.Data, out dataItem, out elemName) ? timeSeries.ToMaybe() : Maybe.Empty<TimeSeries<string, double>>();
            // ElementName is added even when it is null, which is the case for global series and
            // for elements that were not found.
            timeSeries.Metadata.Add("ElementName", elemName);
            if (dataItem != null)
            {
                // Quantity and unit are stored as invariant-culture strings of the integer item
                // and unit codes. They are set only when a data item was found, even if it had no
                // time steps.
                timeSeries.Quantity = dataItem.Quantity.EumQuantity.ItemInt.ToString(CultureInfo.InvariantCulture);
                timeSeries.Unit = dataItem.Quantity.EumQuantity.UnitInt.ToString(CultureInfo.InvariantCulture);
                timeSeries.DataType = dataItem.Quantity.TimeValueType.AsTimeSeriesDataType();
            }
            return result;
        }

        /// <summary>
        /// Gets all the time series in this repository.
        /// </summary>
        /// <returns>All the time series in this repository.</returns>
        public override IEnumerable<TimeSeries<string, double>> GetAll()
        {
            // Performs a full load and copies every value. GetIds instead uses a header-only load.
            return _GetTimeSeries();
        }
        /// <summary>
        /// Gets the IDs of all the time series in this repository.
        /// </summary>
        /// <returns>All the time series IDs in this repository.</returns>
        public override IEnumerable<string> GetIds()
        {
            // Ids come from a header-only read. If the file is already cached, the fully loaded
            // cached data is used instead.
            return _GetTimeSeriesIds();
        }

        /// <summary>
        /// Gets the timeseries data of the specified time series.
        /// </summary>
        /// <param name="id">The Id of the time series.</param>
        /// <returns>The timeseries data of the specified time series.</returns>
        public override Maybe<ITimeSeriesData<double>> GetValues(string id)
        {
            // Same lookup as Get, but without metadata: the caller gets fully filled data or an
            // empty Maybe.
            var data = new TimeSeriesData<double>();
            var timeSeriesId = Res1DTimeSeriesId.Parse(id);
            IDataItem dataItem;
            string elemName;
            if (!_GetValues(timeSeriesId, data, out dataItem, out elemName))
            {
                return Maybe.Empty<ITimeSeriesData<double>>();
            }
            return ((ITimeSeriesData<double>)data).ToMaybe();
        }

        public override void Remove(string id)
        {
            // The data is loaded first, so every lookup below uses the cached instance. Branches
            // that end in break are saved; branches that return skip saving and leave the file and
            // caches unchanged.
            var resultData = _GetResultData(_filePath);
            var timeSeriesId = Res1DTimeSeriesId.Parse(id);
            IDataItem dataItem = null;
            switch (timeSeriesId.Type)
            {
                case Res1DNetElementType.Global:
                    foreach (var item in resultData.GlobalData.DataItems)
                    {
                        if (item.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            dataItem = item;
                            break;
                        }
                    }
                    // A missing global quantity removes nothing, but the file is still saved
                    // afterwards.
                    if (dataItem != null)
                    {
                        resultData.GlobalData.DataItems.Remove(dataItem);
                    }
                    break;

                case Res1DNetElementType.Node:
                    var resultNodeDataSet = _GetRes1DNodeDataSet(_filePath, timeSeriesId.ObjId);
                    // A missing node, reach or catchment removes nothing.
                    if (resultNodeDataSet == null) break;
                    foreach (var item in resultNodeDataSet.DataItems)
                    {
                        if (item.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            dataItem = item;
                            break;
                        }
                    }
                    if (dataItem != null)
                    {
                        resultNodeDataSet.DataItems.Remove(dataItem);
                    }
                    break;

                case Res1DNetElementType.Link:
                case Res1DNetElementType.Pump:
                case Res1DNetElementType.Weir:
                case Res1DNetElementType.Valve:
                case Res1DNetElementType.Orifice:
                    var resultReachDataSet = _GetRes1DReachDataSet(_filePath, timeSeriesId.Type, timeSeriesId.ObjId);
                    // A missing reach returns early and, unlike the node and catchment branches,
                    // skips the save.
                    if (resultReachDataSet == null) return;
                    int dataItemIndex = -1;
                    for (int i=0; i < resultReachDataSet.DataItems.Count; i++)
                    {
                        var tempitem = resultReachDataSet.DataItems[i];
                        if (tempitem.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            dataItem = tempitem;
                            dataItemIndex = i;
                            break;
                        }
                    }
                    if (dataItem == null)
                    {
                        return;
                    }
                    
                    // Create the new dataitem
                    DataItem newDataItem = new DataItem(true)
                    {
                        Quantity = dataItem.Quantity,
                        ItemTypeGroup = dataItem.ItemTypeGroup,
                        NumberWithinGroup = dataItem.NumberWithinGroup
                    };

                    // Load new gridpoints
                    var newGridPoints = new List<LANNOLOR.Mike1D.Generic.Spatial.Geometry.ICoordinate>(dataItem.IndexList.Length - 1);
                    // Records the IndexList position of the removed chainage. If no grid point
                    // matches within 0.01 this stays -1, and nothing is removed.
                    var gridpointindexShift = -1;
                    // Each column's grid point is compared with the chainage to within 0.01, and
                    // the last matching column is recorded. For example, with IndexList {0,3,5}
                    // and the chainage at grid point 3, the recorded position is 1. Coordinates of
                    // all other columns are collected, and only their count is used afterwards.
                    for (int i = 0; i < dataItem.IndexList.Length; i++)
                    {
                        var gridpointIndex = dataItem.IndexList[i];
                        var gp = resultReachDataSet.GridPoints[gridpointIndex];
                        if (Math.Abs(timeSeriesId.Chainage.Value - gp.Chainage) < 0.01)
                            gridpointindexShift = i;
                        else
                            newGridPoints.Add(gp.Coordinate());
                    }
                    if (gridpointindexShift == -1)
                    {
                        return;
                    }

                    // When the removed chainage was the item's only column, the whole item is
                    // dropped instead of being rebuilt with no columns.
                    if (newGridPoints.Count == 0)
                    {
                        resultReachDataSet.DataItems.Remove(dataItem);
                        break;
                    }

                    // Load new indexlist
                    newDataItem.IndexList = new int[dataItem.IndexList.Length - 1];
                    // Positions before the removed one are copied in place, and later positions
                    // shift down by one: {0,3,5} with position 1 removed becomes {0,5}.
                    for (int i = 0; i < dataItem.IndexList.Length; i++)
                    {
                        if (i < gridpointindexShift)
                            newDataItem.IndexList[i] = dataItem.IndexList[i];
                        else if (i > gridpointindexShift)
                            newDataItem.IndexList[i - 1] = dataItem.IndexList[i];
                    }

                    // Load new data for each timestep
                    for (int j = 0; j < dataItem.TimeData.NumberOfTimeSteps; j++)
                    {
                        // Each time step gets a row one element shorter that skips the removed
                        // column, so the row count is kept. The rebuilt item then replaces the old
                        // one at the same index in DataItems.
                        var newdata = new float[dataItem.TimeData.NumberOfElements - 1];
                        for (int i = 0; i < dataItem.TimeData.NumberOfElements; i++)
                        {
                            if (i < gridpointindexShift)
                                newdata[i] = dataItem.TimeData.GetValue(j, i);
                            else if (i > gridpointindexShift)
                                newdata[i - 1] = dataItem.TimeData.GetValue(j, i);
                        }
                        newDataItem.TimeData.Add(newdata);
                    }

                    //Remove the old item and set the new
                    resultReachDataSet.DataItems[dataItemIndex] = newDataItem;
                    break;

                case Res1DNetElementType.Catchment:
                    var resultCatchmentDataSet = _GetRes1DCatchmentDataSet(_filePath, timeSeriesId.ObjId);
                    if (resultCatchmentDataSet == null) break;
                    foreach (var item in resultCatchmentDataSet.DataItems)
                    {
                        if (item.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            dataItem = item;
                            break;
                        }
                    }
                    if (dataItem != null)
                    {
                        resultCatchmentDataSet.DataItems.Remove(dataItem);
                    }
                    break;

                default:
                    // Unsupported element types throw before anything is saved.
                    throw new NotImplementedException();
            }
            // Reached by every branch that ends in break. It writes the whole file and empties all
            // caches, so the next call reloads.
            _SaveAndClearCache(resultData);
        }

        /// <summary>
        /// Updates the specified time series in the result data.
        /// </summary>
        /// <param name="timeSeriesList">The time series.</param>
        public override void Update(IEnumerable<TimeSeries<string, double>> timeSeriesList)
        {
            // The result data cache is used because if _GetResultData is called, the cached result data will be saved and cached back at the end of 
            // the method. Therefore for all time series in the list, we will get the same cached (open) resultData. 
            var resultData = _GetResultData(_filePath);
            // Every series overwrites values in the same cached result data, and the file is
            // written once. An exception stops the loop before the save, and the earlier updates
            // stay in the cached data.
            foreach (var timeSeries in timeSeriesList)
            {
                _UpdateOpenFile(resultData, timeSeries);
            }
            _SaveAndClearCache(resultData);
        }

        /// <summary>
        /// Overwrites the values of an existing data item in place. It never creates items: a
        /// missing element or quantity throws NotImplementedException. Values are read by position
        /// for each time step in the file and narrowed to float, so the series must hold at least
        /// TimesList.Count values.
        /// </summary>
        private void _UpdateOpenFile(ResultData resultData, TimeSeries<string, double> timeSeries)
        {
            var timeSeriesId = Res1DTimeSeriesId.Parse(timeSeries.Id);
            switch (timeSeriesId.Type)
            {
                case Res1DNetElementType.Global:
                    // load results again in case the filter have been applied afterwards
                    var results = _GetResultData(_filePath);
                    // The caller has already loaded and cached the file, so this returns the same
                    // instance as resultData.
                    foreach (var item in results.GlobalData.DataItems)
                    {
                        if (item.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            // Update the time data in the dataitem.
                            for (int i = 0; i < resultData.TimesList.Count; i++)
                            {
                                // Global, node and catchment items are written to column 0 only.
                                item.TimeData.SetValue(i, 0, (float) timeSeries.Data.Values[i]);
                            }
                            return;
                        }
                    }
                    throw new NotImplementedException(string.Format("Update time series: Quantity {0} not found on global data", timeSeriesId.Quantity));

                case Res1DNetElementType.Node:
                    {
                        // load results again in case the filter have been applied afterwards
                        var resultDataSet = _GetRes1DNodeDataSet(_filePath, timeSeriesId.ObjId);
                        if (resultDataSet != null)
                        {
                            foreach (var item in resultDataSet.DataItems)
                            {
                                if (item.Quantity.Equals(timeSeriesId.Quantity))
                                {
                                    // Update the time data in the dataitem.
                                    for (int i = 0; i < resultData.TimesList.Count; i++)
                                    {
                                        item.TimeData.SetValue(i, 0, (float) timeSeries.Data.Values[i]);
                                    }
                                    return;
                                }
                            }
                            throw new NotImplementedException(string.Format("Update time series: Quantity {0} not found on node {1}", timeSeriesId.Quantity, timeSeriesId.ObjId));
                        }
                        throw new NotImplementedException(string.Format("Update time series: Node {0} not found", timeSeriesId.ObjId));
                    }

                case Res1DNetElementType.Link:
                case Res1DNetElementType.Pump:
                case Res1DNetElementType.Weir:
                case Res1DNetElementType.Valve:
                case Res1DNetElementType.Orifice:
                    {
                        // load results again in case the filter have been applied afterwards
                        var resultDataSet = _GetRes1DReachDataSet(_filePath, timeSeriesId.Type, timeSeriesId.ObjId);
                        if (resultDataSet != null)
                        {
                            foreach (var item in resultDataSet.DataItems)
                            {
                                if (item.Quantity.Equals(timeSeriesId.Quantity))
                                {
                                    // Find the right nested dataitem
                                    for (int i = 0; i < resultDataSet.GridPoints.Count; i++)
                                    {
                                        var gridpoint = resultDataSet.GridPoints[i];
                                        // The tolerance here is 0.1, wider than the 0.01 used by
                                        // Add and Remove, and the grid point must also be one of
                                        // the item's columns. A chainage of 250 matches a grid
                                        // point at 250.08. An id without a chainage compares false
                                        // against every grid point and ends in the not-found
                                        // exception.
                                        if ((gridpoint.Chainage < (timeSeriesId.Chainage + 0.1)) &&
                                            (gridpoint.Chainage > (timeSeriesId.Chainage - 0.1)) && Array.IndexOf(item.IndexList, i) >= 0)
                                        {
                                            // Update the time data in the dataitem.
                                            for (int h = 0; h < resultData.TimesList.Count; h++)
                                            {
                                                // The column of grid point i is its position in the item's IndexList.
                                                item.TimeData.SetValue(h, Array.IndexOf(item.IndexList, i), (float) timeSeries.Data.Values[h]);
                                            }
                                            return;
                                        }
                                    }
                                }
                            }
                            // Thrown both when no item has the quantity and when no column lies at
                            // the chainage.
                            throw new NotImplementedException(string.Format("Update time series: Quantity {0} not found on link {1}", timeSeriesId.Quantity, timeSeriesId.ObjId));
                        }
                        throw new NotImplementedException(string.Format("Update time series: Link {0} not found", timeSeriesId.ObjId));
                    }

                case Res1DNetElementType.Catchment:
                    {
                        // load results again in case the filter have been applied afterwards
                        var resultDataSet = _GetRes1DCatchmentDataSet(_filePath, timeSeriesId.ObjId);
                        if (resultDataSet != null)
                        {
                            foreach (var item in resultDataSet.DataItems)
                            {
                                if (item.Quantity.Equals(timeSeriesId.Quantity))
                                {
                                    // Update the time data in the dataitem.
                                    for (int i = 0; i < resultData.TimesList.Count; i++)
                                    {
                                        item.TimeData.SetValue(i, 0, (float) timeSeries.Data.Values[i]);
                                    }
                                    return;
                                }
                            }
                            throw new NotImplementedException(string.Format("Update time series: Quantity {0} not found on catchment {1}", timeSeriesId.Quantity, timeSeriesId.ObjId));
                        }
                        throw new NotImplementedException(string.Format("Update time series: Catchment {0} not found", timeSeriesId.ObjId));
                    }
            }
        }

        public override void Update(TimeSeries<string, double> timeSeries)
        {
            // A single series follows the same load, overwrite and save sequence as the batch
            // overload.
            var resultData = _GetResultData(_filePath);
            _UpdateOpenFile(resultData, timeSeries);
            _SaveAndClearCache(resultData);
        }

        #region Helper methods
        /// <summary>
        /// Creates an empty series with the id string and name, and appends it to the list. The
        /// caller then fills in metadata and values.
        /// </summary>
        private TimeSeries<string, double> _AddTS(Res1DTimeSeriesId timeSeriesId, List<TimeSeries<string, double>> timeSeriesList)
        {
            var result = new TimeSeries<string, double>(timeSeriesId.ToString(), timeSeriesId.Name);
            timeSeriesList.Add(result);
            return result;
        }

        /// <summary>
        /// The first call for a path builds a dictionary of every catchment by id; later calls only
        /// look ids up. Duplicate catchment ids make Dictionary.Add throw ArgumentException, and an
        /// unknown id returns null.
        /// </summary>
        private IRes1DCatchment _GetRes1DCatchmentDataSet(string filePath, string objId)
        {
            if (_resultCatchmentDataSetCache.ContainsKey(filePath))
            {
                if (!_resultCatchmentDataSetCache[filePath].ContainsKey(objId))
                {
                    return null;
                }
                return _resultCatchmentDataSetCache[filePath][objId];
            }

            var resultData = _GetResultData(filePath);
            var newCatchmentDict = new Dictionary<string, IRes1DCatchment>();
            _resultCatchmentDataSetCache.Add(filePath, newCatchmentDict);

            foreach (var item in resultData.Catchments)
            {
                newCatchmentDict.Add(item.Id, item);
            }

            if (!newCatchmentDict.ContainsKey(objId))
            {
                return null;
            }

            return newCatchmentDict[objId];
        }

        /// <summary>
        /// Same lazy per-path build as for catchments, here over nodes. Add also writes new nodes
        /// into the dictionary, so a later lookup in the same batch finds them.
        /// </summary>
        private IRes1DNode _GetRes1DNodeDataSet(string filePath, string objId)
        {
            if (_resultNodeDataSetCache.ContainsKey(filePath))
            {
                if (!_resultNodeDataSetCache[filePath].ContainsKey(objId))
                {
                    return null;
                }
                return _resultNodeDataSetCache[filePath][objId];
            }

            var resultData = _GetResultData(filePath);
            var newNodeDict = new Dictionary<string, IRes1DNode>();
            _resultNodeDataSetCache.Add(filePath, newNodeDict);
            foreach (var item in resultData.Nodes)
            {
                newNodeDict.Add(item.Id, item);   
            }

            if (!newNodeDict.ContainsKey(objId))
            {
                return null;
            }

            return newNodeDict[objId];
        }

        private IRes1DReach _GetRes1DReachDataSet(string filePath, Res1DNetElementType type, string objId)
        {
            // Reaches are keyed by id and element type together, so the same id can appear under
            // different types.
            var tsNodeKey = new TsDataSetKey(objId, type);
            if (_resultReachDataSetCache.ContainsKey(filePath))
            {
                if (!_resultReachDataSetCache[filePath].ContainsKey(tsNodeKey))
                {
                    return null;
                }
                return _resultReachDataSetCache[filePath][tsNodeKey];
            }

            var resultData = _GetResultData(filePath);
            var newReachDict = new Dictionary<TsDataSetKey, IRes1DReach>();
            _resultReachDataSetCache.Add(filePath, newReachDict);
            foreach (var item in resultData.Reaches)
            {
                // Each reach's type is derived from its grid points, the same way ids and
                // statistics derive it. Two reaches with the same id and the same derived type
                // make Dictionary.Add throw.
                var initTsNodeKey = new TsDataSetKey(item.Id, Res1DGisRepository.GetNetElementType(item.GridPoints));
                newReachDict.Add(initTsNodeKey, item); 
            }

            if (!newReachDict.ContainsKey(tsNodeKey))
            {
                return null;
            }

            return newReachDict[tsNodeKey];
        }

        /// <summary>
        /// Gets the result data.
        /// The result data is only open for reading when GetResultData is called, but kept in memory after that. 
        /// This saves time the next time the data is needed. When the cache is cleared, the results are written to file, and the file is closed again. 
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <returns>ResultData object</returns>
        /// <exception cref="System.IO.FileNotFoundException">If file not found.</exception>
        private ResultData _GetResultData(string filePath, bool nameOnly = false)
        {
            // Existence is checked even on a cache hit, so deleting the file after it was loaded
            // makes later reads throw.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File not found.", filePath);
            }
            ResultData resultData;
            if (_resultDataCache.ContainsKey(filePath))
            {
                resultData = _resultDataCache[filePath];
                // A cache hit can still need derived data. An example is an external cache filled
                // by another instance, or derived data being enabled after the load.
                if (EnableDerivedData && _derivedResults == null)
                {
                    _derivedResults = new Res1DDerivedData(resultData);
                    _derivedResults.EnableDerivedData(DerivedQuantities);
                    _derivedResults.CalculateDerivedData();
                }
                // Statistics are rebuilt on a cache hit only when the dictionary is empty, for
                // example when the result data came from an external cache.
                if (_resultDataStatistics.Count == 0)
                {
                    _UpdateStatisticsTimeStep(resultData);
                }
                return resultData;
            }

            // A fresh ResultData is pointed at the path and at the bridge named by the extension.
            // Filters are attached before loading because they decide what is read.
            resultData = new ResultData();
            resultData.Connection.FilePath.Path = filePath;
            resultData.Connection.BridgeName = _fileExtension.Replace(".", "");
            CheckAndApplyFilters(resultData);

            // The header-only path is not cached and computes no statistics. Its derived-data
            // object is configured and then dropped, so later full loads still calculate derived
            // data.
            if (nameOnly)
            {
                resultData.LoadHeader(new Diagnostics("TimeSeriesRepository"));
                if (EnableDerivedData && _derivedResults == null)
                {
                    _derivedResults = new Res1DDerivedData(resultData);
                    _derivedResults.EnableDerivedData(DerivedQuantities);
                    _derivedResults = null; // Calculation of derived properties should only be done on previously loaded files, not when we load a file just to get the name
                }
                return resultData;
            }

            // A full load calculates derived data and statistics, then caches the result. Every
            // other method reads this cached instance until the next save.
            resultData.Load(new Diagnostics("TimeSeriesRepository"));
            
            if (EnableDerivedData && _derivedResults == null)
            {
                _derivedResults = new Res1DDerivedData(resultData);
                _derivedResults.EnableDerivedData(DerivedQuantities);
                _derivedResults.CalculateDerivedData();
            }

            _UpdateStatisticsTimeStep(resultData);
            // Add cannot meet a duplicate here, because a cached path returned earlier.
            _resultDataCache.Add(filePath, resultData);
            return resultData;
        }

        /// <summary>
        /// Updates the statistics information for the result data.
        /// This include max/min and sum of all time steps for a range of timeseries.
        /// </summary>
        /// <param name="resultData">The resultdata to calculate statistics from.</param>
        private void _UpdateStatisticsTimeStep(IResultData resultData)
        {
            // Values are accumulated into existing entries rather than replacing them. The
            // dictionary is therefore expected to be empty when this runs, which the callers
            // ensure.
            var stopWatch = Stopwatch.StartNew();

            foreach (var globalItem in resultData.GlobalData.DataItems)
            {
                var ts = new Res1DTimeSeriesId(globalItem.Quantity.Id, globalItem.Quantity.EumQuantity.Item,
                    globalItem.Quantity.EumQuantity.Unit,
                    Res1DNetElementType.Global, globalItem.Quantity.Id);

                var tsString = ts.ToString();
                if (!_resultDataStatistics.ContainsKey(tsString))
                {
                    // Max starts at double.MinValue and Min at double.MaxValue, so the first value
                    // sets both. For values 2, 5, 1 the result is Sum 8, Max 5, Min 1. A series
                    // with zero steps keeps these starting values and a sum of 0.
                    _resultDataStatistics[tsString] = new StatisticsInfo(Double.MinValue, Double.MaxValue, 0);
                }
                var stat = _resultDataStatistics[tsString];

                // Global items are read as one column, through GetValue with element 0.
                for (var h = 0; h < globalItem.NumberOfTimeSteps; h++)
                {
                    var val = globalItem.GetValue(h, 0);
                    stat.Sum += val;
                    if (stat.Max < val) stat.Max = val;
                    if (stat.Min > val) stat.Min = val;
                }
            }

            foreach (var rNode in resultData.Nodes)
            {
                foreach (var dataItem in rNode.DataItems)
                {
                    var ts = new Res1DTimeSeriesId(dataItem.Quantity.Id, dataItem.Quantity.EumQuantity.Item,
                        dataItem.Quantity.EumQuantity.Unit,
                        Res1DNetElementType.Node, rNode.Id);

                    var tsString = ts.ToString();
                    if (!_resultDataStatistics.ContainsKey(tsString))
                    {
                        _resultDataStatistics[tsString] = new StatisticsInfo(Double.MinValue, Double.MaxValue, 0);
                    }
                    var stat = _resultDataStatistics[tsString];
                    for (var h = 0; h < dataItem.NumberOfTimeSteps; h++)
                    {
                        var val = dataItem.GetValue(h, 0);
                        stat.Sum += val;
                        if (stat.Max < val) stat.Max = val;
                        if (stat.Min > val) stat.Min = val;
                    }
                }
            }

            foreach (var rReach in resultData.Reaches)
            {
                // The reach type is derived once per reach from its grid points and used in every
                // id built for it.
                var type = Res1DGisRepository.GetNetElementType(rReach.GridPoints);
                foreach (var dataItem in rReach.DataItems)
                {
                    // Each column gets its own entry, keyed by the chainage of its grid point.
                    // When IndexList is null, every column uses chainage 0, so all columns of that
                    // item share one key and their statistics combine.
                    for (var i = 0; i < dataItem.NumberOfElements; i++)
                    {
                        var gridpointValue = 0.0;

                        if (dataItem.IndexList != null)
                        {
                            var gridpointIndex = dataItem.IndexList[i];
                            var gridpoint = rReach.GridPoints[gridpointIndex];
                            gridpointValue = gridpoint.Chainage;
                        }

                        var ts = new Res1DTimeSeriesId(dataItem.Quantity.Id, dataItem.Quantity.EumQuantity.Item,
                            dataItem.Quantity.EumQuantity.Unit,
                            type, rReach.Id, gridpointValue);

                        var tsString = ts.ToString();
                        if (!_resultDataStatistics.ContainsKey(tsString))
                        {
                            _resultDataStatistics[tsString] = new StatisticsInfo(Double.MinValue, Double.MaxValue, 0);
                        }
                        var stat = _resultDataStatistics[tsString];

                        for (var h = 0; h < dataItem.NumberOfTimeSteps; h++)
                        {
                            var val = dataItem.GetValue(h, i);
                            stat.Sum += val;
                            if (stat.Max < val) stat.Max = val;
                            if (stat.Min > val) stat.Min = val;
                        }
                    }

                }
            }

            // Catchment items are treated like node items: one entry per quantity, read from
            // column 0.
            foreach (var rCatch in resultData.Catchments)
            {
                foreach (var dataItem in rCatch.DataItems)
                {
                    var ts = new Res1DTimeSeriesId(dataItem.Quantity.Id, dataItem.Quantity.EumQuantity.Item,
                        dataItem.Quantity.EumQuantity.Unit,
                        Res1DNetElementType.Catchment, rCatch.Id);

                    var tsString = ts.ToString();
                    if (!_resultDataStatistics.ContainsKey(tsString))
                    {
                        _resultDataStatistics[tsString] = new StatisticsInfo(Double.MinValue, Double.MaxValue, 0);
                    }
                    var stat = _resultDataStatistics[tsString];

                    for (var h = 0; h < dataItem.NumberOfTimeSteps; h++)
                    {
                        var val = dataItem.GetValue(h, 0);
                        stat.Sum += val;
                        if (stat.Max < val) stat.Max = val;
                        if (stat.Min > val) stat.Min = val;
                    }
                }
            }

            stopWatch.Stop();

        }

        /// <summary>
        /// Builds a new filter for every fresh load from the connection's lists. A filter kind is
        /// added only when it has content: load step above zero, a non-empty quantity list, or at
        /// least one id list with entries.
        /// </summary>
        private void CheckAndApplyFilters(ResultData resultData)
        {
            var dataItemFilter = new Filter();

            foreach (var period in _periodsFilter)
            {
                // Each period is added as a new Period with the same start and end times.
                dataItemFilter.Periods.Add(new Period(period.StartTime, period.EndTime));
            }

            if (_loadStepIntervalFilter > 0)
            {
                dataItemFilter.LoadStep = _loadStepIntervalFilter;
            }

            var quantitiesFilter = new DataItemFilterQuantity();
            foreach (var quantity in _quantitiesFilter)
            {
                quantitiesFilter.Quantities.Add(quantity);
            }
            if (_quantitiesFilter.Count > 0)
            {
                dataItemFilter.AddDataItemFilter(quantitiesFilter);
            }

            // The name filter is built against the result data it will filter. It is only attached
            // when at least one of the node, reach or catchment lists is non-empty.
            var namesFilter = new DataItemFilterName(resultData);
            foreach (var name in _nodeIdsFilter)
            {
                namesFilter.Nodes.Add(name);
            }
            foreach (var name in _reachIdsFilter)
            {
                namesFilter.Reaches.Add(name);
            }
            foreach (var name in _catchIdsFilter)
            {
                namesFilter.Catchments.Add(name);
            }

            if (_nodeIdsFilter.Count > 0 || _reachIdsFilter.Count > 0 || _catchIdsFilter.Count > 0)
            {
                dataItemFilter.AddDataItemFilter(namesFilter);
            }

            // The filter is assigned before Load or LoadHeader, which is the point where it
            // decides which items are read.
            resultData.Parameters.Filter = dataItemFilter;
        }

        /// <summary>
        /// Builds ids the same way as the statistics and _GetTimeSeries do, so these strings match
        /// the keys of ResultDataStatistics. The order is globals, then nodes, then one id per
        /// reach column, then catchments.
        /// </summary>
        private IEnumerable<string> _GetTimeSeriesIds()
        {
            var result = new List<string>();
            // A header-only read is enough because only item metadata is used. When the file is
            // already cached, the full cached data is used instead.
            var resultData = _GetResultData(_filePath, true);

            foreach (var item in resultData.GlobalData.DataItems)
            {
                var ts = new Res1DTimeSeriesId(item.Quantity.Id, item.Quantity.EumQuantity.Item,
                    item.Quantity.EumQuantity.Unit,
                    Res1DNetElementType.Global, item.Quantity.Id);
                result.Add(ts.ToString());
            }
            foreach (var rNode in resultData.Nodes)
            {
                foreach (var dataItem in rNode.DataItems)
                {
                    var ts = new Res1DTimeSeriesId(dataItem.Quantity.Id, dataItem.Quantity.EumQuantity.Item,
                        dataItem.Quantity.EumQuantity.Unit,
                        Res1DNetElementType.Node, rNode.Id);
                    result.Add(ts.ToString());
                }
            }
            foreach (var rReach in resultData.Reaches)
            {
                var type = Res1DGisRepository.GetNetElementType(rReach.GridPoints);
                foreach (var dataItem in rReach.DataItems)
                {
                    for (var i = 0; i < dataItem.NumberOfElements; i++)
                    {
                        var gridpointValue = 0.0;

                        if (dataItem.IndexList != null)
                        {
                            var gridpointIndex = dataItem.IndexList[i];
                            var gridpoint = rReach.GridPoints[gridpointIndex];
                            gridpointValue = gridpoint.Chainage;
                        }

                        var ts = new Res1DTimeSeriesId(dataItem.Quantity.Id, dataItem.Quantity.EumQuantity.Item,
                            dataItem.Quantity.EumQuantity.Unit,
                            type, rReach.Id, gridpointValue);
                        result.Add(ts.ToString());
                    }
                }
            }
            foreach (var rCatch in resultData.Catchments)
            {
                foreach (var dataItem in rCatch.DataItems)
                {
                    var ts = new Res1DTimeSeriesId(dataItem.Quantity.Id, dataItem.Quantity.EumQuantity.Item,
                        dataItem.Quantity.EumQuantity.Unit,
                        Res1DNetElementType.Catchment, rCatch.Id);
                    result.Add(ts.ToString());
                }
            }
            return result;
        }

        /// <summary>
        /// Copies every data item in the file into a new series, using the same id scheme as
        /// GetIds. The whole file is loaded and every value is copied, so the cost grows with items
        /// times time steps.
        /// </summary>
        private IEnumerable<TimeSeries<string, double>> _GetTimeSeries()
        {
            var result = new List<TimeSeries<string, double>>();
            var resultData = _GetResultData(_filePath);

            foreach (var item in resultData.GlobalData.DataItems)
            {
                var ts = new Res1DTimeSeriesId(item.Quantity.Id, item.Quantity.EumQuantity.Item, item.Quantity.EumQuantity.Unit, Res1DNetElementType.Global, item.Quantity.Id);
                var data = _AddTS(ts, result);
                data.Metadata.Add("ItemType", ts.Quantity.EumQuantity.Item.ToString());
                data.Quantity = item.Quantity.EumQuantity.ItemInt.ToString(CultureInfo.InvariantCulture);
                data.Unit = item.Quantity.EumQuantity.UnitInt.ToString(CultureInfo.InvariantCulture);
                data.DataType = item.Quantity.TimeValueType.AsTimeSeriesDataType();
                // Dates come from TimesList by position, so TimesList must hold at least as many
                // entries as the item has time steps.
                for (var h = 0; h < item.NumberOfTimeSteps; h++)
                {
                    data.Data.DateTimes.Add(resultData.TimesList[h]);
                    data.Data.Values.Add(item.GetValue(h, 0));
                }
            }
            foreach (var rNode in resultData.Nodes)
            {
                foreach (var dataItem in rNode.DataItems)
                {
                    var ts = new Res1DTimeSeriesId(dataItem.Quantity.Id, dataItem.Quantity.EumQuantity.Item, dataItem.Quantity.EumQuantity.Unit, Res1DNetElementType.Node, rNode.Id);
                    var data = _AddTS(ts, result);
                    data.Metadata.Add("ItemType", ts.Quantity.EumQuantity.Item.ToString());
                    // Nodes and catchments use their Id as ElementName, reaches use their Name,
                    // and global series get no ElementName.
                    data.Metadata.Add("ElementName", rNode.Id);
                    data.Quantity = dataItem.Quantity.EumQuantity.ItemInt.ToString(CultureInfo.InvariantCulture);
                    data.Unit = dataItem.Quantity.EumQuantity.UnitInt.ToString(CultureInfo.InvariantCulture);
                    data.DataType = dataItem.Quantity.TimeValueType.AsTimeSeriesDataType();
                    for (var h = 0; h < dataItem.NumberOfTimeSteps; h++)
                    {
                        data.Data.DateTimes.Add(resultData.TimesList[h]);
                        data.Data.Values.Add(dataItem.GetValue(h, 0));
                    }
                }
            }
            foreach (var rReach in resultData.Reaches)
            {
                var type = Res1DGisRepository.GetNetElementType(rReach.GridPoints);
                foreach (var dataItem in rReach.DataItems)
                {
                    // Each reach column becomes its own series, read through GetValue with the
                    // column position. The column's chainage is part of the id.
                    for (var i = 0; i < dataItem.NumberOfElements; i++)
                    {
                        var gridpointValue = 0.0;

                        if (dataItem.IndexList != null)
                        {
                            var gridpointIndex = dataItem.IndexList[i];
                            var gridpoint = rReach.GridPoints[gridpointIndex];
                            gridpointValue = gridpoint.Chainage;
                        }

                        var ts = new Res1DTimeSeriesId(dataItem.Quantity.Id, dataItem.Quantity.EumQuantity.Item,
                            dataItem.Quantity.EumQuantity.Unit,
                            type, rReach.Id, gridpointValue);
                        var data = _AddTS(ts, result);
                        data.Metadata.Add("ItemType", ts.Quantity.EumQuantity.Item.ToString());
                        data.Metadata.Add("ElementName", rReach.Name);
                        data.Quantity = dataItem.Quantity.EumQuantity.ItemInt.ToString(CultureInfo.InvariantCulture);
                        data.Unit = dataItem.Quantity.EumQuantity.UnitInt.ToString(CultureInfo.InvariantCulture);
                        data.DataType = dataItem.Quantity.TimeValueType.AsTimeSeriesDataType();
                        for (var h = 0; h < dataItem.NumberOfTimeSteps; h++)
                        {
                            data.Data.DateTimes.Add(resultData.TimesList[h]);
                            data.Data.Values.Add(dataItem.GetValue(h, i));
                        }
                    }

                }
            }
            foreach (var rCatch in resultData.Catchments)
            {
                foreach (var dataItem in rCatch.DataItems)
                {
                    var ts = new Res1DTimeSeriesId(dataItem.Quantity.Id, dataItem.Quantity.EumQuantity.Item,
                        dataItem.Quantity.EumQuantity.Unit,
                        Res1DNetElementType.Catchment, rCatch.Id);
                    var data = _AddTS(ts, result);
                    data.Metadata.Add("ItemType", ts.Quantity.EumQuantity.Item.ToString());
                    data.Metadata.Add("ElementName", rCatch.Id);
                    data.Quantity = dataItem.Quantity.EumQuantity.ItemInt.ToString(CultureInfo.InvariantCulture);
                    data.Unit = dataItem.Quantity.EumQuantity.UnitInt.ToString(CultureInfo.InvariantCulture);
                    data.DataType = dataItem.Quantity.TimeValueType.AsTimeSeriesDataType();
                    for (var h = 0; h < dataItem.NumberOfTimeSteps; h++)
                    {
                        data.Data.DateTimes.Add(resultData.TimesList[h]);
                        data.Data.Values.Add(dataItem.GetValue(h, 0));
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Gets the values of a time series.
        /// </summary>
        /// <param name="timeSeriesId">The time series Id.</param>
        /// <param name="values">The time series data to fill with the values.</param>
        /// <param name="outItem">The data item found, or null.</param>
        /// <param name="elemName">The name of the network element, or null.</param>
        /// <returns>True if data exists, false it not.</returns>
        private bool _GetValues(Res1DTimeSeriesId timeSeriesId, ITimeSeriesData<double> values, out IDataItem outItem, out string elemName)
        {
            // Fills the given container and reports through out parameters which item, and which
            // element name, the values came from. Values are appended to the container without
            // clearing it first.
            var result = false;
            var filePath = _filePath;
            var resultData = _GetResultData(filePath);
            IDataItem dataItem = null;
            elemName = null;

            switch (timeSeriesId.Type)
            {
                case Res1DNetElementType.Global:
                    foreach (var item in resultData.GlobalData.DataItems)
                    {
                        if (item.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            dataItem = item;
                            break;
                        }
                    }
                    if (dataItem != null)
                    {
                        // The result is true only when the item has at least one time step. An
                        // item with zero steps is still returned through outItem.
                        result = dataItem.NumberOfTimeSteps > 0;
                        for (var i = 0; i < dataItem.NumberOfTimeSteps; i++)
                        {
                            values.DateTimes.Add(resultData.TimesList[i]);
                            values.Values.Add(dataItem.GetValue(i, 0));
                        }
                    }
                    break;

                case Res1DNetElementType.Node:
                {
                    var resultDataSet = _GetRes1DNodeDataSet(filePath, timeSeriesId.ObjId);
                    if (resultDataSet == null) break;
                    elemName = resultDataSet.Id;
                    foreach (var item in resultDataSet.DataItems)
                    {
                        if (item.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            dataItem = item;
                            break;
                        }
                    }
                    if (dataItem != null)
                    {
                        result = dataItem.NumberOfTimeSteps > 0;
                        for (var i = 0; i < dataItem.NumberOfTimeSteps; i++)
                        {
                            values.DateTimes.Add(resultData.TimesList[i]);
                            values.Values.Add(dataItem.GetValue(i, 0));
                        }
                    }
                }
                    break;

                case Res1DNetElementType.Link:
                case Res1DNetElementType.Pump:
                case Res1DNetElementType.Weir:
                case Res1DNetElementType.Valve:
                case Res1DNetElementType.Orifice:
                {
                    var resultDataSet = _GetRes1DReachDataSet(filePath, timeSeriesId.Type, timeSeriesId.ObjId);
                    if (resultDataSet == null) break;
                    elemName = resultDataSet.Name;
                    // Once an item with the quantity has been seen, it stays in dataItem for the
                    // remaining iterations. Each iteration checks whether the chainage's grid
                    // point index is among that item's columns; the first hit copies that column
                    // and ends the loop. For example, grid point 3 in IndexList {0,3,5} reads
                    // column 1.
                    foreach (var item in resultDataSet.DataItems)
                    {
                        if(item.Quantity.Equals(timeSeriesId.Quantity))
                        {
                            dataItem = item;
                        }
                        if (dataItem != null)
                        {
                            var gridpointvalueforchainage = resultDataSet.GridPointIndexForChainage(timeSeriesId.Chainage.GetValueOrDefault());
                            var index = Array.IndexOf(dataItem.IndexList, gridpointvalueforchainage);
                            if (index >= 0)
                            {
                                result = dataItem.NumberOfTimeSteps > 0;
                                for (var i = 0; i < dataItem.NumberOfTimeSteps; i++)
                                {
                                    values.DateTimes.Add(resultData.TimesList[i]);
                                    values.Values.Add(dataItem.GetValue(i, index));
                                }
                                break;
                            }
                        }
                    }
                }
                    break;

                case Res1DNetElementType.Catchment:
                    {
                        var resultDataSet = _GetRes1DCatchmentDataSet(filePath, timeSeriesId.ObjId);
                        if (resultDataSet == null) break;
                        elemName = resultDataSet.Id;
                        foreach (var item in resultDataSet.DataItems)
                        {
                            if (item.Quantity.Equals(timeSeriesId.Quantity))
                            {
                                dataItem = item;
                                break;
                            }
                        }
                        if (dataItem != null)
                        {
                            result = dataItem.NumberOfTimeSteps > 0;
                            for (var i = 0; i < dataItem.NumberOfTimeSteps; i++)
                            {
                                values.DateTimes.Add(resultData.TimesList[i]);
                                values.Values.Add(dataItem.GetValue(i, 0));
                            }
                        }
                    }
                    break; 
            }
            // outItem is set even when the result is false. Get uses it to fill in quantity and
            // unit for an item with no time steps.
            outItem = dataItem;
            return result;
        }

        /// <summary>
        /// Saves and clear the cached result data, and closes the file.
        /// Next time _GetResultData is called, the file will be read again.
        /// </summary>
        private void _SaveAndClearCache(ResultData resultData)
        {
            // All caches are cleared before writing, including an external cache dictionary passed
            // to the constructor. If Save throws, the caches are already empty, so the next access
            // reloads the file from disk.
            _resultNodeDataSetCache.Clear();
            _resultReachDataSetCache.Clear();
            _resultCatchmentDataSetCache.Clear();
            _resultDataCache.Clear();
            _derivedResults = null;
            _resultDataStatistics.Clear();

            resultData.GenerateDerivedProperties(); // Update information on number of dataitems and connect heads/bottoms
            
            try
            {
                resultData.Save();
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Truncates the result data to the specified number of timesteps and saves it to a new file.
        /// </summary>
        /// <param name="numberOfTimesteps">Number of top timesteps in time data to reduce to.</param>
        /// <param name="newFileName">The New File Name.</param>
        public void Truncate(int numberOfTimesteps, string newFileName)
        {
            // Only the times list is shortened here. The data items are written as they are,
            // against the shortened list of times.
            var resultData = _GetResultData(_filePath);
            // A count above the file's step count returns without saving anything. An equal count
            // saves unchanged data to the new file. With 10 steps and a count of 4, the last 6
            // times are removed.
            if (numberOfTimesteps > resultData.NumberOfTimeSteps) return;
            {
                while (resultData.TimesList.Count > numberOfTimesteps)
                {
                    resultData.TimesList.RemoveAt(resultData.TimesList.Count - 1);
                }
            }
            // The new file name, and a bridge derived from its extension, let the data be written
            // in a different supported format. For example, "out.res11" selects the bridge
            // "res11".
            resultData.Connection.FilePath.FileName = newFileName;
            var extension = Path.GetExtension(newFileName);
            if (extension != null)
            {
                resultData.Connection.BridgeName = extension.Replace(".", "");
            }
            _SaveAndClearCache(resultData);
        }

        /// <summary>
        /// Alters the timesteps.
        /// </summary>
        /// <param name="newTimesteps">The new time steps.</param>
        /// <param name="newFileName">Name of the new file.</param>
        public void AlterTimesteps(IEnumerable<DateTime> newTimesteps, string newFileName)
        {
            // The steps are read once. A list is used as it is, and any other sequence is copied
            // into a list.
            var newTimestepsList = (newTimesteps as IList<DateTime>) ?? newTimesteps.ToList();
            if (!newTimestepsList.Any()) return;
            {
                var resultData = _GetResultData(_filePath);
                // Start and end come from the first and last entries of the given list as
                // supplied, not from the times that end up being kept.
                resultData.StartTime = newTimestepsList.ElementAt(0);
                resultData.EndTime = newTimestepsList.ElementAt(newTimestepsList.Count - 1);
                // Only times also present in newTimesteps are kept, and every data item keeps the
                // values of those steps. New times that are not already in the file are not added.
                var keptSteps = Enumerable.Range(0, resultData.TimesList.Count).Where(s => newTimestepsList.Contains(resultData.TimesList[s])).ToList();
                foreach (var item in resultData.GlobalData.DataItems.Concat(resultData.Nodes.SelectMany(n => n.DataItems))
                             .Concat(resultData.Reaches.SelectMany(r => r.DataItems)).Concat(resultData.Catchments.SelectMany(c => c.DataItems)))
                {
                    // Every item's time data is rebuilt with only the kept rows. The Where clause
                    // skips steps beyond an item's own step count. The cast requires every item to
                    // be a DataItem. For example, with times t0..t4 and a new list {t1, t3, t7},
                    // each item keeps rows 1 and 3.
                    var timeData = new TimeDataVectorTS(item.NumberOfElements);
                    foreach (var step in keptSteps.Where(s => s < item.NumberOfTimeSteps))
                        timeData.Add(Enumerable.Range(0, item.NumberOfElements).Select(e => item.GetValue(step, e)).ToArray());
                    ((DataItem)item).TimeData = timeData;
                }
                // Times not in the new list are removed, and times in the new list but absent from
                // the file are not added. The ToList snapshot lets TimesList be modified while
                // looping.
                foreach( var timestep in resultData.TimesList.Except(newTimestepsList).ToList())
                {
                    resultData.TimesList.Remove(timestep);

                }
                resultData.Connection.FilePath.FileName = newFileName;
                var extension = Path.GetExtension(newFileName);
                if (extension != null)
                {
                    resultData.Connection.BridgeName = extension.Replace(".", "");
                }
                _SaveAndClearCache(resultData);
            }
        }
        #endregion

        /// <summary>
        /// Mutable running statistics for one series. The statistics pass updates the public fields
        /// in place. The defaults give an empty range, where Max is below Min until the first value
        /// arrives.
        /// </summary>
        public class StatisticsInfo
        {
            public StatisticsInfo(double max = double.MinValue, double min = double.MaxValue, double sum = 0)
            {
                Max = max;
                Min = min;
                Sum = sum;
            }
            public double Max;
            public double Min;
            public double Sum;
        }

        /// <summary>
        /// Composite key for the reach lookup. Two keys are equal when their ids are equal as
        /// strings and their element types match.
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
                if (ReferenceEquals(null, obj)) return false;
                return obj is TsDataSetKey && Equals((TsDataSetKey) obj);
            }

            public bool Equals(TsDataSetKey other)
            {
                return string.Equals(Id, other.Id) && ElemType == other.ElemType;
            }

            public override int GetHashCode()
            {
                // The hash XORs the id hash with the type hash. Id must therefore be non-null,
                // because calling GetHashCode on a null Id throws.
                return Id.GetHashCode() ^ ElemType.GetHashCode();
            }
        }

    }
}
