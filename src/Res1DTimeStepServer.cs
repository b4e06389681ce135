/*
 * Serves time step values from MIKE 1D result files (.res11, .res1d, .prf, .crf). Each file is
 * loaded once through ResultData and kept in a cache keyed by path, which callers may share
 * between instances. Each load also groups reaches by network element type in reachTypeMap and
 * rebuilds per-item statistics, so every public member goes through _GetResultData before it reads
 * either of them. Item ids are strings built from Res1DTimeStepId (element type, quantity id, EUM
 * item and unit). Get parses such an id, maps the requested time to an index by exact match, and
 * collects values per node, catchment or reach element. Date times, item ids, items and the time
 * index are each built on first use and then kept for the life of the instance.
 */
using LANNOLOR.Mike1D.Generic;
using LANNOLOR.Mike1D.ResultDataAccess;
using LANNOLOR.Services.TimeSteps;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LANNOLOR.Services.Provider.MIKE
{
    /// <summary>
    /// Class representing a MIKE 1D result data time step server.
    /// </summary>
    public class Res1DTimeStepServer : BaseTimeStepServer<string, TimeStep<string, Res1DTimeStepData>>
    {
        #region Constructors

        /// <summary>
        /// Initializes a new instance of the <see cref="Res1DTimeStepServer"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        public Res1DTimeStepServer(string connectionString)
            : this(connectionString, null)
        {
        }

        /// <summary>
        /// Matched case-sensitively first; the constructor falls back to the lower-case extension,
        /// so ".RES1D" is accepted and stored as ".res1d".
        /// </summary>
        private readonly HashSet<string> _supportedFileFormats = new HashSet<string>() { ".res11", ".res1d", ".prf", ".crf" };
        private readonly string _filePath;
        /// <summary>
        /// After the constructor this is always a member of _supportedFileFormats; _GetResultData
        /// strips its dot to form the bridge name, e.g. ".res11" gives "res11".
        /// </summary>
        private readonly string _fileExtension;

        /// <summary>
        /// A cache of all res11,res1d,crf and prf file as result data.
        /// We cache the reader since instantiation takes time.
        /// </summary>
        private readonly Dictionary<string, ResultData> _resultDataCache;
        /// <summary>
        /// Reaches grouped by the element type derived from their grid points. It is filled by
        /// CacheReachTypes on a load or on this instance's first cache hit, and read by ItemIds,
        /// Get and the statistics pass, so it is empty until _GetResultData has run.
        /// </summary>
        private readonly Dictionary<Res1DNetElementType, List<IRes1DReach>> reachTypeMap = new Dictionary<Res1DNetElementType, List<IRes1DReach>>();

        /// <summary>
        /// Maps each time in DateTimes to its position; built lazily by _GetTimeStepIndex.
        /// </summary>
        private Dictionary<DateTime, int> _dateTimesMap;
        /// <summary>
        /// Null until ItemIds first runs; afterwards the same set is returned without rescanning
        /// the result data.
        /// </summary>
        private HashSet<string> _itemIds;
        private List<DateTime> _resultDateTimes;
        /// <summary>
        /// Min and max per item id string, keyed the same way as ItemIds; cleared and rebuilt by
        /// _UpdateStatisticsTimeStep.
        /// </summary>
        private readonly Dictionary<string, Res1DTimeSeriesRepository.StatisticsInfo> _resultDataStatistics = new Dictionary<string, Res1DTimeSeriesRepository.StatisticsInfo>();
        /// <summary>
        /// Built once from ItemIds by the Items getter.
        /// </summary>
        private IEnumerable<Item<string>> _items;

        /// <summary>
        /// Initializes a new instance of the <see cref="Res1DTimeStepServer"/> class.
        /// </summary>
        /// <param name="connectionString">The connection string.</param>
        /// <param name="externalCache">An external cache.</param>
        /// <exception cref="System.ArgumentException"> Thrown if file does not exist </exception>
        /// <exception cref="System.NotSupportedException"> Thrown if file format is not supported. </exception>
        public Res1DTimeStepServer(string connectionString, Dictionary<string, ResultData> externalCache)
        {
            // Res1DConnection turns the connection string into the path, extension, file flag and
            // derived data settings used below.
            var connection = new Res1DConnection(connectionString);
            _fileExtension = connection.FileExtension;
            _filePath = connection.Path;
            var fileExtLower = _fileExtension.ToLower();

            // A non-file connection or a missing path fails here with ArgumentException, before
            // any format check.
            if (!connection.IsFile || !File.Exists(_filePath))
            {
                throw new ArgumentException(string.Format("File '{0}' does not exist.", _filePath));
            }

            if (!_supportedFileFormats.Contains(_fileExtension))
            {
                // The lower-case form is tried only when the exact extension is unknown; anything
                // still unmatched, such as ".txt", raises NotSupportedException.
                if (_supportedFileFormats.Contains(fileExtLower))
                {
                    _fileExtension = fileExtLower;
                }
                else
                {
                    throw new NotSupportedException(string.Format("File format '{0}' is not supported.", _fileExtension));
                }
            }

            // With no external cache each instance gets its own dictionary; a shared one lets
            // several servers on the same path reuse one loaded ResultData, looked up by the exact
            // path string.
            _resultDataCache = externalCache ?? new Dictionary<string, ResultData>();
            // These settings are read only when a file is actually loaded, not when the ResultData
            // comes from the cache.
            EnableDerivedData = connection.EnableDerivedData;
            DerivedQuantities = connection.DerivedQuantities;
        }

        /// <summary>
        /// Gets or sets a value indicating whether to enable derived data.
        /// </summary>
        /// <value><c>true</c> if enabled; otherwise, <c>false</c>.</value>
        public bool EnableDerivedData { get; set; }

        /// <summary>
        /// Gets or sets a list of DerivedQuantities that might be calculated.
        /// </summary>
        /// <value>The derived data quantity id.</value>
        public List<IQuantity> DerivedQuantities { get; set; }

        /// <summary>
        /// Gets the result data statistics.
        /// </summary>
        public Dictionary<string, Res1DTimeSeriesRepository.StatisticsInfo> ResultDataStatistics
        {
            get
            {
                // Called only for its side effect: a fresh load computes the statistics, and a
                // cache hit rebuilds them when this instance's copy is still empty.
                _GetResultData(_filePath);
                return _resultDataStatistics;
            }
        }

        /// <summary>
        /// Gets the date times.
        /// </summary>
        public override IList<DateTime> DateTimes
        {
            get
            {
                if (_resultDateTimes == null)
                {
                    // ToList copies the times once, so later reads come from this list rather than
                    // from the ResultData.
                    var resultData = _GetResultData(_filePath);
                    _resultDateTimes = resultData.TimesList.ToList();
                }

                return _resultDateTimes;
            }
        }

        /// <summary>
        /// Gets the item ids.
        /// </summary>
        public override IEnumerable<string> ItemIds
        {
            get
            {
                if (_itemIds == null)
                {
                    // Loading first also fills reachTypeMap, which the reach loop below depends
                    // on.
                    var resultData = _GetResultData(_filePath);
                    // Holds quantities already turned into an id for the current element group, so
                    // each quantity yields one id per group however many nodes, reaches or
                    // catchments carry it.
                    var encounteredQuantities = new HashSet<IQuantity>();

                    _itemIds = new HashSet<string>();

                    foreach (IRes1DNode node in resultData.Nodes)
                    {
                        foreach (IDataItem item in node.DataItems)
                        {
                            if (!encounteredQuantities.Contains(item.Quantity))
                            {
                                encounteredQuantities.Add(item.Quantity);

                                var i = new Res1DTimeStepId(
                                                Res1DNetElementType.Node,
                                                item.Quantity.Id,
                                                item.Quantity.EumQuantity.Item,
                                                item.Quantity.EumQuantity.Unit);

                                _itemIds.Add(i.ToString());
                            }
                        }
                    }

                    foreach (var kvp in reachTypeMap)
                    {
                        // Cleared for each reach type so that, for example, a quantity present on
                        // both links and weirs produces one id for Link and another for Weir.
                        encounteredQuantities.Clear();
                        foreach (IRes1DReach reach in kvp.Value)
                        {
                            foreach (IDataItem item in reach.DataItems)
                            {
                                if (!encounteredQuantities.Contains(item.Quantity))
                                {
                                    encounteredQuantities.Add(item.Quantity);

                                    var i = new Res1DTimeStepId(
                                                    kvp.Key,
                                                    item.Quantity.Id,
                                                    item.Quantity.EumQuantity.Item,
                                                    item.Quantity.EumQuantity.Unit);

                                    _itemIds.Add(i.ToString());
                                }
                            }
                        }
                    }

                    // Reset after the reach groups so catchment quantities are not skipped just
                    // because a reach carried them.
                    encounteredQuantities.Clear();
                    foreach (IRes1DCatchment catchment in resultData.Catchments)
                    {
                        foreach (var item in catchment.DataItems)
                        {
                            if (!encounteredQuantities.Contains(item.Quantity))
                            {
                                encounteredQuantities.Add(item.Quantity);

                                var i = new Res1DTimeStepId(
                                                Res1DNetElementType.Catchment,
                                                item.Quantity.Id,
                                                item.Quantity.EumQuantity.Item,
                                                item.Quantity.EumQuantity.Unit);

                                _itemIds.Add(i.ToString());
                            }
                        }
                    }
                }

                // Being a HashSet, identical id strings from different groups collapse to one
                // entry.
                return _itemIds;
            }
        }

        /// <summary>
        /// Gets the items.
        /// </summary>
        public override IEnumerable<Item<string>> Items
        {
            // Wraps each id in an Item, passing the id string for both constructor arguments; the
            // list is built once from ItemIds.
            get { return _items ?? (_items = ItemIds.Select(id => new Item<string>(id, id)).ToList()); }
        }

        #endregion

        /// <summary>
        /// Determines whether this instance contains the date time.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        /// <returns>
        /// 	<c>true</c> if this instance contains the date time; otherwise, <c>false</c>.
        /// </returns>
        public override bool ContainsDateTime(DateTime dateTime)
        {
            // Only exact DateTime matches count; a time lying between two stored steps returns
            // false.
            var index = _GetTimeStepIndex(dateTime);

            return index != -1;
        }

        /// <summary>
        /// Gets the specified id.
        /// </summary>
        /// <param name="id">The id.</param>
        /// <param name="dateTime">The date time.</param>
        /// <exception cref="System.ArgumentException"> Thrown if Id is invalid </exception>
        public override Maybe<TimeStep<string, Res1DTimeStepData>> Get(string id, DateTime dateTime)
        {
            // The parsed Type selects the branch below and its Quantity selects the data item on
            // each element.
            var timeStepId = Res1DTimeStepId.Parse(id);
            // Loading here also guarantees reachTypeMap is populated before the reach branch reads
            // it.
            var resultData = _GetResultData(_filePath);

            var index = _GetTimeStepIndex(dateTime);

            // A time not in the file gives an empty result rather than an exception.
            if (index == -1)
            {
                return Maybe.Empty<TimeStep<string, Res1DTimeStepData>>();
            }

            // Set when at least one element contributes a value; if none do, the method returns
            // empty instead of a time step with no data.
            var hasValues = false;
            var timeStep = new TimeStep<string, Res1DTimeStepData>(id, dateTime, new Res1DTimeStepData());

            switch (timeStepId.Type)
            {
                case Res1DNetElementType.Node:
                    {
                        foreach (IRes1DNode node in resultData.Nodes)
                        {
                            IDataItem dataItem = null;

                            foreach (IDataItem item in node.DataItems)
                            {
                                // Only the first data item whose quantity equals the requested one
                                // is used for each node.
                                if (item.Quantity.Equals(timeStepId.Quantity))
                                {
                                    dataItem = item;
                                    break;
                                }
                            }

                            // Items may hold fewer steps than the file's time list; such nodes are
                            // skipped instead of being read past their last step.
                            if (dataItem != null && index < dataItem.NumberOfTimeSteps)
                            {
                                hasValues = true;
                                // Nodes are read at element 0 only, giving one value per node with
                                // no chainage.
                                float value = dataItem.GetValue(index, 0);
                                timeStep.Data.LocationData.Add(new Res1DTimeStepData.Location(node.Id, Res1DNetElementType.Node, null), value);
                            }
                        }

                        if (!hasValues)
                        {
                            return Maybe.Empty<TimeStep<string, Res1DTimeStepData>>();
                        }

                        return timeStep.ToMaybe();
                    }
                case Res1DNetElementType.Link:
                case Res1DNetElementType.Pump:
                case Res1DNetElementType.Weir:
                case Res1DNetElementType.Valve:
                case Res1DNetElementType.Orifice:
                    {
                        // A type with no reaches in this file, such as Orifice in a network
                        // without orifices, falls through to the empty result.
                        if (reachTypeMap.ContainsKey(timeStepId.Type))
                        {
                            foreach (IRes1DReach reach in reachTypeMap[timeStepId.Type])
                            {
                                IDataItem dataItem = null;

                                foreach (IDataItem item in reach.DataItems)
                                {
                                    if (item.Quantity.Equals(timeStepId.Quantity))
                                    {
                                        dataItem = item;
                                        break;
                                    }
                                }

                                if (dataItem != null && index < dataItem.NumberOfTimeSteps)
                                {
                                    hasValues = true;
                                    int numberOfValues = dataItem.NumberOfElements;

                                    // One value per element of the data item; a reach item with 3
                                    // elements adds 3 locations, one per chainage.
                                    for (var i = 0; i < numberOfValues; i++)
                                    {
                                        double chainage = 0;
                                        // IndexList maps element i to a grid point index, so if
                                        // IndexList[1] is 4 the second value is placed at
                                        // GridPoints[4].Chainage; without an IndexList the
                                        // chainage stays 0 for every element.
                                        if (dataItem.IndexList != null)
                                        {
                                            var gridPointIndex = dataItem.IndexList[i];
                                            var gridPoint = reach.GridPoints[gridPointIndex];
                                            chainage = gridPoint.Chainage;
                                        }
                                        float value = dataItem.GetValue(index, i);
                                        timeStep.Data.LocationData.Add(new Res1DTimeStepData.Location(reach.Id, timeStepId.Type, chainage), value);
                                    }
                                }
                            }
                        }

                        if (!hasValues)
                        {
                            return Maybe.Empty<TimeStep<string, Res1DTimeStepData>>();
                        }

                        return timeStep.ToMaybe();
                    }

                case Res1DNetElementType.Catchment:
                    {
                        // Mirrors the node branch: one value per catchment from element 0, located
                        // without chainage.
                        foreach (IRes1DCatchment catchment in resultData.Catchments)
                        {
                            IDataItem dataItem = null;

                            foreach (IDataItem item in catchment.DataItems)
                            {
                                if (item.Quantity.Equals(timeStepId.Quantity))
                                {
                                    dataItem = item;
                                    break;
                                }
                            }

                            if (dataItem != null && index < dataItem.NumberOfTimeSteps)
                            {
                                hasValues = true;
                                float value = dataItem.GetValue(index, 0);
                                timeStep.Data.LocationData.Add(new Res1DTimeStepData.Location(catchment.Id, Res1DNetElementType.Catchment, null), value);
                            }
                        }

                        if (!hasValues)
                        {
                            return Maybe.Empty<TimeStep<string, Res1DTimeStepData>>();
                        }

                        return timeStep.ToMaybe();
                    }
            }

            // Reached only for types that have no case above, such as Global, since every case
            // returns.
            throw new ArgumentException("Id: " + id + " is invalid.");
        }

        /// <summary>
        /// Gets the time step index.
        /// </summary>
        /// <param name="dateTime">The date time.</param>
        private int _GetTimeStepIndex(DateTime dateTime)
        {
            // create the time dictionary
            if (_dateTimesMap == null)
            {
                // Built once from DateTimes; Dictionary.Add throws if the time list holds the same
                // DateTime twice.
                _dateTimesMap = new Dictionary<DateTime, int>();

                for (var i = 0; i < DateTimes.Count; i++)
                {
                    _dateTimesMap.Add(DateTimes[i], i);
                }
            }

            // check if the date time is in the list
            if (_dateTimesMap.ContainsKey(dateTime))
            {
                return _dateTimesMap[dateTime];
            }

            // -1 is the not-found marker that ContainsDateTime and Get test for.
            return -1;
        }

        /// <summary>
        /// Gets the result data.
        /// </summary>
        /// <param name="filePath">The file path.</param>
        /// <exception cref="System.IO.FileNotFoundException">File not found.</exception>
        private ResultData _GetResultData(string filePath)
        {
            // Checked on every call, even when the data is cached, so removing the file after
            // construction makes later calls throw FileNotFoundException.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("File not found.", filePath);
            }

            ResultData resultData;
            if (_resultDataCache.ContainsKey(filePath))
            {
                resultData = _resultDataCache[filePath];
                // A ResultData loaded by another instance sharing the cache still needs this
                // instance's reach map and statistics, which are built on the first hit only.
                if (reachTypeMap.Count == 0)
                {
                    CacheReachTypes(resultData);
                }
                if (_resultDataStatistics.Count == 0)
                {
                    _UpdateStatisticsTimeStep(resultData);
                }

                return resultData;
            }

            resultData = new ResultData();
            // Path and bridge name are set before Load, which reads the file through the bridge
            // named by the extension.
            resultData.Connection.FilePath.Path = filePath;
            resultData.Connection.BridgeName = _fileExtension.Replace(".", "");
            resultData.Load(new Mike1D.Generic.Diagnostics("TimeSeriesRepository"));

            // Derived data is computed at most once per instance and only on a real load; a cache
            // hit never reaches this block.
            if (EnableDerivedData && _derivedResults == null)
            {
                _derivedResults = new Res1DDerivedData(resultData);
                _derivedResults.EnableDerivedData(DerivedQuantities);
                _derivedResults.CalculateDerivedData();
            }

            // Reach grouping must run before the statistics pass, which iterates reachTypeMap.
            CacheReachTypes(resultData);
            _UpdateStatisticsTimeStep(resultData);

            // Add cannot meet a duplicate key here because a cached path has already returned
            // above.
            _resultDataCache.Add(filePath, resultData);
            return resultData;
        }

        private Res1DDerivedData _derivedResults;

        private void CacheReachTypes(ResultData resultData)
        {
            // Cleared first so a rebuild does not append the same reaches twice.
            reachTypeMap.Clear();

            foreach (IRes1DReach reach in resultData.Reaches)
            {
                // The element type of each reach is decided from its grid points by
                // Res1DGisRepository, and reaches of the same type share one list.
                var type = Res1DGisRepository.GetNetElementType(reach.GridPoints);

                if (reachTypeMap.ContainsKey(type))
                {
                    reachTypeMap[type].Add(reach);
                }
                else
                {
                    reachTypeMap.Add(type, new List<IRes1DReach>() { reach });
                }
            }
        }

        private void _UpdateStatisticsTimeStep(IResultData resultData)
        {
            var swFileReading = System.Diagnostics.Stopwatch.StartNew();

            // Cleared so a rebuild starts from fresh entries instead of merging with old ones.
            _resultDataStatistics.Clear();

            foreach (IRes1DNode node in resultData.Nodes)
            {
                foreach (IDataItem item in node.DataItems)
                {
                    // Built exactly as in ItemIds, so statistics keys line up with item id
                    // strings.
                    var timeStepId = new Res1DTimeStepId(
                                        Res1DNetElementType.Node,
                                        item.Quantity.Id,
                                        item.Quantity.EumQuantity.Item,
                                        item.Quantity.EumQuantity.Unit);

                    var key = timeStepId.ToString();

                    // Each key's entry is created once and then shared by every node carrying that
                    // quantity, so it covers the whole network rather than one node.
                    if (!_resultDataStatistics.ContainsKey(key))
                    {
                        _resultDataStatistics[key] = new Res1DTimeSeriesRepository.StatisticsInfo(double.MinValue, double.MaxValue,
                            0);
                    }

                    var stat = _resultDataStatistics[key];

                    // Every stored time step of element 0 is compared with the entry's Max and
                    // Min.
                    for (int index = 0; index < item.NumberOfTimeSteps; index++)
                    {
                        double value = item.GetValue(index, 0);

                        if (stat.Max < value)
                            stat.Max = value;
                        if (stat.Min > value)
                            stat.Min = value;
                    }
                }
            }

            foreach (var kvp in reachTypeMap)
            {
                foreach (IRes1DReach reach in kvp.Value)
                {
                    foreach (IDataItem item in reach.DataItems)
                    {
                        // The group's type is part of the key, so the same quantity on links and
                        // on weirs gets separate statistics.
                        var type = kvp.Key;
                        var timeStepId = new Res1DTimeStepId(
                                        type,
                                        item.Quantity.Id,
                                        item.Quantity.EumQuantity.Item,
                                        item.Quantity.EumQuantity.Unit);

                        var key = timeStepId.ToString();

                        if (!_resultDataStatistics.ContainsKey(key))
                        {
                            _resultDataStatistics[key] = new Res1DTimeSeriesRepository.StatisticsInfo(double.MinValue, double.MaxValue,
                                0);
                        }
                        var stat = _resultDataStatistics[key];

                        // Every element along the reach at every time step takes part in the
                        // comparison.
                        for (var i = 0; i < item.NumberOfElements; i++)
                        {
                            for (int index = 0; index < item.NumberOfTimeSteps; index++)
                            {
                                double value = item.GetValue(index, i);
                                if (stat.Max < value)
                                    stat.Max = value;
                                if (stat.Min > value)
                                    stat.Min = value;
                            }
                        }
                    }
                }
            }
            // Catchments are handled like nodes: one key per quantity, element 0 only.
            foreach (IRes1DCatchment catchment in resultData.Catchments)
            {
                foreach (IDataItem item in catchment.DataItems)
                {
                    var timeStepId = new Res1DTimeStepId(
                        Res1DNetElementType.Catchment,
                        item.Quantity.Id,
                        item.Quantity.EumQuantity.Item,
                        item.Quantity.EumQuantity.Unit);

                    var key = timeStepId.ToString();

                    if (!_resultDataStatistics.ContainsKey(key))
                    {
                        _resultDataStatistics[key] = new Res1DTimeSeriesRepository.StatisticsInfo(double.MinValue, double.MaxValue,
                            0);
                    }
                    // The entry is shared by every catchment carrying this quantity.
                    var stat = _resultDataStatistics[key];

                    for (int index = 0; index < item.NumberOfTimeSteps; index++)
                    {
                        double value = item.GetValue(index, 0);

                        if (stat.Max < value)
                            stat.Max = value;
                        if (stat.Min > value)
                            stat.Min = value;
                    }
                }
            }

            swFileReading.Stop();
        }
    }
}
